/*
 * Runs the inner text of a NativeSql element as a SQL statement against the named data source and
 * stores the returned buffer as the result. Parameter values come from the template context by
 * name. A value that is a Script is evaluated first, so a parameter can be computed when it is
 * used. No DataBufferBuilder is involved here, so row filters, grouping, sampling and similar
 * options have no stage to act in, and these are the attributes the class prohibits.
 */
using System;
using Dralenex.System;
using static Dralenex.System.TemplateProperties.Checked;

namespace Dralenex.Select.Query
{
  [TemplateAttribute("Select.Query/NativeSql")]
  [ProhibitedTemplateAttributes("RowFilter", "Group", "DefaultSelect", "AutoSelect", "AutoFilter",
    "AutoSort", "UserAccessCriteriaType", "SchemaOnly", "SampleOnly", "IgnoreTypeConversionErrors", "TransposeColumns")]
  public class NativeSqlProperties : QueryElementProperties
  {
    [RequiredTemplateAttribute]
    [DataSourceExists(Scope = AttributeScopes.Instance)]
    [NotNull(Scope = AttributeScopes.Instance)]
    public string DataSource;

    [TemplateInnerTextAttribute]
    [NotNull(Scope = AttributeScopes.Instance)]
    public string Value;

    #region Class NativeSqlProperties.Interpreter

    public sealed class Interpreter : TemplateInterpreter<NativeSqlProperties>
    {
      public override NativeSqlProperties Execute(Template template, NativeSqlProperties nativeSql, ITemplateContext context)
      {
        // The data source name has already been checked by the DataSourceExists and NotNull
        // attributes, so a context can be created from it.
        DataContext dataContext = context.Configuration.DataSources[nativeSql.DataSource].CreateContext();
        NativeSqlStatement sqlStatement = new NativeSqlStatement(nativeSql.Value, new SqlParameterProvider(context));

        DataBuffer dataBuffer;
        dataContext.Execute(sqlStatement, out dataBuffer, nativeSql.Trim);

        // Only Results is set here; ResultsIndex is not assigned by this interpreter.
        nativeSql.Results = dataBuffer;

        return nativeSql;
      }

      #region Class NativeSqlProperties.Interpreter.SqlParameterProvider

      private class SqlParameterProvider : ISqlParameterProvider
      {
        #region Constructors

        public SqlParameterProvider(ITemplateContext context)
        {
          _Context = context;
        }

        #endregion
        #region Methods

        public Nullable<global::System.Data.DbType> GetParameterType(string name)
        {
          // The type is derived from the value itself, so finding a Script parameter's type
          // evaluates the script.
          return SqlStatement.ConvertTypeToDbType(GetParameterValue(name, 0));
        }

        public object GetParameterValue(string name, int parameterSetIndex)
        {
          // ParameterSetCount is 1, so index 0 is the only parameter set; any other index throws.
          if (parameterSetIndex != 0)
            throw new NotSupportedException();

          object value = _Context[name];
          if (value is Script)
            return ScriptInterpreter.Evaluate((Script) value, _Context).AsObject();

          return value;
        }

        #endregion
        #region Properties

        public int ParameterSetCount
        {
          get { return 1; }
        }

        #endregion
        #region Fields

        private ITemplateContext _Context;

        #endregion
      }

      #endregion
    }

    #endregion
  }
}
