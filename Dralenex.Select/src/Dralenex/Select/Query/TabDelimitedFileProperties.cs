/*
 * Loads a tab-separated text file into a data buffer and returns the same properties object with
 * its Results and ResultsIndex filled in. Execute first works out the output columns from the
 * child Column elements, then opens the file and builds the list of source columns. Source columns
 * come from the header row when FirstRowContainsFieldNames is set, and from the configured columns
 * otherwise. Each later line is then split on tabs, and the per-column SourceColumn helper
 * converts each field. The converted rows go to a DataBufferBuilder, in the order BeginLoadData,
 * LoadData for each row, then EndLoadData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dralenex.System;
using Dralenex.Select.Query.TabDelimitedFile;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
  /// <summary>
  /// A tab delimited file, defined as part of a Data Template.
  /// </summary>
  [Template( "Select.Query/TabDelimitedFile" )]
  [ TemplateChildren( typeof( Dralenex.Select.Query.TabDelimitedFile.ColumnProperties ) ) ]
  public sealed class TabDelimitedFileProperties : QueryElementProperties
  {
    /// <summary>
    /// A string value that specifies the path to the tab delimited file.
    /// </summary>
    [ RequiredTemplateAttribute ][ TemplateDocumentation( "A string value that specifies the path to the tab delimited file." ) ]
    public string Path;

    /// <summary>
    /// A string value that specifies the name of the tab delimited file.
    /// </summary>
    [ RequiredTemplateAttribute ][ TemplateDocumentation( "A string value that specifies the name of the tab delimited file." ) ]
    public string FileName;

    /// <summary>
    /// A string that specifies the encoding of the CSV file. If Encoding is not specified, the data is assumed
    /// to be 7-bit ASCII unless byte order marks are present.
    /// </summary>
    [ OptionalTemplateAttribute ][ TemplateDocumentation( "A string that specifies the encoding of the CSV file. If Encoding is not specified, the data is assumed to be 7-bit ASCII unless byte order marks are present." ) ]
    public string Encoding;
    
    /// <summary>
    /// A true/false value that indicates whether the first row of the tab delimited file contains field names.
    /// </summary>
    [ OptionalTemplateAttribute ][ TemplateDocumentation( "A true/false value that indicates whether the first row of the tab delimited file contains field names." ) ]
    public bool FirstRowContainsFieldNames;

    /// <summary>
    /// Set by Execute by joining Path and FileName; the reader opens this combined path.
    /// </summary>
    public string PathAndFileName;
    /// <summary>
    /// Holds the results of the child Column templates. Execute fills in Filler on these entries
    /// when a column leaves it unset.
    /// </summary>
    public List<Dralenex.Select.Query.TabDelimitedFile.ColumnProperties> Columns;

    public sealed class Interpreter : TemplateInterpreter< TabDelimitedFileProperties >
    {
      // ----------------------------------------------------------------------
      //
      private class SourceColumn
      {
        // ----------------------------------------------------------------------
        //
        public SourceColumn( Dralenex.Select.Query.TabDelimitedFile.ColumnProperties column, bool trim )
        {
          // A null column stands for a header field with no matching Column element. That column
          // gets type String and keeps the default values: Filler false, Trim false, DecimalPlaces
          // 0 and DateFormat null.
          if ( column != null )
          {
            Name = column.Name;
            Type = ( DataType )column.Type;
            Filler = column.Filler ?? false;
            // A column-level Trim wins; the file-level Trim passed in applies only when the column
            // leaves it unset.
            Trim = column.Trim ?? trim;
            DecimalPlaces = column.DecimalPlaces ?? 0;
            // "d" is the .NET standard short-date pattern. Because ConvertValue passes a null
            // format provider, the current culture decides what it matches.
            DateFormat = column.DateFormat ?? "d";
          }
          else
          {
            Type = ( DataType )"String";
          }
        }
        
        // ----------------------------------------------------------------------
        //
        public SourceColumn( string name, Dralenex.Select.Query.TabDelimitedFile.ColumnProperties column, bool trim )
          : this( column, trim )
        {
          // Runs after the column-based constructor, so the header text replaces any Name that was
          // copied from the matched column.
          Name = name;
        }

        // ----------------------------------------------------------------------
        //
        public object ConvertValue( object value)
        {
          try
          {
            if ( Type == DataType.Number )
            {
              decimal number;
              // DecimalPlaces treats the digits as having an implied decimal point. For example,
              // "12345" with DecimalPlaces 2 becomes 12345 / 10^2 = 123.45.
              if ( decimal.TryParse( ( string )value, out number ) )
                value = DecimalPlaces == 0 ? number : number / Convert.ToDecimal( Math.Pow( 10, DecimalPlaces ) );
              else
              {
                // A field that cannot be parsed is not thrown; the exception object itself becomes
                // the cell value and is passed on to the buffer.
                value = new FormatException();
              }
            }
            else if ( Type == DataType.Date )
            {
              DateTime date;
              // The parse is exact, so the text must match DateFormat completely. Text that
              // matches the pattern but with extra characters fails and yields a FormatException
              // value.
              if ( DateTime.TryParseExact(( string )value, DateFormat, null, global::System.Globalization.DateTimeStyles.None, out date ) )
                value = date;
              else
              {
                value = new FormatException();
              }
            }
          }
          catch ( FormatException ex )
          {
            value = ex;
          }
          
          // Any FormatException thrown above also becomes the value. Columns that are neither
          // Number nor Date reach this point with the raw string unchanged.
          return DataSource.NormalizeValue( value, Trim );
        }
        
        // ----------------------------------------------------------------------
        //
        public string Name;
        public DataType Type;
        public bool Filler;
        public bool Trim;
        public int DecimalPlaces;
        public string DateFormat;
      }

      // ----------------------------------------------------------------------

      public override TabDelimitedFileProperties Execute
        ( Template template, TabDelimitedFileProperties tabDelimitedFile, ITemplateContext context )
      {
        global::System.Text.Encoding encoding;
        bool detectEncodingFromByteOrderMarks;
        string line;
        string[] fieldValues;
        List<SourceColumn> sourceColumns;
        List<string> sourceColumnNames;
        List<DataType> sourceColumnTypes;
        DataBufferBuilder dataBufferBuilder;
        List<ColumnProperties> columns;
        object[] values;
        int index, i, j;

        // Execute computes the combined path on every run, so any value set on PathAndFileName
        // beforehand is replaced.
        tabDelimitedFile.PathAndFileName = global::System.IO.Path.Combine( tabDelimitedFile.Path, tabDelimitedFile.FileName );
        // The child Column templates are executed here, before the file is opened, because the
        // Filler and type settings below depend on them.
        tabDelimitedFile.Columns = new List<Dralenex.Select.Query.TabDelimitedFile.ColumnProperties>( ExecuteChildren<Dralenex.Select.Query.TabDelimitedFile.ColumnProperties>( template, context ) );
        
        columns = new List<ColumnProperties>();

        foreach ( Dralenex.Select.Query.TabDelimitedFile.ColumnProperties c in tabDelimitedFile.Columns )
        {
          // When Filler is not specified, a column named "Filler" (in any letter case) counts as
          // filler. The result is written back to the shared column object.
          if ( !c.Filler.HasValue )
            c.Filler = c.Name.Equals( "Filler", StringComparison.OrdinalIgnoreCase );

          // Only non-filler columns go into the output list that is handed to DataBufferBuilder.
          if ( c.Filler.Value == false )
            columns.Add( c );
        }

        // Open the tab delimited file.

        encoding = global::System.Text.Encoding.ASCII;
        // With no Encoding set, the reader starts from ASCII and lets a byte order mark override
        // it. A named encoding turns byte-order-mark detection off.
        detectEncodingFromByteOrderMarks = tabDelimitedFile.Encoding == null;
        if ( !detectEncodingFromByteOrderMarks )
          encoding = global::System.Text.Encoding.GetEncoding( tabDelimitedFile.Encoding );

        // Build the list of source columns.

        using ( StreamReader reader = new StreamReader( tabDelimitedFile.PathAndFileName, encoding, detectEncodingFromByteOrderMarks ) )
        {
          sourceColumns = new List<SourceColumn>();

          if ( tabDelimitedFile.FirstRowContainsFieldNames )
          {
            // The tab delimited file contained field names in the first row. Get the values from the first row of the the tab delimited file.

            if ( ( line = reader.ReadLine() ) != null )
            {
              // The header line is consumed here, so the data loop below starts at the second
              // line.
              fieldValues = line.Split( new char[] { '\t' } );
              for ( index = 0; index < fieldValues.Length; index++ )
              {
                string name;
                name = fieldValues[ index ];
                // Blank header cells get a name from their 0-based position; for example, an empty
                // third field becomes "Column2".
                if ( string.IsNullOrEmpty( name ) )
                  name = "Column" + index.ToString();
                // Each header field produces one source column, even with no matching Column
                // element. The file's own column count therefore drives the field positions.
                sourceColumns.Add( new SourceColumn(
                  name,
                  tabDelimitedFile.Columns.Find( delegate ( Dralenex.Select.Query.TabDelimitedFile.ColumnProperties c )
                  {
                    // A header name matches a Column element by its SourceName, or by its Name
                    // when SourceName is absent, ignoring case. Find returns the first match or
                    // null.
                    return name.Equals( c.SourceName ?? c.Name, StringComparison.OrdinalIgnoreCase );
                  } ),
                  tabDelimitedFile.Trim ) );
              }
            }
          }
          else
          {
            // The columns element define the source columns.
            
            foreach ( Dralenex.Select.Query.TabDelimitedFile.ColumnProperties c in tabDelimitedFile.Columns )
            {
              // Without a header row, only columns with no Value are read from the file, in the
              // order they are declared. Their positions are the tab positions.
              if ( c.Value == null )
                sourceColumns.Add( new SourceColumn( c, tabDelimitedFile.Trim ) );
            }
          }
        

          sourceColumnNames = new List<string>();
          sourceColumnTypes = new List<DataType>();
          foreach ( SourceColumn sourceColumn in sourceColumns )
          {
            // Filler columns are left out of the names and types, but they stay in sourceColumns
            // so that their field positions are still skipped during loading.
            if ( !sourceColumn.Filler )
            {
              sourceColumnNames.Add( sourceColumn.Name );
              // A missing type falls back to String, so the type list always has exactly one entry
              // per name.
              sourceColumnTypes.Add( sourceColumn.Type != null ? sourceColumn.Type : ( DataType )"String" );
            }
          }

          // With no usable Column elements, every non-filler source column is passed straight
          // through under its own name.
          if ( columns.Count == 0 )
          {
            foreach ( string name in sourceColumnNames )
              columns.Add(new Dralenex.Select.Query.TabDelimitedFile.ColumnProperties() { Name = name });
          }

          // Create the data buffer.

          dataBufferBuilder = new DataBufferBuilder( sourceColumnNames, sourceColumnTypes, columns, tabDelimitedFile.DefaultSelect, tabDelimitedFile.AutoSelect, tabDelimitedFile.AutoFilter, tabDelimitedFile.AutoSort, 
            tabDelimitedFile.RowFilter, tabDelimitedFile.Group, tabDelimitedFile.TransposeColumns, tabDelimitedFile.UserAccessCriteriaType, context );
          dataBufferBuilder.BeginLoadData( tabDelimitedFile.SampleOnly, tabDelimitedFile.SampleSize);

          // Load the data buffer.

          if ( !tabDelimitedFile.SchemaOnly )
          {
            // When SchemaOnly is set, this loop is skipped, yet EndLoadData still runs, so the
            // schema is produced with no rows.
            while ( (line = reader.ReadLine()) != null )
            {
              fieldValues = line.Split( new char[] { '\t' } );

              // The array is sized to non-filler columns only. Slots whose field is missing stay
              // null.
              values = new object[sourceColumnNames.Count];
              i = 0; // source column index
              j = 0; // field value index
              // i counts output slots and j counts tab positions. For example, with columns A,
              // Filler, B and the line "1\tx\t2", A gets "1", "x" is skipped and B gets "2".
              // Fields beyond the last source column are ignored.
              foreach ( SourceColumn sourceColumn in sourceColumns )
              {
                if ( !sourceColumn.Filler )
                {
                  if ( fieldValues.Length > j )
                    values[i] = sourceColumn.ConvertValue( fieldValues[j] );
                  i++;
                }
                j++;
              }

              // The loop stops reading the file once the builder returns false.
              if ( !dataBufferBuilder.LoadData( values ) )
                break;
            }
          }

          // Runs inside the using block, before the reader is disposed, and writes the buffer into
          // the properties' Results fields.
          dataBufferBuilder.EndLoadData( out tabDelimitedFile.Results, out tabDelimitedFile.ResultsIndex );
        }

        return tabDelimitedFile;
      }
    }
  }
}
