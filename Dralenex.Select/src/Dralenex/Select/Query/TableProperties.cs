/*
 * Turns a Table element's columns, each with its own list of Values, into rows and loads them into
 * a data buffer. Execute reads the columns row by row, so row n takes item n of every column's
 * Values. The rows are then passed to a DataBufferBuilder in the order BeginLoadData, LoadData,
 * EndLoadData.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Select.Query.Table;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
  // --------------------------------------------------------------------------
  //
  /// <summary>
  /// A table of static data, defined as part of a Data Template.
  /// </summary>
  // --------------------------------------------------------------------------

  [ Template( "Select.Query/Table" ) ]
  [ TemplateChildren( typeof( Dralenex.Select.Query.Table.ColumnProperties ) ) ]
  public sealed class TableProperties : QueryElementProperties
  {
    /// <summary>
    /// Filled by Execute from the child Column templates; an empty result is rejected.
    /// </summary>
    public List< Dralenex.Select.Query.Table.ColumnProperties > Columns;

    // ------------------------------------------------------------------------

    public class Interpreter : TemplateInterpreter< TableProperties >
    {
      public override TableProperties Execute(Template template, TableProperties table, ITemplateContext context)
      {
        DataBufferBuilder dataBufferBuilder;
        object[] values;
        int i;

        // Build the list of source columns.

        table.Columns = new List< Dralenex.Select.Query.Table.ColumnProperties >( ExecuteChildren< Dralenex.Select.Query.Table.ColumnProperties >( template, context ) );
        // A table with no columns at all throws instead of producing an empty buffer.
        if ( table.Columns.Count == 0 )
          throw new ApplicationException( "At least one column must be defined." );

        // Build the list of data columns.

        int valueCount = 0;
        var sourceColumns = new List< Dralenex.Select.Query.Table.ColumnProperties >();
        var sourceColumnNames = new List< string >();
        var sourceColumnTypes = new List< DataType >();
        var columns = new List<ColumnProperties>();
        foreach ( Dralenex.Select.Query.Table.ColumnProperties column in table.Columns )
        {
          // Only columns with no Value supply data from their Values lists. Every column,
          // including those with a Value, still goes into columns.
          if ( column.Value == null )
          {
            sourceColumns.Add( column );
            sourceColumnNames.Add( column.Name );
            // A column with no Type is treated as a String column.
            sourceColumnTypes.Add( ( DataType )( column.Type ?? "String" ) );

            // The row count is the longest Values list. For example, if A has 3 items and B has 1,
            // the table has 3 rows and B is null in rows 1 and 2.
            if ( column.Values != null && column.Values.Count > valueCount )
              valueCount = column.Values.Count;
          }

          columns.Add( column );
        }
      
        // Create the data buffer.

        dataBufferBuilder = new DataBufferBuilder( sourceColumnNames, sourceColumnTypes, columns, table.DefaultSelect, table.AutoSelect, table.AutoFilter, table.AutoSort, 
          table.RowFilter, table.Group, table.TransposeColumns, table.UserAccessCriteriaType, context );
        dataBufferBuilder.BeginLoadData( table.SampleOnly, table.SampleSize );

        // Load the data buffer.

        if ( !table.SchemaOnly )
        {
          // When every column has a Value, no source column exists, so a single empty row is
          // loaded instead of none.
          if ( sourceColumns.Count > 0 )
          {
            for ( int rowIndex = 0; rowIndex < valueCount; rowIndex++ )
            {
              values = new object[ sourceColumns.Count ];

              for ( i = 0; i < sourceColumns.Count; i++ )
              {
                // A null or shorter Values list leaves the slot null instead of reading past its
                // end.
                if ( sourceColumns[ i ].Values != null && rowIndex < sourceColumns[ i ].Values.Count )
                  values[ i ] = sourceColumns[ i ].Values[ rowIndex ];
              }

              // The row is normalized in place, using the table's Trim setting, before it is
              // loaded.
              DataSource.NormalizeRow( values, table.Trim );

              // Stops adding rows once the builder returns false.
              if ( !dataBufferBuilder.LoadData( values ) )
                break;
            }
          }
          else
          {
            dataBufferBuilder.LoadData( new object[0] );
          }
        }

        // Runs even when SchemaOnly skipped the loading, and fills in Results and ResultsIndex on
        // the table.
        dataBufferBuilder.EndLoadData( out table.Results, out table.ResultsIndex );

        return table;
      }
    }
  }
}
