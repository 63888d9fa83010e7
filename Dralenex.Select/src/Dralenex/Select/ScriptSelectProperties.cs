/*
 * Executes a select url, then turns the first result row into script text that the base script
 * properties evaluate. Each column contributes its quoted name followed by its quoted value, and
 * the pairs are separated by single spaces. Value and Evaluate are prohibited as template
 * attributes because the interpreter assigns both.
 */
using System.Text;
using Dralenex.Select.Query;
using Dralenex.System;

namespace Dralenex.Select {

  [ProhibitedTemplateAttributesAttribute("Value", "Evaluate")]
  [TemplateDocumentationAttribute("Executes a select url and assigns the value of each column to an identifier with the same name.")]
  [TemplateAttribute("Select/Script.Select")]
  public class ScriptSelectProperties : ScriptProperties {
    [RequiredTemplateAttribute]
    public Url Url;

    public class Interpreter : TemplateInterpreter<ScriptSelectProperties> {
      public override ScriptSelectProperties Execute(Template template, ScriptSelectProperties select, ITemplateContext context) {

        StringBuilder str = new StringBuilder();

        // Only the Results buffer of the executed select is used.
        IDataBuffer result = ExecuteUrl<SelectProperties>(select.Url, context).Results;

        // With zero rows, Value becomes an empty string, but Evaluate is still set to true.
        if (result.RowCount > 0)
        {
          for(int columnOrdinal = 0; columnOrdinal < result.ColumnCount; columnOrdinal++)
          {
            IDataBufferColumn column = result.GetColumn(columnOrdinal);

            if (str.Length > 0)
              str.Append(" ");

            // Only row 0 is read. For example, columns A and B produce "A" followed by A's quoted
            // value, then a space, then "B" followed by B's quoted value.
            str.Append("\"" + column.Name + "\" " + new ScriptValue(column.GetValue(0)).Quote(true));
          }              
        }

        select.Value = str.ToString();
        select.Evaluate = true;

        return select;
      }
    }
  }
}
