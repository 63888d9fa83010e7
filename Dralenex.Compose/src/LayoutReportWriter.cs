/*
 * Serializes a composed report as an XML tree of Layout, Row, Column and Label elements into the
 * given MemoryStream, through one XmlTextWriter that every method appends to. A caller opens the
 * Compose root with ComposeBegin, writes styles and report elements, then closes and flushes with
 * ComposeEnd. Between those calls, ReportBeg leaves a Layout element open that ReportEnd closes,
 * so the overridden row hooks must run between the two. Static layouts are walked from Layout to
 * Row to Column, and each expression is evaluated with ScriptInterpreter. Data reports emit
 * header, title, detail, aggregate and footer rows whose cells are interleaved with one-cell
 * spacer columns from Indent, and sub-reports are run separately and their XML spliced in raw.
 */
using System.IO;
using System.Xml;
using Dralenex.Compose.Layout;
using RowProperties = Dralenex.Compose.Layout.RowProperties;
using ColumnProperties = Dralenex.Compose.Report.DataSet.ColumnProperties;
using Dralenex.System;
using System.Collections.Generic;
using Dralenex.Compose.Report;
using Dralenex.Compose.Report.DataSet;
using System;
using Dralenex.Select;

namespace Dralenex.Compose
{
	/// <summary>
	/// Turns report and layout definitions into a cell grid. Unless the writer is data-only, every
	/// data cell is followed by a spacer column, and header and footer spans are computed so they
	/// end where that grid ends.
	/// </summary>
	public class LayoutReportWriter : ReportWriter
	{
		/// <summary>
		/// Shared writer for the whole output. Element nesting depends on callers pairing each
		/// start with its end, often across different methods.
		/// </summary>
		private XmlTextWriter _Xml;
		private Dictionary<string, string> _Styles;

		/// <summary>
		/// The stream is only complete after ComposeEnd flushes the writer. dataonly suppresses the
		/// spacer columns that Indent would otherwise insert.
		/// </summary>
		public LayoutReportWriter( MemoryStream output, bool dataonly )
		{
			_Xml = new XmlTextWriter( output, global::System.Text.Encoding.UTF8 );
			_Styles = new Dictionary<string,string>();
			_DataOnly = dataonly;
		}

		public void WriteSubReport( String url, ITemplateContext context )
		{
			// Runs the sub-report URL with every ".html" replaced by ".xml", because
			// String.Replace changes all occurrences. The response bytes are copied into this
			// buffer.
			MemoryStream ms = new MemoryStream();

			( ( HttpBinaryWriter )TemplateInterpreter.ExecuteUrl<ComposeProperties>( url.Replace( ".html", ".xml" ), context ).Http ).WriteTo( ms );
			// Rewind so Load reads from the first byte written rather than from the end of the
			// buffer.
			ms.Seek( 0, SeekOrigin.Begin );
			XmlDocument x = new XmlDocument();
			// With no resolver, external DTDs and entities referenced by the sub-report are not
			// fetched while loading.
			x.XmlResolver = null;

			x.Load( ms );
			// Only the inner XML of the root is copied, so the sub-report's root element is
			// dropped and its children become children of whatever element is open here. WriteRaw
			// writes them without escaping.
			_Xml.WriteRaw( x.DocumentElement.InnerXml );
		}

		public void WriteReportElement( ReportElementProperties reportElement, ReportContext context, String reportClassName )
		{
			// This is an exact type test. Only ReportProperties itself goes to WriteReport;
			// anything else, including a subtype of ReportProperties, is cast to LayoutProperties,
			// which gives null if it is not one.
			if ( reportElement.GetType() == typeof( ReportProperties ) )
				WriteReport( reportElement as ReportProperties, context, reportClassName );
			else
				WriteLayout( reportElement as LayoutProperties, context, reportClassName );
		}

		/// <summary>
		/// Writes one empty Style element per entry, in list order, and writes nothing for an empty
		/// list. The elements land inside whatever element the caller has open, normally Compose.
		/// </summary>
		public void WriteStyles( List<StyleProperties> styles )
		{
			foreach ( var style in styles )
			{
				_Xml.WriteStartElement( "Style" );
				_Xml.WriteAttributeString( "Name", style.Name );
				_Xml.WriteAttributeString( "Value", style.Value );
				_Xml.WriteEndElement();
			}
		}

