/*
 * Lists every registered script function as one row of a fourteen-column result set. The
 * Interpreter reads optional Column child elements to pick and shape the output columns. Without
 * them it uses one column per source column, each with the same name. For each function it builds
 * a row from the function's metadata and from reflection over its method, then passes the row to a
 * DataBufferBuilder. The builder's results become Results and ResultsIndex.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Dralenex.Select.Query.ScriptFunctions;
using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select.Query
{
  [TemplateAttribute("Select.Query/ScriptFunctions")]
  [TemplateChildrenAttribute(typeof(ScriptFunctions.ColumnProperties))]
  public sealed class ScriptFunctionsProperties : QueryElementProperties
  {
    public List<ScriptFunctions.ColumnProperties> Columns;

    #region Class ScriptFunctionsProperties.Interpreter

    public sealed class Interpreter : TemplateInterpreter<ScriptFunctionsProperties>
    {
      public override ScriptFunctionsProperties Execute(Template template, ScriptFunctionsProperties scriptFunctions, ITemplateContext context)
      {
        #region Create a DataBufferBuilder instance

        // The order of these names must match columnTypes and the order of values in each row
        // passed to LoadData below.
        string[] columnNames = { "Namespace", "Name", "ParameterCount", "Parameters", "VariableParameterCount", "ReturnType", "Nonpublic", "Nondeterministic", "Memoized", "Documentation", "Example1", "Example2", "Example3", "Source" };
        DataType[] columnTypes = { DataType.String, DataType.String, DataType.Number, DataType.String, DataType.Boolean, DataType.String, DataType.Boolean, DataType.Boolean, DataType.Boolean, DataType.String, DataType.String, DataType.String, DataType.String, DataType.String };

        // Specify Columns if any child elements are present...
        scriptFunctions.Columns = new List<ScriptFunctions.ColumnProperties>(ExecuteChildren<ScriptFunctions.ColumnProperties>(template, context));
        // If there are no Column child elements, every source column is output under its own name;
        // for example, "Namespace" maps to a column named "Namespace".
        if (scriptFunctions.Columns.Count == 0)
        {
          foreach (string columnName in columnNames)
            scriptFunctions.Columns.Add(new ScriptFunctions.ColumnProperties() { Name = columnName });
        }

        DataBufferBuilder dataBufferBuilder = new DataBufferBuilder(
          new List<string>(columnNames), // Include a List for each column...
          new List<DataType>(columnTypes),
          scriptFunctions.Columns.ConvertAll(delegate (ScriptFunctions.ColumnProperties v) { return (Dralenex.Select.Query.ColumnProperties) v; }),
          scriptFunctions.DefaultSelect,
          scriptFunctions.AutoSelect,
          scriptFunctions.AutoFilter,
          scriptFunctions.AutoSort,
          scriptFunctions.RowFilter,
          scriptFunctions.Group,
          scriptFunctions.TransposeColumns,
          scriptFunctions.UserAccessCriteriaType,
          context);

        dataBufferBuilder.BeginLoadData(scriptFunctions.SampleOnly, scriptFunctions.SampleSize);

        #endregion
        #region Execute the query

        // With SchemaOnly, no rows are loaded, but EndLoadData still produces the column schema.
        if (!scriptFunctions.SchemaOnly)
        {
          // Rows are loaded in the order that GetFunctionNames returns the names.
          foreach (string name in ScriptFunction.GetFunctionNames())
          {
            ScriptFunction function = ScriptFunction.GetFunction(name);

            StringBuilder parameters = new StringBuilder();
            foreach (ParameterInfo p in function.Method.GetParameters())
            {
              // Only ScriptValue and ScriptValue[] parameters are listed, so a method (ScriptValue
              // a, ITemplateContext c, ScriptValue[] rest) yields "a, rest".
              if (p.ParameterType == typeof(ScriptValue) || p.ParameterType == typeof(ScriptValue[]))
              {
                if (parameters.Length > 0)
                  parameters.Append(", ");
                parameters.Append(p.Name);
              }
            }

            if (!dataBufferBuilder.LoadData(new object[] {
              function.Name.Split('.')[0], // Namespace
              function.Name, // Name
              function.ParameterCount, // ParameterCount
              parameters.ToString(), // Parameters
              function.VariableParameterCount, // VariableParameterCount
              function.ReturnType.ToString(),
              function.NonPublic, // Nonpublic
              function.Nondeterministic, // Nondeterministic
              function.Memoized, // Memoized
              function.Documentation, // Documentation
              function.Example1, // Example1
              function.Example2, // Example2
              function.Example3, // Example3
              function.Method.DeclaringType.Assembly.GetName().Name })) // Source
            {
              // LoadData returned false, so no more functions are loaded.
              break;
            }
          }
        }

        dataBufferBuilder.EndLoadData(out scriptFunctions.Results, out scriptFunctions.ResultsIndex);

        #endregion
        return scriptFunctions;
      }
    }

    #endregion
  }
}
