/*
 * Reads one worksheet of an Excel workbook through the Koogra library and loads it into a data
 * buffer. Execute first fetches the file from Url if one is set and picks the worksheet. It then
 * takes source column names from a header row or from the configured columns, and infers a type
 * for each column without an explicit one by scanning sample cells. Each data row is then
 * converted cell by cell with _ConvertCell and passed to DataBufferBuilder, in the order
 * BeginLoadData, LoadData, EndLoadData. _IsDateFormat helps decide when a number cell is really a
 * date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Net.SourceForge.Koogra.Excel;
using Net.SourceForge.Koogra.Excel.ValueTypes;
using Dralenex.System;
using Dralenex.Select.Query.XlsFile;
using Dralenex.Select.Util;

namespace Dralenex.Select.Query
{
  /// <summary>
  /// A native Excel data source, defined as part of a Data Template.
  /// </summary>

  [ Template( "Select.Query/XlsFile" ) ]
  [ TemplateChildren( typeof( Dralenex.Select.Query.XlsFile.ColumnProperties ) ) ]
  public sealed class XlsFileProperties : QueryElementProperties
  {
    /// <summary>
    /// A string value that specifies the path to the XLS file.
    /// </summary>
    [ TemplateDocumentation( "A string value that specifies the path to the XLS file." ) ]
    [ RequiredTemplateAttribute ]
    public string Path;

    /// <summary>
    /// A string value that specifies the name of the XLS file.
    /// </summary>
    [ TemplateDocumentation( "A string value that specifies the name of the XLS file." ) ]
    [ RequiredTemplateAttribute ]
    public string FileName;

    /// <summary>
    /// A string value that specifies the url of the XLS file. Data from urls is downloaded and cached in
    /// the file specified by the Path and FileName attributes.
    /// </summary>
     [ TemplateDocumentation( "A string value that specifies the url of the XLS file. Data from urls is downloaded and cached in the file specified by the Path and FileName attributes." ) ]
    [ OptionalTemplateAttribute ]
    public string Url;

    /// <summary>
    /// A numeric value (default = 1) that indicates how many minutes should elapse before the url is checked for new data.
    /// </summary>
    [ TemplateDocumentation( "A numeric value (default = 1) that indicates how many minutes should elapse before the url is checked for new data." ) ]
    [ OptionalTemplateAttribute ]
    public int UrlExpiration = 1;

    /// <summary>
    /// A true/false value that indicates whether the first row of the XLS file contains field names.
    /// </summary>
    [ OptionalTemplateAttribute ][ TemplateDocumentation( "A true/false value that indicates whether the first row of the XLS file contains field names." ) ]
    public bool FirstRowContainsFieldNames;

    /// <summary>
    /// A numeric value that indicates at which row number data starts. If StartRowNumber is not specified,
    /// the data is assumed to begin at the first row of the file.
    /// </summary>
    [ OptionalTemplateAttribute ][ TemplateDocumentation( "A numeric value that indicates at which row number data starts. If StartRowNumber is not specified, the data is assumed to begin at the first row of the file." ) ]
    public int StartRowNumber;

    /// <summary>
    /// A string value that specifies the name of the worksheet. If WorksheetName is not specified, the data is assumed
    /// to be on the first worksheet in the file.
    /// </summary>
    [ TemplateDocumentation( "A string value that specifies the name of the worksheet. If WorksheetName is not specified, the data is assumed to be on the first worksheet in the file." ) ]
    [ OptionalTemplateAttribute ]
    public string WorksheetName;

    /// <summary>
    /// Computed by Execute from Path and FileName. The download target and the workbook path are
    /// both this value.
    /// </summary>
    public string PathAndFileName;
    /// <summary>
    /// Filled from the child Column templates. When none are given, Execute adds one entry per
    /// source column.
    /// </summary>
    public List<Dralenex.Select.Query.XlsFile.ColumnProperties> Columns;

    public sealed class Interpreter : TemplateInterpreter<XlsFileProperties>
    {
      public override XlsFileProperties Execute
        ( Template template, XlsFileProperties xlsFile, ITemplateContext context )
      {
        Workbook workbook;
        List<string> sourceColumnNames;
        List<DataType> sourceColumnTypes;
        Worksheet worksheet;
        int worksheetIndex;
        uint firstColumnNumber, firstRowNumber;
        Row row;
        uint i2;
        int bool_count, date_count, string_count;
        bool no_values;
        Object value;
        DataBufferBuilder dataBufferBuilder;
        uint rowNumber;
        Row xlsRow;
        Object[] values;
        uint columnNumber;
        Cell cell;

        xlsFile.PathAndFileName = global::System.IO.Path.Combine( xlsFile.Path, xlsFile.FileName );
        xlsFile.Columns = new List<Dralenex.Select.Query.XlsFile.ColumnProperties>( ExecuteChildren<Dralenex.Select.Query.XlsFile.ColumnProperties>( template, context ) );

        // Runs before the workbook is opened. It is given the combined path, the expiration in
        // minutes and the "xls" extension.
        if ( xlsFile.Url != null )
          ExecuteUrl( ( Dralenex.System.Url )xlsFile.Url, context, xlsFile.PathAndFileName, xlsFile.UrlExpiration, new string[] { "xls" } );
        
        workbook = new Workbook( xlsFile.PathAndFileName );

        sourceColumnNames = new List<string>();
        sourceColumnTypes = new List<DataType>();

        // Sheet 0 is the default. An unknown WorksheetName is not reported; the first sheet is
        // simply kept.
        worksheet = workbook.Sheets[ 0 ];
        if ( xlsFile.WorksheetName != null )
        {
          for ( worksheetIndex = 0; worksheetIndex < workbook.Sheets.Count; worksheetIndex++ )
          {
            if ( xlsFile.WorksheetName.Equals( workbook.Sheets[ worksheetIndex ].Name, StringComparison.OrdinalIgnoreCase ) )
            {
              worksheet = workbook.Sheets[ worksheetIndex ];
              break;
            }
          }
        }
        
        firstColumnNumber = 0;
        // StartRowNumber is 1-based, while Koogra rows are 0-based. Both 0 and 1 map to row 0, and
        // 5 maps to row 4.
        firstRowNumber = (uint)xlsFile.StartRowNumber;
        if ( firstRowNumber > 0 )
          firstRowNumber--;

        // If xlsfile.FirstRowContainsFieldNames is true, we read the field names from the first row of the Excel file.
        
        if ( xlsFile.FirstRowContainsFieldNames )
        {
          // The Excel file contained field names in the first row. The field names form the source column names.

          row = worksheet.Rows[ firstRowNumber ];
          // With a header row, the data columns start at the header's first populated cell, and
          // every data row is read from that offset.
          firstColumnNumber = row.Cells.MinCol;
          for ( uint i = firstColumnNumber; i <= row.Cells.MaxCol; i++ )
          {
            // An empty header cell is named after its absolute column index; for example, an empty
            // cell at index 4 becomes "Column4".
            if ( row.Cells[ i ].Value != null )
              sourceColumnNames.Add( row.Cells[ i ].FormattedValue().Trim() );
            else
              sourceColumnNames.Add( "Column" + i.ToString() );
          }

          // Moves past the header row, so type sampling and data loading both begin on the
          // following row.
          firstRowNumber++;
        }
        else
        {
          // The columns element define the source columns.

          foreach ( Dralenex.Select.Query.XlsFile.ColumnProperties c in xlsFile.Columns )
          {
            // Without a header row, only columns with no Value become source columns. They map to
            // sheet columns 0, 1, 2 and so on, in the order they are declared.
            if ( c.Value == null )
              sourceColumnNames.Add( c.Name );
          }
        }

        // Determine the data type of each source column.

        for ( uint i1 = 0; i1 < sourceColumnNames.Count; i1++ )
        {
          Dralenex.Select.Query.XlsFile.ColumnProperties column1;

          column1 = xlsFile.Columns.Find
            ( delegate( Dralenex.Select.Query.XlsFile.ColumnProperties c )
            {
              // With a header row, the match uses SourceName (or Name when SourceName is absent)
              // against the header text. Without one, Name is compared with itself. Columns that
              // have a Value never match.
              return c.Value == null && ( xlsFile.FirstRowContainsFieldNames ? c.SourceName ?? c.Name : c.Name ).Equals( sourceColumnNames[ ( int )i1 ], StringComparison.OrdinalIgnoreCase );
            } );

          // The type is inferred only when no matching column exists or the matching column has no
          // Type.
          if ( column1 == null || column1.Type == null )
          {
            bool_count = 0;
            date_count = 0;
            string_count = 0;
            no_values = true;

            // Samples at most 32 rows, starting at the first data row. The scan stops at the first
            // Boolean, string or date-formatted cell, so whichever of these comes first decides
            // the type.
            for ( i2 = 0; i2 < Math.Min( 32, worksheet.Rows.MaxRow ); i2++)
            {
              // Rows are addressed relative to the first data row. Missing or empty rows are
              // skipped without ending the scan.
              row = worksheet.Rows[ i2 + firstRowNumber ];
              if ( row != null && !row.IsEmpty() )
              {
                Cell cell1;

                cell1 = row.Cells[ i1 + firstColumnNumber ];
                if ( cell1 != null )
                {
                  value = cell1.Value;
                  if ( value != null )
                  {
                    if ( value is BoolErrValue )
                    {
                      // Error cells are ignored and the scan moves on to the next sampled row.
                      if ( ( ( BoolErrValue )value ).IsError )
                        continue;

                      no_values = false;
                      bool_count++;
                      break;
                    }

                    no_values = false;

                    if ( value is string )
                    {
                      string_count++;
                      break;
                    }

                    // A numeric cell counts as a date only when its number format looks like a
                    // date. A plain number leaves the scan running, so a later string or date cell
                    // can still win.
                    if ( cell1.Style != null && cell1.Style.Format != null && _IsDateFormat( cell1.Style.Format.FormatValue ) )
                    {
                      date_count++;
                      break;
                    }
                  }
                }
              }
            }

            // Columns with no usable sample, or with a string, become String. If every sampled
            // value is a plain number, the column becomes Number. For example, the cells 12, 13.5
            // and "n/a" give String.
            if ( no_values || string_count > 0 )
              sourceColumnTypes.Add( DataType.String );
            else if ( date_count > 0 )
              sourceColumnTypes.Add( DataType.Date );
            else if ( bool_count > 0 )
              sourceColumnTypes.Add( DataType.Boolean );
            else
              sourceColumnTypes.Add( DataType.Number );
          }
          else
          {
            // An explicit Type on the matched column takes priority over sampling.
            sourceColumnTypes.Add( ( DataType )column1.Type );
          }
        }

        // The generated columns are added to xlsFile.Columns itself, so the returned properties
        // list them too.
        if ( xlsFile.Columns.Count == 0 ) // The columns element was not specified
        {
          foreach ( string name in sourceColumnNames )
            xlsFile.Columns.Add(new Dralenex.Select.Query.XlsFile.ColumnProperties() { Name = name });  
        }

        // Create the data buffer.

        dataBufferBuilder = new DataBufferBuilder( sourceColumnNames, sourceColumnTypes, xlsFile.Columns.ConvertAll<Dralenex.Select.Query.ColumnProperties>(delegate(Dralenex.Select.Query.XlsFile.ColumnProperties v) {return v;}),
          xlsFile.DefaultSelect, xlsFile.AutoSelect, xlsFile.AutoFilter, xlsFile.AutoSort, xlsFile.RowFilter, xlsFile.Group, xlsFile.TransposeColumns, xlsFile.UserAccessCriteriaType, context );
        // SampleOnly and SampleSize are passed through to the builder, which decides how many rows
        // it keeps.
        dataBufferBuilder.BeginLoadData( xlsFile.SampleOnly, xlsFile.SampleSize );

        // Load the data buffer.

        if ( !xlsFile.SchemaOnly ) 
        {
          // The row bound is inclusive of MaxRow. Rows before firstRowNumber, including any header
          // row, are never loaded.
          for (rowNumber = firstRowNumber; rowNumber <= worksheet.Rows.MaxRow; rowNumber++)
          {
            xlsRow = worksheet.Rows[ rowNumber ];

            // Missing and empty rows produce no output row at all, rather than a row of nulls.
            if ( xlsRow != null && !xlsRow.IsEmpty() )
            {
              values = new object[ sourceColumnNames.Count ];

              for ( columnNumber = 0; columnNumber < ( uint )values.Length; columnNumber++ )
              {
                // Each cell is read at the same offset that the header established. Absent cells
                // leave a null in the row.
                cell = xlsRow.Cells[ columnNumber + firstColumnNumber ];

                if ( cell != null )
                  values[ columnNumber ] = _ConvertCell( cell, sourceColumnTypes[ ( int )columnNumber ] );
              }

              DataSource.NormalizeRow( values, xlsFile.Trim );

              // Values that failed to convert are carried as FormatException objects.
              // IgnoreTypeConversionErrors tells the builder how to treat them. A false return
              // stops the loading.
              if ( !dataBufferBuilder.LoadData( values, xlsFile.IgnoreTypeConversionErrors ) )
                break;
            }
          }
        }

        // Runs even when SchemaOnly skipped the loading, so the schema is still produced.
        dataBufferBuilder.EndLoadData( out xlsFile.Results, out xlsFile.ResultsIndex );

        return xlsFile;
      }

      /// <summary>
      /// Converts one cell to the column's type. Conversion failures come back as FormatException
      /// objects, not thrown, so that a single bad cell does not stop the load.
      /// </summary>
      private object _ConvertCell(Cell cell, DataType dataType)
      {
        object value = cell.Value;
        
        try
        {
          // Empty cells and Excel error cells both become null, whatever the column type.
          if ( value == null || value is BoolErrValue && ( ( BoolErrValue )value ).IsError )
            return null;

          // String columns take the cell's formatted display text, not its raw value.
          if ( dataType == DataType.String )
          {
            return cell.FormattedValue();
          }
          else if ( dataType == DataType.Number )
          {
            decimal decimalValue;

            if ( value is double )
              return Convert.ToDecimal( value );

            if ( value is String )
            {
              if ( decimal.TryParse( ( string )value, out decimalValue ) )
                return decimalValue;

              return new FormatException( "The value '" + value + "' cannot be converted to a number." );
            }

            // A Boolean cell converts to 1 when true and 0 when false.
            if ( value is BoolErrValue )
              return ( ( bool )( ( BoolErrValue )value ).Value ) ? 1m : 0m;

            // Any other value type is converted through its display text. A FormatException thrown
            // here is caught below and returned as the value.
            return Convert.ToDecimal( cell.FormattedValue() );
          }
          else if ( dataType == DataType.Date )
          {
            double valueAsDouble, dayDouble, hourDouble;
            DateTime date;

            if ( value is double )
            {
              // The integer part counts days and the fraction is the time of day. For example,
              // 45000.75 gives 1899-12-30 plus 45000 days, plus 18 hours.
              valueAsDouble = Math.Truncate( ( double )value );

              hourDouble = 24.0 * ( ( double )value - valueAsDouble );

              // Zero maps to DateTime.MinValue. Values below 60 are counted from 1899-12-31 and
              // the rest from 1899-12-30. Values of 2958466 or more are rejected.
              if ( valueAsDouble == 0 )
                date = DateTime.MinValue;
              else if ( valueAsDouble < 60.0 )
                date = new DateTime( 1899, 12, 31 );
              else if ( valueAsDouble < 2958466.0 )
                date = new DateTime( 1899, 12, 30 );
              else
                return new FormatException( "The value '" + value + "' cannot be converted to a date." );

              date = date.AddDays( valueAsDouble );

              // The hours added can themselves have a fraction, so minutes and seconds are kept.
              if ( hourDouble > 0 )
                date = date.AddHours( hourDouble );

              return date;
            }

            if ( value is string )
            {
              // A trailing "UTC" is removed before parsing. The parsed date does not record that
              // it was UTC.
              if ( ( ( string )value ).EndsWith( "UTC" ) )
                value = ( ( string )value ).Substring( 0, ( ( string )value ).Length - 3 );

              if ( DateTime.TryParse( ( string )value, out date ) )
                return date;

              return new FormatException( "The value '" + value + "' cannot be converted to a date." );
            }

            // An error cell cannot reach this point, because error values return null above. A
            // Boolean value here gives a FormatException.
            if ( value is BoolErrValue )
              return new FormatException( "The value '" + cell.FormattedValue() + "' cannot be converted to a date." );

            return Convert.ToDateTime( cell.FormattedValue() );
          }
          else // dataType == DataType.Boolean
          {
            // Any nonzero number is true.
            if ( value is double )
              return ( double )value != 0;

            if ( value is BoolErrValue )
              return ( ( BoolErrValue )value ).Value;

            // Only "N" and "False" (ignoring case) give false; every other string, including ""
            // and "no", gives true.
            if ( value is string )
              return ( !( ( string )value ).Equals( "N", StringComparison.OrdinalIgnoreCase ) && !( ( string )value ).Equals( "False", StringComparison.OrdinalIgnoreCase ) );

            return Convert.ToBoolean( cell.FormattedValue() );
          }
        }
        catch( FormatException ex )
        {
          // The exception is returned as the cell's value, the same way the parse failures above
          // are.
          return ex;
        }
      }

      /// <summary>
      /// Classifies an Excel number format as a date or not by scanning it character by character.
      /// The first decisive character settles the answer. For example, "[Red]0.00" is false at the
      /// '0', "mm/dd/yyyy" is true at the first 'm', and "[h]:mm" is true at the 'm' after the
      /// bracket.
      /// </summary>
      private bool _IsDateFormat( string format )
      {
        int state;

        // "General" is checked first because its 'e' and 'l' would not decide it, but this makes
        // the answer explicit.
        if ( format == "General" )
          return false;

        state = 0;
        foreach ( Char c in format )
        {
          switch ( state )
          {
            // If terminal condition is not met, stay in current state and evaluate the next character.

            case 0: // normal state
              // Outside brackets, a digit placeholder ('0' or '#') or '$' means a number format. A
              // date or time letter means a date format.
              if ( c == '[' )
                state = 1;
              else if ( c == '0' || c == '#' || c == '$' )
                return false;
              else if ( c == 'm' || c == 'M' || c == 'd' || c == 'D' || c == 'y' || c == 'Y' || c == 's' || c == 'S' || c == 'h' || c == 'H' )
                return true;
              break;
            // Everything between '[' and ']', such as colour or condition tags, is skipped.
            case 1: // reading a special format tag
              if ( c == ']' )
                state = 0;
              break;
            default:
              break;
          }
        }

        // A format with no decisive character, for example "@", is treated as not a date.
        return false;
      }
    }
  }
}