		private void WriteLayout( LayoutProperties layout, ReportContext context, String reportClassName )
		{
			// Child class names are built by suffixing. For example, a class name "rep" yields
			// "rep-r0" for the first row and "rep-r0-c2" for that row's third column.
			_Xml.WriteStartElement( "Layout" );
			if ( layout.Style != null )
				_Xml.WriteAttributeString( "Style", ScriptInterpreter.Evaluate( layout.Style, context ).AsString() );
			for ( int i = 0; i < layout.Rows.Count; i++ )
				WriteLayoutRow( layout.Rows[i], context, reportClassName + "-r" + i );
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Follows the same pattern as WriteLayout one level down: the optional Style is written
		/// first, then each column with "-c" and its index appended to the class name.
		/// </summary>
		private void WriteLayoutRow( RowProperties row, ReportContext context, String reportClassName )
		{
			_Xml.WriteStartElement( "Row" );
			if ( row.Style != null )
				_Xml.WriteAttributeString( "Style", ScriptInterpreter.Evaluate( row.Style, context ).AsString() );
			for ( int i = 0; i < row.Columns.Count; i++ )
				WriteLayoutColumn( row.Columns[i], context, reportClassName + "-c" + i );
			_Xml.WriteEndElement();
		}

		private void WriteLayoutColumn( Layout.ColumnProperties column, ReportContext context, String reportClassName )
		{
			// Every attribute is written before any child element, because XmlTextWriter cannot
			// add attributes once an element has content. Each expression is evaluated and written
			// only when it is set.
			_Xml.WriteStartElement( "Column" );
			if ( column.Width != null )
				_Xml.WriteAttributeString( "Width", ScriptInterpreter.Evaluate( column.Width, context ).AsString() );
			if ( column.Height != null )
				_Xml.WriteAttributeString( "Height", ScriptInterpreter.Evaluate( column.Height, context ).AsString() );
			if ( column.ColumnSpan != null )
				_Xml.WriteAttributeString( "ColumnSpan", ScriptInterpreter.Evaluate( column.ColumnSpan, context ).AsString() );
			if ( column.RowSpan != null )
				_Xml.WriteAttributeString( "RowSpan", ScriptInterpreter.Evaluate( column.RowSpan, context ).AsString() );
			if ( column.Alignment != null )
				_Xml.WriteAttributeString( "Alignment", ScriptInterpreter.Evaluate( column.Alignment, context ).AsString() );
			if ( column.VerticalAlignment != null )
				_Xml.WriteAttributeString( "VerticalAlignment", ScriptInterpreter.Evaluate( column.VerticalAlignment, context ).AsString() );
			if ( column.Style != null )
				_Xml.WriteAttributeString( "Style", ScriptInterpreter.Evaluate( column.Style, context ).AsString() );
			// Report takes precedence over Url. A Label, an Image and a PageBreak can still follow
			// either one inside the same column.
			if ( column.Report != null )
				WriteReportElement( column.Report, context, reportClassName + "-r" );
			else if ( column.Url != null )
				WriteSubReport( ScriptInterpreter.Evaluate( column.Url, context ).AsString(), context );
			if ( column.Label != null )
				WriteLayoutLabel( column.Label, context, reportClassName + "-l" );
			if ( column.Image != null )
				WriteLayoutImage( column.Image, context, reportClassName + "-i" );
			// PageBreak is only tested for null, and it becomes an empty element with no
			// attributes.
			if ( column.PageBreak != null )
				_Xml.WriteElementString( "PageBreak", null );
			_Xml.WriteEndElement();
		}

		private void WriteLayoutImage( ImageProperties image, ITemplateContext context, string p )
		{
			// Url, Width and Height are all evaluated unconditionally, so an image needs all
			// three.
			_Xml.WriteStartElement( "Image" );
			_Xml.WriteAttributeString( "Url", ScriptInterpreter.Evaluate( image.Url, context ).AsString() );
			// Width and Height must evaluate to integer text, because Convert.ToInt32 throws on
			// anything else. The integer division truncates: "255" gives 25 and "9" gives 0.
			_Xml.WriteAttributeString( "Width", (Convert.ToInt32( ScriptInterpreter.Evaluate( image.Width, context ).AsString() ) / 10).ToString() );
			_Xml.WriteAttributeString( "Height", (Convert.ToInt32( ScriptInterpreter.Evaluate( image.Height, context ).AsString() ) / 10).ToString() );
			_Xml.WriteEndElement();
		}

		private void WriteLayoutLabel( LabelProperties label, ITemplateContext context, string p )
		{
			_Xml.WriteStartElement( "Label" );
			// Text is always evaluated, so a label needs it; Style and Link are optional.
			_Xml.WriteAttributeString( "Text", ScriptInterpreter.Evaluate( label.Text, context ).AsString() );
			if ( label.Style != null )
				_Xml.WriteAttributeString( "Style", ScriptInterpreter.Evaluate( label.Style, context ).AsString() );
			if ( label.Link != null )
				_Xml.WriteAttributeString( "Link", ScriptInterpreter.Evaluate( label.Link, context ).AsString() );
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Marker row whose single cell holds an empty BodyBeg element. BodyEnd writes the matching
		/// marker.
		/// </summary>
		protected override void BodyBeg()
		{
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteElementString( "BodyBeg", null );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}

		protected override void BodyEnd()
		{
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteElementString( "BodyEnd", null );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Builds one aggregate row in three parts: indentation spacers, then cells for collapsed
		/// groups, then one cell per column name. A collapsed group without Detail gives one cell
		/// showing its header as a nested report, a sub-report or a label. A group with Detail
		/// gives one cell per detail column, read through a GroupDetailParameters context. Every
		/// cell is followed by a one-cell spacer so the row lines up with DetailRow.
		/// </summary>
		protected override void DetailAggregateRow( List<string> columnNames, List<Dictionary<string, ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, Int32 indentations )
		{
			_Xml.WriteStartElement( "Row" );
			Indent( indentations );
			foreach ( var group in collapsedGroups )
			{
				if ( group.Detail == null )
				{
					_Xml.WriteStartElement( "Column" );
					// A null Header still writes the Column, leaving an empty cell in its place.
					if ( group.Header != null )
					{
						if ( group.Header.Width != null )
							_Xml.WriteAttributeString( "Width", group.Header.Width.Execute<String>( context.Parameters ) );
						if ( group.Header.Style != null )
							_Xml.WriteAttributeString( "Style", group.Header.Style.Execute<String>( context.Parameters ) );
						if ( group.Header.Report != null )
							WriteReportElement( group.Header.Report, context, reportClassName + "-h-d" );
						else if ( group.Header.Url != null )
							WriteSubReport( group.Header.Url.Execute<String>( context.Parameters ), context );
						else
						{
							_Xml.WriteStartElement( "Label" );
							_Xml.WriteAttributeString( "Text", group.Header.Text.Execute<String>( context.Parameters ) );
							if ( group.Header.Link != null )
								_Xml.WriteAttributeString( "Link", group.Header.Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
					}
					_Xml.WriteEndElement();
					Indent( 1 );
					continue;
				}

				// We need to create a new context and evaluate labels correctly
				var parameters = new ReportContext( new GroupDetailParameters( group.Detail.Columns, context.Parameters ), context );
				// Each detail column reads its value by name from the wrapped context. A null
				// value leaves the cell empty but keeps its position.
				for ( var i = 0; i < group.Detail.Columns.Count; i++ )
				{
					var column = group.Detail.Columns[i];
					_Xml.WriteStartElement( "Column" );
					if ( column.Width.HasValue )
						_Xml.WriteAttributeString( "Width", column.Width.ToString() );
					if ( column.Alignment != null )
						_Xml.WriteAttributeString( "Alignment", column.Alignment.ToString() );
					if ( column.Style != null )
						_Xml.WriteAttributeString( "Style", column.Style.Execute<String>( parameters.Parameters ) );
					// A null Visible counts as visible. A hidden column still writes its Width,
					// Alignment and Style, so the grid keeps its shape.
					if ( column.Visible == null || column.Visible.Execute<Boolean>( parameters.Parameters ) )
					{
						if ( column.Report != null ) // Report
							WriteReportElement( column.Report, parameters, reportClassName + "-gd" + i );
						else if ( column.Url != null )
							WriteSubReport( column.Url.Execute<string>( parameters.Parameters ), parameters );
						else if ( parameters[column.Name] != null )
						{
							_Xml.WriteStartElement( "Label" );
							var value = parameters[column.Name];
							// The type code maps a boxed decimal to Float64 and a DateTime to
							// DateTime; every other type maps to Type. Value holds the raw value
							// (dates use a fixed pattern with milliseconds), and Text holds the
							// display string.
							var dtc = DataTypeCode.Type;
							if ( value.GetType() == typeof( decimal ) )
								dtc = DataTypeCode.Float64;
							else if ( value.GetType() == typeof( DateTime ) )
								dtc = DataTypeCode.DateTime;

							if ( dtc == DataTypeCode.DateTime ) // Special case for DateTime, since they will be computed all the time
								_Xml.WriteAttributeString( "Value", ( ( DateTime ) value ).ToString( "yyyy-MM-ddTHH:mm:ss.fff" ) );
							else
								_Xml.WriteAttributeString( "Value", value.ToString() );
							_Xml.WriteAttributeString( "Type", dtc.ToString() );
							if ( column.Format != null ) // If Format, add to Text
							{
								var format = column.Format.Execute<string>( context.Parameters );
								_Xml.WriteAttributeString( "Format", format );
								// Format is wrapped into a composite format item. For example,
								// format "N2" with value 1234.5m builds "{0:N2}" and, under an
								// en-US culture, gives "1,234.50".
								_Xml.WriteAttributeString( "Text", String.Format( "{0:" + format + "}", value ) );
							}
							else
								_Xml.WriteAttributeString( "Text", value.ToString() );
							if ( column.Link != null )
								_Xml.WriteAttributeString( "Link", column.Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
					}
					_Xml.WriteEndElement();
					Indent( 1 );
				}
			}
			foreach ( var columnName in columnNames )
			{
				// Takes the first dictionary that holds the name. For a name that is in no
				// dictionary, Find returns null and the indexer throws, so every name in
				// columnNames must appear in at least one dictionary.
				var column = columns.Find( d => d.ContainsKey( columnName ) )[columnName];
				_Xml.WriteStartElement( "Column" );
				if ( column.Width.HasValue )
					_Xml.WriteAttributeString( "Width", column.Width.ToString() );
				if ( column.Alignment != null )
					_Xml.WriteAttributeString( "Alignment", column.Alignment.ToString() );
				if ( column.Style != null )
					_Xml.WriteAttributeString( "Style", column.Style.Execute<String>( context.Parameters ) );
				if ( column.Visible == null || column.Visible.Execute<Boolean>( context.Parameters ) )
				{
					if ( column.Report != null ) // Report or Url
						WriteReportElement( column.Report, context, reportClassName + "-d" + columnNames.IndexOf( columnName ) );
					else if ( column.Url != null )
						WriteSubReport( column.Url.Execute<string>( context.Parameters ), context );
					else
					{
						// A Total with a Value expression overrides the row value, and its decimal
						// result is shown instead of context[columnName]. When the context returns
						// null, the cell stays empty.
						var value = column.Total != null && column.Total.Value != null ? column.Total.Value.Execute<decimal>( context.Parameters ) : context[columnName];

						if ( value != null )
						{
							_Xml.WriteStartElement( "Label" );
							var dtc = DataTypeCode.Type;
							if ( value.GetType() == typeof( decimal ) )
								dtc = DataTypeCode.Float64;
							else if ( value.GetType() == typeof( DateTime ) )
								dtc = DataTypeCode.DateTime;

							if ( dtc == DataTypeCode.DateTime ) // Special case for DateTime, since they will be computed all the time
								_Xml.WriteAttributeString( "Value", ( ( DateTime ) value ).ToString( "yyyy-MM-ddTHH:mm:ss.fff" ) );
							else
								_Xml.WriteAttributeString( "Value", value.ToString() );
							// Written after Value and before Text, so Type describes the raw Value
							// rather than the formatted text.
							_Xml.WriteAttributeString( "Type", dtc.ToString() );
							if ( column.Format != null ) // If Format, add to Text
							{
								var format = column.Format.Execute<String>( context.Parameters );
								_Xml.WriteAttributeString( "Format", format );
								_Xml.WriteAttributeString( "Text", String.Format( "{0:" + format + "}", value ) );
							}
							else
								_Xml.WriteAttributeString( "Text", value.ToString() );
							if ( column.Link != null )
								_Xml.WriteAttributeString( "Link", column.Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
					}
				}
				_Xml.WriteEndElement();
				// Spacer after every column, including the last, so each column occupies two cells
				// in the grid.
				Indent( 1 );
			}
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Writes the given number of empty cells of Width 1, and nothing for zero or negative
		/// counts. Data-only output skips them entirely, so its cell positions differ from the
		/// spaced grid.
		/// </summary>
		private void Indent( Int32 indentations )
		{
			if ( !_DataOnly )
				for ( int i = 0; i < indentations; i++ )
				{
					_Xml.WriteStartElement( "Column" );
					_Xml.WriteAttributeString( "Width", "1" );
					_Xml.WriteEndElement();
				}
		}

		/// <summary>
		/// Writes headers for groups from groupIndex inward, skipping groups with no Header or an
		/// invisible one. indentation first counts one for each outer group (0 to groupIndex-1)
		/// whose Indent is unset or true. It then grows by each handled group's own flag, so deeper
		/// headers shift right.
		/// </summary>
		protected override void GroupHeaders( List<GroupProperties> groups, ReportContext context, Int32 groupIndex, Int32 colSpan, string reportClassName, Boolean collapseLastGroup, Int32 detailIndentations )
		{
			var indentation = 0;
			for ( int i = 0; i < groupIndex; i++ )
				indentation += groups[i].Indent.GetValueOrDefault( true ) ? 1 : 0;
			// With collapseLastGroup, the last two groups get no header row here. For example,
			// with 4 groups and groupIndex 0, only groups 0 and 1 are visited.
			for ( int i = groupIndex; i < ( collapseLastGroup ? groups.Count - 2 : groups.Count ); i++ )
			{
				if ( groups[i].Header != null )
				{
					if ( groups[i].Header.Visible == null || groups[i].Header.Visible.Execute<Boolean>( context.Parameters ) )
					{
						// Optional spacer row, before or after the header: a single cell carrying
						// only a Height.
						if ( groups[i].Header.SpaceBefore != null )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteAttributeString( "Height", groups[i].Header.SpaceBefore.Execute<Decimal>( context.Parameters ).ToString() );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}

						// Repeat wraps the header rows in GroupHeaderBeg and GroupHeaderEnd marker
						// rows.
						if ( groups[i].Repeat.GetValueOrDefault( false ) )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteElementString( "GroupHeaderBeg", null );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}

						_Xml.WriteStartElement( "Row" );
						Indent( indentation );
						_Xml.WriteStartElement( "Column" );
						if ( groups[i].Header.Style != null )
							_Xml.WriteAttributeString( "Style", groups[i].Header.Style.Execute<String>( context.Parameters ) );
						else
							_Xml.WriteAttributeString( "Style", "H" );
						// The span makes the header end where the detail grid ends. A detail row
						// has detailIndentations spacers plus two cells per column (value and
						// spacer). Example: colSpan 3, detailIndentations 2, indentation 1 gives a
						// span of 3*2+(2-1)-1 = 6. With the one leading spacer, that covers 7
						// cells: the detail row's 8 cells minus its trailing spacer.
						_Xml.WriteAttributeString( "ColumnSpan", ( colSpan * 2 + ( detailIndentations - indentation ) - 1 ).ToString() );
						if ( groups[i].Header.Report != null )
							WriteReportElement( groups[i].Header.Report, context, reportClassName + "-h" + i );
						else if ( groups[i].Header.Url != null )
							WriteSubReport( groups[i].Header.Url.Execute<string>( context.Parameters ), context );
						else
						{
							_Xml.WriteStartElement( "Label" );
							_Xml.WriteAttributeString( "Text", groups[i].Header.Text.Execute<String>( context.Parameters ) );
							if ( groups[i].Header.Link != null )
								_Xml.WriteAttributeString( "Link", groups[i].Header.Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
						_Xml.WriteEndElement();
						_Xml.WriteEndElement();

						if ( groups[i].Header.SpaceAfter != null )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteAttributeString( "Height", groups[i].Header.SpaceAfter.Execute<Decimal>( context.Parameters ).ToString() );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}

						if ( groups[i].Repeat.GetValueOrDefault( false ) )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteElementString( "GroupHeaderEnd", null );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}
					}
				}
				// Added whether or not a header was written, so a hidden header still indents the
				// groups inside it.
				indentation += groups[i].Indent.GetValueOrDefault( true ) ? 1 : 0;
			}
		}

		/// <summary>
		/// Writes footers from the innermost handled group outward, down to groupIndex. Each footer
		/// is evaluated in a context whose TotalParameters wrap that group's totals. A footer row
		/// holds a label cell, then for each column either a total cell or an empty cell, each
		/// followed by a spacer.
		/// </summary>
		protected override void GroupFooters( List<String> columnNames, List<Dictionary<String, ColumnProperties.EvaluatedColumnProperties>> columns, List<GroupProperties> groups, ReportContext context, Dictionary<String, Decimal>[] totals, Int32 groupIndex, String reportClassName, Int32 collapseGroupColumnCount, Int32 detailIndentations, Boolean aggregate )
		{
			var indentation = detailIndentations;
			var fullWidth = collapseGroupColumnCount != 0;
			// Chooses the start index. In full-width mode the last three groups are skipped, for
			// an aggregate row the last two, and otherwise only the last. For example, 4 groups
			// that are aggregate but not full width start at group 2.
			for ( int i = groups.Count - ( fullWidth ? 3 : aggregate ? 2 : 1 ); i >= groupIndex; i-- )
			{
				// indentation starts at detailIndentations and drops by each group's Indent flag
				// before use. With detailIndentations 3 and three indented groups starting at
				// group 2, groups 2, 1 and 0 get 2, 1 and 0.
				indentation -= groups[i].Indent.GetValueOrDefault( true ) ? 1 : 0;
				if ( groups[i].Footer != null )
				{
					if ( groups[i].Footer.Visible == null || groups[i].Footer.Visible.Execute<Boolean>( context.Parameters ) )
					{
						if ( groups[i].Footer.SpaceBefore != null )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteAttributeString( "Height", groups[i].Footer.SpaceBefore.Execute<Decimal>( context.Parameters ).ToString() );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}

						_Xml.WriteStartElement( "Row" );
						Indent( indentation );

						// colspan ends as the position, in columnNames order, of the first column
						// that has a Total in any dictionary, or -1 if there is none. In
						// full-width mode it is the collapsed group column count instead.
						var colspan = -1;
						if ( !fullWidth )
						{
							foreach ( var item in columnNames )
							{
								for ( var j = 0; j < columns.Count; j++ )
									if ( columns[j].ContainsKey( item ) && columns[j][item].Total != null )
									{
										colspan = columnNames.IndexOf( item );
										break;
									}
								if ( colspan != -1 )
									break;
							}
						}
						else
							colspan = collapseGroupColumnCount;

						// We need to create a new context and evaluate footers correctly
						var newContext = new ReportContext( new TotalParameters( groups[i].Name, new GroupFooterParameters( totals[i], context.Parameters ) ), context );
						// The label spans the columns before the first total, or all columns when
						// there is no total or the first column has one, in the
						// two-cells-per-column grid. Example: 5 columns, first total at index 3,
						// detailIndentations 2, indentation 1 gives a span of 3*2+1-1 = 6.
						GroupFooter( groups[i], newContext, ( colspan <= 0 ? columnNames.Count : colspan ) * 2 + ( detailIndentations - indentation ) - 1, i == groups.Count - 1 ? 1 : 2, reportClassName + "-f" + i, colspan == -1 );
						// When the very first column has a total, the label already spans the full
						// width. The row is therefore closed, and the totals continue on a new row
						// indented to the detail level.
						if ( colspan == 0 )
						{
							_Xml.WriteEndElement();
							_Xml.WriteStartElement( "Row" );
							Indent( detailIndentations );
						}
						else
							Indent( 1 );

						if ( colspan != -1 )
						{
							// Totals start at colspan so they sit under their own columns; in
							// full-width mode j starts at 0. Columns without a Total get an empty
							// cell.
							for ( var j = colspan - ( fullWidth ? collapseGroupColumnCount : 0 ); j < columnNames.Count; j++ )
							{
								var found = false;
								for ( var k = 0; k < columns.Count; k++ )
								{
									if ( columns[k].ContainsKey( columnNames[j] ) && columns[k][columnNames[j]].Total != null )
									{
										_Xml.WriteStartElement( "Column" );
										if ( columns[k][columnNames[j]].Total.Visible == null || columns[k][columnNames[j]].Total.Visible.Execute<Boolean>( newContext.Parameters ) )
										{
											if ( columns[k][columnNames[j]].Total.Alignment != null )
												_Xml.WriteAttributeString( "Alignment", columns[k][columnNames[j]].Total.Alignment.ToString() );
											else if ( columns[k][columnNames[j]].Alignment != null )
												_Xml.WriteAttributeString( "Alignment", columns[k][columnNames[j]].Alignment.ToString() );
											// Style falls back in order: the total's Style, then
											// the footer's TotalStyle, then "T2" for the outermost
											// group and "T1" for every other group.
											if ( columns[k][columnNames[j]].Total.Style != null )
												_Xml.WriteAttributeString( "Style", columns[k][columnNames[j]].Total.Style.Execute<String>( newContext.Parameters ) );
											else if ( groups[i].Footer.TotalStyle != null )
												_Xml.WriteAttributeString( "Style", groups[i].Footer.TotalStyle.Execute<String>( newContext.Parameters ) );
											else
												_Xml.WriteAttributeString( "Style", "T" + ( i == 0 ? "2" : "1" ) );
											if ( columns[k][columnNames[j]].Total.Report != null )
												WriteReportElement( columns[k][columnNames[j]].Total.Report, newContext, reportClassName + "-t" + columnNames.IndexOf( columnNames[j] ) );
											else if ( columns[k][columnNames[j]].Total.Url != null )
												WriteSubReport( columns[k][columnNames[j]].Total.Url.Execute<string>( newContext.Parameters ), newContext );
											else
											{
												_Xml.WriteStartElement( "Label" );
												// Without a Value expression, the total is read by
												// column name from newContext, which wraps
												// totals[i].
												var value = columns[k][columnNames[j]].Total.Value == null ? newContext[columnNames[j]] : columns[k][columnNames[j]].Total.Value.Execute<Decimal>( newContext.Parameters );
												var dtc = DataTypeCode.Type;
												if ( value.GetType() == typeof( decimal ) )
													dtc = DataTypeCode.Float64;
												else if ( value.GetType() == typeof( DateTime ) )
													dtc = DataTypeCode.DateTime;

												if ( dtc == DataTypeCode.DateTime ) // Special case for DateTime, since they will be computed all the time
													_Xml.WriteAttributeString( "Value", ( ( DateTime ) value ).ToString( "yyyy-MM-ddTHH:mm:ss.fff" ) );
												else
													_Xml.WriteAttributeString( "Value", value.ToString() );
												_Xml.WriteAttributeString( "Type", dtc.ToString() );
												if ( columns[k][columnNames[j]].Format != null ) // If Format, add to Text
												{
													var format = columns[k][columnNames[j]].Format.Execute<string>( context.Parameters );
													_Xml.WriteAttributeString( "Format", format );
													_Xml.WriteAttributeString( "Text", String.Format( "{0:" + format + "}", value ) );
												}
												else
													_Xml.WriteAttributeString( "Text", value.ToString() );
												if ( columns[k][columnNames[j]].Total.Link != null )
													_Xml.WriteAttributeString( "Link", columns[k][columnNames[j]].Total.Link.Execute<String>( context.Parameters ) );
												_Xml.WriteEndElement();
											}
										}
										_Xml.WriteEndElement();
										found = true;
										break;
									}
								}
								if ( !found )
									_Xml.WriteElementString( "Column", null );

								// One spacer per total column, matching the detail grid.
								Indent( 1 );
							}
						}
						_Xml.WriteEndElement();
						
						if ( groups[i].Footer.SpaceAfter != null )
						{
							_Xml.WriteStartElement( "Row" );
							_Xml.WriteStartElement( "Column" );
							_Xml.WriteAttributeString( "Height", groups[i].Footer.SpaceAfter.Execute<Decimal>( context.Parameters ).ToString() );
							_Xml.WriteEndElement();
							_Xml.WriteEndElement();
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the footer's label cell. The span and the fullWidth flag come from GroupFooters,
		/// and the content is a nested report, a sub-report or label text, evaluated in the totals
		/// context.
		/// </summary>
		private void GroupFooter( GroupProperties group, ReportContext context, Int32 colSpan, Int32 styleIndex, String reportClassName, Boolean fullWidth )
		{
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteAttributeString( "ColumnSpan", colSpan.ToString() );
			if ( group.Footer.Style != null )
				_Xml.WriteAttributeString( "Style", group.Footer.Style.Execute<String>( context.Parameters ) );
			// An explicit Alignment expression wins. Otherwise a footer row with no totals
			// (fullWidth) is aligned left, and one with totals is aligned right.
			_Xml.WriteAttributeString( "Alignment", group.Footer.Alignment == null ? fullWidth ? "left" : "right" : group.Footer.Alignment.Execute<String>( context.Parameters ) );
			if ( group.Footer.Report != null )
				WriteReportElement( group.Footer.Report, context, reportClassName );
			else if ( group.Footer.Url != null )
				WriteSubReport( group.Footer.Url.Execute<string>( context.Parameters ), context );
			else
			{
				_Xml.WriteStartElement( "Label" );
				_Xml.WriteAttributeString( "Text", group.Footer.Text.Execute<String>( context.Parameters ) );
				if ( group.Footer.Link != null )
					_Xml.WriteAttributeString( "Link", group.Footer.Link.Execute<String>( context.Parameters ) );
				_Xml.WriteEndElement();
			}
			_Xml.WriteEndElement();
		}

		protected override void ReportBeg( String reportClassName )
		{
			// Opens the Layout element and leaves it open; every row hook writes inside it until
			// ReportEnd closes it.
			_Xml.WriteStartElement( "Layout" );
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteElementString( "ReportBeg", null );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}

		protected override void ReportEnd()
		{
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteElementString( "ReportEnd", null );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
			// This third end closes the Layout element opened by ReportBeg.
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Writes a marker row holding a PageBreak element. A pageBreakGroup of -1 gives no title.
		/// Otherwise the PageTitle values of groups 0 through pageBreakGroup are joined; for
		/// example, titles "A" on group 0 and "C" on group 2, with pageBreakGroup 2, give "A, C".
		/// </summary>
		protected override void PageBreak( List<GroupProperties> groups, Int32 pageBreakGroup, List<string> columnNames, List<Dictionary<String, ColumnProperties.EvaluatedColumnProperties>> columns, ReportContext groupContext, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, Int32 detailIndentations, Int32 logicalPageNbr )
		{
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteStartElement( "PageBreak" );
			if ( pageBreakGroup != -1 )
			{
				var title = "";
				for ( int i = 0; i <= pageBreakGroup; i++ )
					if ( groups[i].PageTitle != null )
					{
						// The separator is only added once title has text, so an empty first title
						// does not produce a leading comma.
						if ( title != "" )
							title += ", ";
						title += groups[i].PageTitle.Execute<String>( groupContext.Parameters );
					}
				// An all-empty result writes no Title attribute at all.
				if ( title != "" )
					_Xml.WriteAttributeString( "Title", title );
			}
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Writes one title row aligned with the detail grid: spacers, collapsed-group title cells,
		/// then one title cell per column name. A thin row of Height 0.5 follows it.
		/// </summary>
		protected override void ColumnTitles( List<string> columnNames, List<Dictionary<String, ColumnProperties.EvaluatedColumnProperties>> columns, ITemplateContext groupContext, ReportContext context, string reportClassName, List<GroupProperties> collapsedGroups, Int32 indentations )
		{
			_Xml.WriteStartElement( "Row" );
			Indent( indentations );
			foreach ( var group in collapsedGroups )
			{
				if ( group.Detail == null )
				{
					_Xml.WriteStartElement( "Column" );
					_Xml.WriteAttributeString( "Style", "C" );
					_Xml.WriteStartElement( "Label" );
					// A collapsed group without Detail shows its Title, or its Name when Title is
					// null, in style "C".
					_Xml.WriteAttributeString( "Text", group.Title ?? group.Name );
					_Xml.WriteEndElement();
					_Xml.WriteEndElement();
					Indent( 1 );
					continue;
				}
				for ( var i = 0; i < group.Detail.Columns.Count; i++ )
				{
					var column = group.Detail.Columns[i];
					if ( column.Title != null )
						ColumnTitle( column, context, reportClassName + "-gc" + i );
					else
						_Xml.WriteElementString( "Column", null );
					Indent( 1 );
				}
			}
			foreach ( var columnName in columnNames )
			{
				// For each name, the first dictionary with a Title wins. If the last dictionary is
				// reached without one, an empty cell is written in its place.
				for ( var i = 0; i < columns.Count; i++ )
				{
					if ( columns[i].ContainsKey( columnName ) && columns[i][columnName].Title != null )
					{
						ColumnTitle( columns[i][columnName], context, reportClassName + "-c" + columnNames.IndexOf( columnName ) );
						break;
					}
					else if ( i == columns.Count - 1 )
						_Xml.WriteElementString( "Column", null );
				}
				Indent( 1 );
			}
			_Xml.WriteEndElement();
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteAttributeString( "Height", "0.5" );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Title.Style is written as given rather than evaluated, and defaults to "C".
		/// VerticalAlignment is always bottom.
		/// </summary>
		private void ColumnTitle( ColumnProperties.EvaluatedColumnProperties column, ReportContext context, string reportClassName )
		{
			_Xml.WriteStartElement( "Column" );
			if ( column.Title.Style != null )
				_Xml.WriteAttributeString( "Style", column.Title.Style );
			else
				_Xml.WriteAttributeString( "Style", "C" );
			if ( column.Width.HasValue )
				_Xml.WriteAttributeString( "Width", column.Width.ToString() );
			if ( column.Title.Alignment != null )
				_Xml.WriteAttributeString( "Alignment", column.Title.Alignment.ToString() );
			_Xml.WriteAttributeString( "VerticalAlignment", "bottom" );

			if ( column.Title.Report != null ) // Report or Url
				WriteReportElement( column.Title.Report, context, reportClassName );
			else if ( column.Title.Url != null )
				WriteSubReport( column.Title.Url.Execute<string>( context.Parameters ), context );
			else
			{
				_Xml.WriteStartElement( "Label" );
				_Xml.WriteAttributeString( "Text", column.Title.Text.Execute<String>( context.Parameters ) );
				if ( column.Title.Link != null )
					_Xml.WriteAttributeString( "Link", column.Title.Link.Execute<String>( context.Parameters ) );
				_Xml.WriteEndElement();
			}
			_Xml.WriteEndElement();
		}

		/// <summary>
		/// Writes one data row for the current cursor position: spacers, collapsed-group cells,
		/// then one cell per column name from the given dictionary. A name missing from the
		/// dictionary gets an empty cell so later cells keep their positions.
		/// </summary>
		protected override void DetailRow( List<string> columnNames, Dictionary<string, ColumnProperties.EvaluatedColumnProperties> columns, DataCursor cursor, ReportContext context, Int32 currentDataSet, string reportClassName, List<GroupProperties> collapsedGroups, Int32 indentations )
		{
			_Xml.WriteStartElement( "Row" );
			Indent( indentations );
			foreach ( var group in collapsedGroups )
			{
				if ( group.Detail == null )
				{
					_Xml.WriteStartElement( "Column" );
					if ( group.Header.Width != null )
						_Xml.WriteAttributeString( "Width", group.Header.Width.Execute<String>( context.Parameters ) );
					if ( group.Header.Report != null )
						WriteReportElement( group.Header.Report, context, reportClassName + "-h-d" );
					else if ( group.Header.Url != null )
						WriteSubReport( group.Header.Url.Execute<String>( context.Parameters ), context );
					else
					{
						_Xml.WriteStartElement( "Label" );
						_Xml.WriteAttributeString( "Text", group.Header.Text.Execute<String>( context.Parameters ) );
						if ( group.Header.Link != null )
							_Xml.WriteAttributeString( "Link", group.Header.Link.Execute<String>( context.Parameters ) );
						_Xml.WriteEndElement();
					}
					_Xml.WriteEndElement();
					Indent( 1 );
					continue;
				}

				// We need to create a new context and evaluate labels correctly
				var parameters = new ReportContext( new GroupDetailParameters( group.Detail.Columns, context.Parameters ), context );
				for ( var i = 0; i < group.Detail.Columns.Count; i++ )
				{
					var column = group.Detail.Columns[i];
					_Xml.WriteStartElement( "Column" );
					if ( column.Width.HasValue )
						_Xml.WriteAttributeString( "Width", column.Width.ToString() );
					if ( column.Alignment != null )
						_Xml.WriteAttributeString( "Alignment", column.Alignment.ToString() );
					if ( column.Style != null )
						_Xml.WriteAttributeString( "Style", column.Style.Execute<String>( parameters.Parameters ) );
					if ( column.Visible == null || column.Visible.Execute<Boolean>( parameters.Parameters ) )
					{
						if ( column.Report != null ) // Report
							WriteReportElement( column.Report, parameters, reportClassName + "-gd" + i );
						else if ( column.Url != null )
							WriteSubReport( column.Url.Execute<string>( parameters.Parameters ), parameters );
						else if ( parameters[column.Name] != null )
						{
							_Xml.WriteStartElement( "Label" );
							var value = parameters[column.Name];
							var dtc = DataTypeCode.Type;
							if ( value.GetType() == typeof( decimal ) )
								dtc = DataTypeCode.Float64;
							else if ( value.GetType() == typeof( DateTime ) )
								dtc = DataTypeCode.DateTime;

							if ( dtc == DataTypeCode.DateTime ) // Special case for DateTime, since they will be computed all the time
								_Xml.WriteAttributeString( "Value", ( ( DateTime ) value ).ToString( "yyyy-MM-ddTHH:mm:ss.fff" ) );
							else
								_Xml.WriteAttributeString( "Value", value.ToString() );
							_Xml.WriteAttributeString( "Type", dtc.ToString() );
							if ( column.Format != null ) // If Format, add to Text
							{
								var format = column.Format.Execute<string>( context.Parameters );
								_Xml.WriteAttributeString( "Format", format );
								_Xml.WriteAttributeString( "Text", String.Format( "{0:" + format + "}", value ) );
							}
							else
								_Xml.WriteAttributeString( "Text", value.ToString() );
							if ( column.Link != null )
								_Xml.WriteAttributeString( "Link", column.Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
					}
					_Xml.WriteEndElement();
					Indent( 1 );
				}
			}

			foreach ( var columnName in columnNames )
			{
				if ( columns.ContainsKey( columnName ) )
				{
					_Xml.WriteStartElement( "Column" );
					if ( columns[columnName].Width.HasValue )
						_Xml.WriteAttributeString( "Width", columns[columnName].Width.ToString() );
					// A hidden column keeps its Width but gets no Alignment, Style or content.
					if ( columns[columnName].Visible == null || columns[columnName].Visible.Execute<Boolean>( context.Parameters ) )
					{
						if ( columns[columnName].Alignment != null )
							_Xml.WriteAttributeString( "Alignment", columns[columnName].Alignment.ToString() );
						if ( columns[columnName].Style != null )
							_Xml.WriteAttributeString( "Style", columns[columnName].Style.Execute<String>( context.Parameters ) );
						if ( columns[columnName].Report != null ) // Report or Url
							WriteReportElement( columns[columnName].Report, context, reportClassName + "-d" + columnNames.IndexOf( columnName ) + "-" + currentDataSet );
						else if ( columns[columnName].Url != null )
							WriteSubReport( columns[columnName].Url.Execute<string>( context.Parameters ), context );
						else if ( context[columnName] != null )
						{
							_Xml.WriteStartElement( "Label" );
							var value = context[columnName];
							var dtc = DataTypeCode.Type;
							if ( value.GetType() == typeof( decimal ) )
								dtc = DataTypeCode.Float64;
							else if ( value.GetType() == typeof( DateTime ) )
								dtc = DataTypeCode.DateTime;

							if ( dtc == DataTypeCode.DateTime ) // Special case for DateTime, since they will be computed all the time
								_Xml.WriteAttributeString( "Value", ( ( DateTime ) value ).ToString( "yyyy-MM-ddTHH:mm:ss.fff" ) );
							else
								_Xml.WriteAttributeString( "Value", value.ToString() );
							_Xml.WriteAttributeString( "Type", dtc.ToString() );
							if ( columns[columnName].Format != null ) // If Format, add to Text
							{
								var format = columns[columnName].Format.Execute<string>( context.Parameters );
								_Xml.WriteAttributeString( "Format", format );
								_Xml.WriteAttributeString( "Text", String.Format( "{0:" + format + "}", value ) );
							}
							else
								_Xml.WriteAttributeString( "Text", value.ToString() );
							if ( columns[columnName].Link != null )
								_Xml.WriteAttributeString( "Link", columns[columnName].Link.Execute<String>( context.Parameters ) );
							_Xml.WriteEndElement();
						}
					}
					_Xml.WriteEndElement();
				}
				else
					_Xml.WriteElementString( "Column", null );
				Indent( 1 );
			}
			_Xml.WriteEndElement();
		}

		public void ComposeEnd()
		{
			// WriteEndElement closes the innermost open element, so every other start must already
			// be ended for this to close Compose. The flush makes the MemoryStream hold the full
			// document.
			_Xml.WriteEndElement();
			_Xml.Flush();
		}

		public void ComposeBegin()
		{
			// Root element for everything written afterwards; ComposeEnd must close it.
			_Xml.WriteStartElement( "Compose" );
		}

		/// <summary>
		/// Writes a single cell spanning colSpan, with the message as its label text.
		/// </summary>
		protected override void NoDataMessage( String noDataMessage, Int32 colSpan )
		{
			_Xml.WriteStartElement( "Row" );
			_Xml.WriteStartElement( "Column" );
			_Xml.WriteAttributeString( "ColumnSpan", colSpan.ToString() );
			_Xml.WriteStartElement( "Label" );
			_Xml.WriteAttributeString( "Text", noDataMessage );
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
			_Xml.WriteEndElement();
		}
	}
}
