/*
 * Describes one column of a query result as template settings: its output name and type, where its
 * value comes from (a source column, a script or an XPath over xml), whether it is selected,
 * summed or sorted, and which filters, seek key and tags apply. The query interpreters collect
 * these objects from a template's Column children and pass them as a list to DataBufferBuilder,
 * which applies them while rows are loaded.
 */
using Dralenex.System;
using System;
using System.Collections.Generic;

namespace Dralenex.Select.Query
{
	public class ColumnProperties : TemplateProperties
	{
		[TemplateDocumentation("A string that specifies the name of the column in the result set.")]
		[RequiredTemplateAttribute]
		public string Name;
		
		[TemplateDocumentation("A string that specifies the data type of the column in the result set (ex. Type=\"Number\"). If necessary, source data will be converted to the specified type.")]
		[OptionalTemplateAttribute]
		public string Type;
		
		[TemplateDocumentation("A string that specifies the name of the column in the source data set.")]
		[OptionalTemplateAttribute]
		public string SourceName;
		
		[TemplateDocumentation("A script that computes the value of the column.")]
		[OptionalTemplateAttribute]
		public ScriptClosure Value;
		
		[TemplateDocumentation("A true/false value that indicates whether the column appears in the result set.")]
		[OptionalTemplateAttribute]
		public bool? Select;
		
		[TemplateDocumentation("A true/false value that indicates whether the column is summed if grouping is specified.")]
		[OptionalTemplateAttribute]
		public bool Sum;
		
		[TemplateDocumentation("A true/false value that indicates whether the column is sorted.")]
		[OptionalTemplateAttribute]
		public bool? Sort;
		
		[TemplateDocumentation("A number that indicates the priority of the column when the result set is ordered.")]
		[OptionalTemplateAttribute]
		public int? SortOrder;

		[TemplateDocumentation("A true/false value that indicates whether the column is sorted in descending order.")]
		[OptionalTemplateAttribute]
		public bool? SortDescending;
		
		[TemplateDocumentation("A list of strings that specify the data filters for the column.")]
		[OptionalTemplateAttribute]
		public List<string> Filters;
		
		[TemplateDocumentation("A true/false value (default = true) that indicates whether the filters values should be parsed.")]
		[OptionalTemplateAttribute]
		public bool? ParseFilters;
		
		[TemplateDocumentation("A string that specifies the sql transformation to apply to the filter column and value (ex. SqlFilterTransformation=\"UPPER(?)\". Use a '?' to designate where to substitue the column name or value in the sql expression.")]
		[OptionalTemplateAttribute]
		public string SqlFilterTransformation;
		
		[TemplateDocumentation("A value that specifies the key of a specific row to return.")]
		[OptionalTemplateAttribute]
		public Object Seek;
		
		[TemplateDocumentation("A string that specifies an XPath query that is used to extract a value from an xml column.")]
		[OptionalTemplateAttribute]
		public string XPath;
		
		[TemplateDocumentation("A string that specifies the value to return from the XPath query.")]
		[OptionalTemplateAttribute]
		public string XPathValue;
		
		[TemplateDocumentation("A list of strings that specify arbitrary meta-data to associate with the column.")]
		[OptionalTemplateAttribute]
		public List<string> Tags;
		
		[OptionalTemplateAttribute]
		public bool TransposeName;
		
		[OptionalTemplateAttribute]
		public bool TransposeValue;
	}
}
