/*
 * Exposes static functions to a script engine that read single values from configured data
 * sources, test for tables, views and columns, filter script lists, and read schema XML produced
 * by executing URL templates. The query functions resolve a named data source from the
 * configuration, build a NativeSqlStatement with delimited identifiers and parameterised filter
 * values, and run it inside a connection and transaction that are always closed. The schema
 * functions go through __GetSchema, which keeps one parsed Schema per configuration and URL in a
 * locked static dictionary. Each Schema is registered with LongLivedObjectManager, whose purge
 * callback removes it again, and __Initialize must create that dictionary before any schema
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Xml;

using Dralenex.Select.Util;
using Dralenex.System;

namespace Dralenex.Select
{
    [ScriptFunctions(@"Select")]
    public static class SelectFunctions
    {
        /// <summary>
        /// Returns the result of an aggregate function over one column, for example SUM or COUNT of
        /// a column in an optionally schema-qualified table, restricted by equality filters that
        /// are joined with AND; it yields Null when the query returns no row.
        /// </summary>
        [NonpublicAttribute]
        public static ScriptValue AggregateValue
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaName,
            ScriptValue tableName,
            ScriptValue aggregateFunction,
            ScriptValue columnName,
            ScriptValue filterNames,
            ScriptValue filterValues
        )
        {
            DataSource dataSource;
            DataContext context;
            NativeSqlStatement statement;
            string function;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            context = dataSource.CreateContext();

            // The function name is placed into the SQL text as is, unlike the column, schema and
            // table names, which go through DelimitIdentifier, so only letters, digits and
            // underscores are accepted: "MAX" passes, while "COUNT(*)" fails at the opening
            // parenthesis; a null name skips the check.
            function = aggregateFunction.AsString();
            if
            (
                function != null
            )
            {
                foreach
                (
                    char f in function
                )
                {
                    if
                    (
                        !char.IsLetterOrDigit(f) && f != '_'
                    )
                    {
                        throw new ArgumentException("Invalid aggregate function.", "aggregateFunction");
                    }
                }
            }

            statement = new NativeSqlStatement();
            // With function "SUM" and column Price this produces SELECT SUM( followed by Price as
            // delimited by the data source and a closing parenthesis.
            statement.Sql("SELECT ", function, "(", dataSource.DelimitIdentifier(columnName.AsString()), ")");
            // When schemaName is Null the schema prefix and its dot are left out, so the table
            // name stands alone.
            statement.Sql(" FROM ", schemaName != ScriptValue.Null ? context.DataSource.DelimitIdentifier(schemaName.AsString()) + "." : "", context.DataSource.DelimitIdentifier(tableName.AsString()));
            if
            (
                !filterNames.IsNull
            )
            {
                StringBuilder buffer;
                List <string> _filterNames;
                List <ScriptValue> _filterValues;

                buffer = new StringBuilder();

                _filterNames = filterNames.AsList().ConvertAll
                (
                    delegate(ScriptValue v)
                    {
                        return v.AsString();
                    }
                );
                // A missing values list is treated as empty, and shorter value lists are padded
                // with Null so that every filter name has a value: names [A, B] with values [1]
                // give A = 1 and B = Null; values beyond the number of names are ignored.
                _filterValues = filterValues.AsList() ?? new List <ScriptValue>();
                while
                (
                    _filterValues.Count < _filterNames.Count
                )
                {
                    _filterValues.Add(ScriptValue.Null);
                }
                for
                (
                    int i = 0; i < _filterNames.Count; i++
                )
                {
                    if
                    (
                        buffer.Length != 0
                    )
                    {
                        buffer.Append(" AND ");
                    }
                    // Each filter adds the delimited column name, then " = ", then the reference
                    // returned by SetParameter wrapped in colons, so the value itself travels as a
                    // parameter and never as SQL text; " AND " goes between filters but not before
                    // the first.
                    buffer.Append(dataSource.DelimitIdentifier(_filterNames[i]) + " = :" + statement.ParameterManager.SetParameter(_filterValues[i].AsObject()) + ":");
                }
                // An empty filter names list leaves the buffer empty, and then no WHERE clause is
                // added at all.
                if
                (
                    buffer.Length != 0
                )
                {
                    statement.Sql(@"WHERE " + buffer.ToString());
                }
            }
            // Disconnect sits in the outer finally, so the connection is released whether
            // execution, commit or rollback throws.
            context.Connect();
            try
            {
                ScriptValue result;
                DbDataReader dataReader;

                result = ScriptValue.Null;
                // Any exception thrown while executing or reading rolls the transaction back and
                // is rethrown unchanged; the commit runs only after the reader has been closed.
                context.BeginTransaction();
                try
                {
                    context.Execute(statement, out dataReader);
                    try
                    {
                        // Only the first column of the first row is read; any further rows are
                        // ignored, and if there is no row the result stays Null.
                        if
                        (
                            dataReader.Read()
                        )
                        {
                            result = new ScriptValue(dataReader.GetValue(0));
                        }
                    }
                    finally
                    {
                        dataReader.Close();
                    }
                    context.CommitTransaction();
                }
                catch
                {
                    context.RollbackTransaction();
                    throw;
                }
                return result;
            }
            finally
            {
                context.Disconnect();
            }
        }

        /// <summary>
        /// Reports whether the configuration's data source lookup by this name produced a non-null
        /// DataSource.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue DataSourceExists
        (
            Configuration configuration,
            ScriptValue dataSourceName
        )
        {
            DataSource dataSource;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            return dataSource != null;
        }
        
        /// <summary>
        /// Returns the elements of a script list for which a set of filter strings holds. A null
        /// list gives Null and a null filter list returns the input list itself. Otherwise a new
        /// list is returned that keeps the original values in their original order.
        /// </summary>
        public static ScriptValue Filter
        (
            ScriptValue list,
            ScriptValue filters
        )
        {
            if
            (
                list.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else if
            (
                filters.IsNull
            )
            {
                return list;
            }
            else
            {
                ScriptType listElementScriptType;
                Filters _filters;
                List <ScriptValue> filteredList;

                // The script type of the first element decides the type used for the data map and
                // the conversion of every element.
                listElementScriptType = list.AsList()[0].ScriptType;
                {
                    // The filter strings are read against a DataMap built from that element type;
                    // the third argument is passed as null.
                    _filters = new Filters
                    (
                        new DataMap(listElementScriptType),
                        filters.AsList().ConvertAll
                        (
                            delegate(ScriptValue v)
                            {
                                return v.AsString();
                            }
                        ),
                        null
                    );
                }
                filteredList = new List <ScriptValue>();
                foreach
                (
                    ScriptValue value in list.AsList()
                )
                {
                    // Each element is converted to the element type before it is tested, but the
                    // unconverted value is the one added to the result.
                    if
                    (
                        _filters.Includes(value.ToType(listElementScriptType).AsObject())
                    )
                    {
                        filteredList.Add(value);
                    }
                }
                return filteredList;
            }
        }
        
        /// <summary>
        /// Returns the string with a backtick placed before each of the characters ! % * . and ?,
        /// while all other characters pass through unchanged; a null input returns null.
        /// </summary>
        [ReturnTypeAttribute(@"String")]
        public static ScriptValue FilterEncode 
        (
            ScriptValue value
        )
        {
            if
            (
                value.IsNull
            )
            {
                return null;
            }
            else
            {
                StringBuilder buffer;
                char c;
                string s;

                buffer = new StringBuilder();
                s = value.AsString();
                for
                (
                    int i = 0; i < s.Length; i++
                )
                {
                    c = s[i];
                    switch
                    (
                        c
                    )
                    {
                        // For example "a.b*" becomes "a`.b`*"; the backtick is appended first and
                        // the character itself after it, by the Append that follows the switch.
                        case '!':
                        case '%':
                        case '*':
                        case '.':
                        case '?':
                        {
                            buffer.Append('`');
                            break;
                        }
                    }
                    buffer.Append(c);
                }
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Executes the template at the URL with the caller's configuration and user, then lists
        /// the names of the result columns in column order.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"List")]
        public static ScriptValue GetColumnNames
        (
            ScriptFunctionContext context,
            ScriptValue url
        )
        {
            SelectProperties properties;
            List <ScriptValue> list;
            int i;

            properties = TemplateInterpreter.ExecuteUrl <SelectProperties>
            (
                url.AsString(),
                new TemplateContext() {Configuration = context.Configuration, User = context.User}
            );
            list = new List <ScriptValue>();
            for
            (
                i = 0; i < properties.Results.ColumnCount; i++
            )
            {
                list.Add(properties.Results.GetColumn(i).Name);
            }
            return list;
        }

        /// <summary>
        /// Same template execution as GetColumnNames, but returns each result column's Type as a
        /// string, in the same order, so that index i in both lists describes the same column.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"List")]
        public static ScriptValue GetColumnTypes
        (
            ScriptFunctionContext context,
            ScriptValue url
        )
        {
            SelectProperties properties;
            List<ScriptValue> list;
            int i;

            properties = TemplateInterpreter.ExecuteUrl <SelectProperties>
            (
                url.AsString(),
                new TemplateContext() {Configuration = context.Configuration, User = context.User}
            );
            list = new List <ScriptValue>();
            for
            (
                i = 0; i < properties.Results.ColumnCount; i++
            )
            {
                list.Add(properties.Results.GetColumn(i).Type.ToString());
            }
            return list;
        }

        /// <summary>
        /// Cache key that pairs a configuration instance with a schema URL. The hash is computed
        /// once in the constructor, so both fields are expected to stay unchanged after
        /// construction.
        /// </summary>
        private sealed class ConfigurationUrl
        {
            private Configuration _Configuration;
            private Url _Url;
            private int _HashCode;

            public ConfigurationUrl(Configuration configuration, Url url)
            {
                _Configuration = configuration;
                _Url = url;
                // The usual 17/37 combination: the hash is 37 * (37 * 17 + configuration hash) +
                // URL hash, which is 23273 + 37 * configuration hash + URL hash, and it wraps
                // silently on overflow in an unchecked context.
                _HashCode = 17;
                _HashCode = 37 * _HashCode + _Configuration.GetHashCode();
                _HashCode = 37 * _HashCode + _Url.GetHashCode();
            }

            /// <summary>
            /// Only objects whose exact runtime type is ConfigurationUrl are compared by field;
            /// anything else falls back to reference equality, which is false for an object of
            /// another type.
            /// </summary>
            public override bool Equals(object o)
            {
                if
                (
                    o != null && o.GetType() == typeof(ConfigurationUrl)
                )
                {
                    return Equals((ConfigurationUrl)o);
                }
                else
                {
                    return base.Equals(o);
                }
            }
            
            /// <summary>
            /// Configurations match only if they are the same instance, while URLs are compared
            /// with Url.Equals, so two equal URLs under different configuration objects give
            /// separate cache entries.
            /// </summary>
            public bool Equals(ConfigurationUrl configurationUrl)
            {
                if
                (
                    (object)_Configuration != (object)configurationUrl._Configuration
                )
                {
                    return false;
                }
                if
                (
                    !_Url.Equals(configurationUrl._Url)
                )
                {
                    return false;
                }
                return true;
            }

            public override int GetHashCode()
            {
                return _HashCode;
            }
        }
        
        /// <summary>
        /// Parsed schema XML whose root is Schema, with Column and Link child elements indexed by
        /// their Name attribute. The object is registered as a long-lived object so that the
        /// manager can ask it to purge itself from the cache.
        /// </summary>
        private sealed class Schema :
            ILongLivedObject
        {
            private ConfigurationUrl _ConfigurationUrl;
            private Url _Url;
            private XmlDocument _Xml;
            private PurgeLongLivedObject _Purge;
            private Dictionary <string, XmlElement> _ColumnIndex;
            private Dictionary <string, XmlElement> _LinkIndex;
            
            public Schema
            (
                ConfigurationUrl configurationUrl,
                Url url,
                string xml,
                PurgeLongLivedObject purge
            )
            {
                _ConfigurationUrl = configurationUrl;
                _Url = url;
                _Xml = new XmlDocument();
                _Xml.LoadXml(xml);
                _Purge = purge;
                // Both indexes ignore case, and Dictionary.Add throws on a repeated key, so two
                // columns or two links whose names differ only in case make construction fail.
                _ColumnIndex = new Dictionary <string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                foreach
                (
                    XmlElement element in _Xml.DocumentElement.SelectNodes(@"/Schema/Column")
                )
                {
                    _ColumnIndex.Add(element.GetAttribute(@"Name"), element);
                }
                _LinkIndex = new Dictionary <string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                foreach
                (
                    XmlElement element in _Xml.DocumentElement.SelectNodes(@"/Schema/Link")
                )
                {
                    _LinkIndex.Add(element.GetAttribute(@"Name"), element);
                }
            }
            
            public ConfigurationUrl ConfigurationUrl
            {
                get
                {
                    return _ConfigurationUrl;
                }
            }
            
            /// <summary>
            /// Reads an attribute of the root element, returning defaultValue only when the
            /// attribute is absent and not when it is present but empty.
            /// </summary>
            public string GetAttribute(string name, string defaultValue)
            {
                if
                (
                    _Xml.DocumentElement.HasAttribute(name)
                )
                {
                    return _Xml.DocumentElement.GetAttribute(name);
                }
                else
                {
                    return defaultValue;
                }
            }
            
            /// <summary>
            /// Returns null for an unknown column, defaultValue when the column lacks the
            /// attribute, and the attribute text otherwise. The return type is object because a
            /// Tags attribute is split on commas into a string array: "a,b" gives ["a", "b"], and
            /// "a, b" keeps the space before "b".
            /// </summary>
            public object GetColumnAttribute(string columnName, string name, string defaultValue)
            {
                XmlElement column;

                if
                (
                    _ColumnIndex.TryGetValue(columnName, out column)
                )
                {
                    if
                    (
                        column.HasAttribute(name)
                    )
                    {
                        string value;
                        
                        value = column.GetAttribute(name);
                        if
                        (
                            name.Equals(@"Tags", StringComparison.OrdinalIgnoreCase)
                        )
                        {
                            return value.Split(@",".ToCharArray());
                        }
                        else
                        {
                            return value;
                        }
                    }
                    else
                    {
                        return defaultValue;
                    }
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Walks the XML again instead of the index so that names come back in document order;
            /// the constructor has already rejected names that repeat regardless of case.
            /// </summary>
            public List <string> GetColumnNames()
            {
                List <string> columnNames;
                
                columnNames = new List<string>();
                foreach
                (
                    XmlElement element in _Xml.DocumentElement.SelectNodes(@"/Schema/Column")
                )
                {
                    columnNames.Add(element.GetAttribute(@"Name"));
                }
                return columnNames;
            }
            
            /// <summary>
            /// Uses the same XPath and order as GetColumnNames, so the two lists line up by index.
            /// </summary>
            public List <string> GetColumnTypes()
            {
                List<string> columnTypes;
                
                columnTypes = new List<string>();
                foreach
                (
                    XmlElement element in _Xml.DocumentElement.SelectNodes(@"/Schema/Column")
                )
                {
                    columnTypes.Add(element.GetAttribute(@"Type"));
                }
                return columnTypes;
            }
            
            /// <summary>
            /// Follows the same three-way result as GetColumnAttribute, null for an unknown link
            /// and the default for a missing attribute, but never splits the value.
            /// </summary>
            public string GetLinkAttribute(string linkName, string name, string defaultValue)
            {
                XmlElement link;

                if
                (
                    _LinkIndex.TryGetValue(linkName, out link)
                )
                {
                    if
                    (
                        link.HasAttribute(name)
                    )
                    {
                        return link.GetAttribute(name);
                    }
                    else
                    {
                        return defaultValue;
                    }
                }
                else
                {
                    return null;
                }
            }
            
            public List <string> GetLinkNames()
            {
                List<string> linkNames;
                
                linkNames = new List<string>();
                foreach
                (
                    XmlElement element in _Xml.DocumentElement.SelectNodes(@"/Schema/Link")
                )
                {
                    linkNames.Add(element.GetAttribute(@"Name"));
                }
                return linkNames;
            }

            /// <summary>
            /// Label used for this object when it is registered with the long-lived object manager.
            /// </summary>
            public string GetName()
            {
                return "Select Schema for " + _Url.ToString();
            }

            /// <summary>
            /// Invokes the delegate supplied at construction; __GetSchema passes PurgeSchema, which
            /// removes this schema from the manager and from the cache.
            /// </summary>
            public void Purge()
            {
                _Purge(this);
            }
        }

        /// <summary>
        /// Every read and write of the cache dictionary happens under this lock, since Dictionary
        /// is not safe for concurrent use.
        /// </summary>
        private static object __CachedSchemasLock = new object();
        private static Dictionary <ConfigurationUrl, Schema> __CachedSchemas;

        /// <summary>
        /// Creates the empty cache; schema lookups and purges fail until this has run, and running
        /// it again replaces the dictionary and so drops every cached entry from it.
        /// </summary>
        [InvokeDuringInitializationAttribute()]
        public static void __Initialize()
        {
            lock
            (
                __CachedSchemasLock
            )
            {
                __CachedSchemas = new Dictionary<ConfigurationUrl, Schema>();
            }
        }
        
        /// <summary>
        /// Removes the object from LongLivedObjectManager, casts the returned object to Schema and
        /// uses its key to delete the cache entry; the cast throws for anything that is not a
        /// Schema.
        /// </summary>
        public static void PurgeSchema(ILongLivedObject @object)
        {
            lock
            (
                __CachedSchemasLock
            )
            {
                __CachedSchemas.Remove(((Schema)LongLivedObjectManager.Remove(@object, new ObjectSize[1])).ConfigurationUrl);
            }
        }

        /// <summary>
        /// Returns the cached schema for the caller's configuration and URL, loading it on a miss.
        /// A load executes the template, parses its result as XML and registers the new Schema with
        /// the long-lived object manager.
        /// </summary>
        private static Schema __GetSchema(ScriptFunctionContext context, Url url)
        {
            // The extension is set on a new Url instance, so the caller's URL is left untouched; a
            // page URL and its schema therefore map to the same key, the URL with the .schema
            // extension.
            url = new Url(url);
            url.ResourceExtension = @".schema";
            lock
            (
                __CachedSchemasLock
            )
            {
                ConfigurationUrl configurationUrl;
                
                configurationUrl = new ConfigurationUrl(context.Configuration, url);
                // The lock stays held while the template runs, so two callers that miss on the
                // same key cannot both load it, although every other schema lookup waits in the
                // meantime.
                if
                (
                    !__CachedSchemas.ContainsKey(configurationUrl)
                )
                {
                    SelectProperties properties;

                    // The template's function result is taken as XML text. If it fails to parse,
                    // the Schema constructor throws before Add, and nothing is cached for that
                    // key.
                    properties = TemplateInterpreter.ExecuteUrl <SelectProperties>
                    (
                        url,
                        new TemplateContext() {Configuration = context.Configuration, User = context.User}
                    );
                    __CachedSchemas.Add
                    (
                        configurationUrl,
                        (Schema)LongLivedObjectManager.Add
                        (
                            new Schema
                            (
                                configurationUrl,
                                url,
                                properties.ScriptFunctionResult.AsString(),
                                new PurgeLongLivedObject(PurgeSchema)
                            ),
                            default(ObjectSize)
                        )
                    );
                }
                return __CachedSchemas[configurationUrl];
            }
        }

        /// <summary>
        /// Returns a root attribute of the schema at the URL, or Null when the URL or attribute
        /// name is null; the default value applies only when the attribute is missing.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"String")]
        public static ScriptValue GetSchemaAttribute
        (
            ScriptFunctionContext context,
            ScriptValue url,
            ScriptValue attributeName,
            ScriptValue defaultValue
        )
        {
            if
            (
                url.IsNull || attributeName.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;

                schema = __GetSchema(context, url.AsUrl());
                return schema.GetAttribute(attributeName.AsString(), defaultValue.AsString());
            }
        }

        /// <summary>
        /// Wraps whatever GetColumnAttribute returns: a string, a string array for Tags, the
        /// default, or null for an unknown column. A null URL, column name or attribute name gives
        /// Null without loading the schema.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"String")]
        public static ScriptValue GetSchemaColumnAttribute
        (
            ScriptFunctionContext context,
            ScriptValue url,
            ScriptValue columnName,
            ScriptValue attributeName,
            ScriptValue defaultValue
        )
        {
            if
            (
                url.IsNull || columnName.IsNull || attributeName.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;

                schema = __GetSchema(context, url.AsUrl());
                return new ScriptValue(schema.GetColumnAttribute(columnName.AsString(), attributeName.AsString(), defaultValue.AsString()));
            }
        }

        /// <summary>
        /// Returns the schema's column names in document order, or Null for a null URL.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"List")]
        public static ScriptValue GetSchemaColumnNames
        (
            ScriptFunctionContext context,
            ScriptValue url
        )
        {
            if
            (
                url.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;
                
                schema = __GetSchema(context, url.AsUrl());
                return schema.GetColumnNames();
            }
        }

        /// <summary>
        /// Returns the schema's column types, index-aligned with GetSchemaColumnNames, or Null for
        /// a null URL.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"List")]
        public static ScriptValue GetSchemaColumnTypes
        (
            ScriptFunctionContext context,
            ScriptValue url
        )
        {
            if
            (
                url.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;

                schema = __GetSchema(context, url.AsUrl());
                return schema.GetColumnTypes();
            }
        }

        /// <summary>
        /// Same guards and lookup as GetSchemaColumnAttribute, applied to a named Link element; the
        /// value is never split.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"String")]
        public static ScriptValue GetSchemaLinkAttribute
        (
            ScriptFunctionContext context,
            ScriptValue url,
            ScriptValue linkName,
            ScriptValue attributeName,
            ScriptValue defaultValue
        )
        {
            if
            (
                url.IsNull || linkName.IsNull || attributeName.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;

                schema = __GetSchema(context, url.AsUrl());
                return schema.GetLinkAttribute(linkName.AsString(), attributeName.AsString(), defaultValue.AsString());
            }
        }
        
        /// <summary>
        /// Returns the Name attribute of each Link element in document order, or Null for a null
        /// URL.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"List")]
        public static ScriptValue GetSchemaLinkNames
        (
            ScriptFunctionContext context,
            ScriptValue url
        )
        {
            if
            (
                url.IsNull
            )
            {
                return ScriptValue.Null;
            }
            else
            {
                Schema schema;

                schema = __GetSchema(context, url.AsUrl());
                return schema.GetLinkNames();
            }
        }
        
        /// <summary>
        /// Passes both arguments to the data source as name patterns and returns the matching table
        /// names gathered into a list.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue GetTableNames
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaNamePattern,
            ScriptValue tableNamePattern
        )
        {
            DataSource dataSource;

            dataSource = configuration.DataSources[dataSourceName.AsString()];
            return new List<string>(dataSource.GetTableNames(schemaNamePattern.AsString(), tableNamePattern.AsString()));
        }
        
        /// <summary>
        /// Same as GetTableNames, but asks the data source for view names.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue GetViewNames
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaNamePattern,
            ScriptValue viewNamePattern
        )
        {
            DataSource dataSource;

            dataSource = configuration.DataSources[dataSourceName.AsString()];
            return new List<string>(dataSource.GetViewNames(schemaNamePattern.AsString(), viewNamePattern.AsString()));
        }

        /// <summary>
        /// True when the data source returns at least one table name for the given schema and table
        /// values, which are passed in the pattern positions of GetTableNames.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue TableExists
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaName,
            ScriptValue tableName
        )
        {
            DataSource dataSource;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            {
                List<string> names;

                names = new List<string>(dataSource.GetTableNames(schemaName.AsString(), tableName.AsString()));
                return names.Count > 0;
            }
        }

        /// <summary>
        /// Loads the table's schema as a DataTable and scans its rows for a ColumnName value equal
        /// to the requested name ignoring case, stopping at the first match; with no match, or no
        /// rows, the result is false.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue TableColumnExists
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaName,
            ScriptValue tableName,
            ScriptValue columnName
        )
        {
            DataSource dataSource;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            {
                DataTable table;

                table = dataSource.GetTableSchema(schemaName.AsString(), tableName.AsString());
                foreach
                (
                    DataRow row in table.Rows
                )
                {
                    if
                    (
                        columnName.AsString().Equals((string)row["ColumnName"], StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reads one column from the first row whose key columns equal the given values. It follows
        /// the same statement building, parameter padding, transaction and disconnect steps as
        /// AggregateValue, but selects the column directly, and it yields Null when no row matches.
        /// </summary>
        [NonpublicAttribute]
        public static ScriptValue Value
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaName,
            ScriptValue tableName,
            ScriptValue columnName,
            ScriptValue keyNames,
            ScriptValue keyValues
        )
        {
            DataSource dataSource;
            DataContext context;
            NativeSqlStatement statement;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            context = dataSource.CreateContext();

            statement = new NativeSqlStatement();
            // The column name is delimited and no function is applied, so no character check is
            // needed here.
            statement.Sql("SELECT ", dataSource.DelimitIdentifier(columnName.AsString()));
            statement.Sql(" FROM ", schemaName != ScriptValue.Null ? context.DataSource.DelimitIdentifier(schemaName.AsString()) + "." : "", context.DataSource.DelimitIdentifier(tableName.AsString()));
            if
            (
                !keyNames.IsNull
            )
            {
                StringBuilder buffer;
                List <string> _keyNames;
                List <ScriptValue> _keyValues;

                buffer = new StringBuilder();

                _keyNames = keyNames.AsList().ConvertAll
                (
                    delegate(ScriptValue v)
                    {
                        return v.AsString();
                    }
                );
                // Missing key values are padded with Null as in AggregateValue: keys [Id, Region]
                // with values [7] compare Region against a Null parameter.
                _keyValues = keyValues.AsList() ?? new List <ScriptValue>();
                while
                (
                    _keyValues.Count < _keyNames.Count
                )
                {
                    _keyValues.Add(ScriptValue.Null);
                }
                for
                (
                    int i = 0; i < _keyNames.Count; i++
                )
                {
                    if
                    (
                        buffer.Length != 0
                    )
                    {
                        buffer.Append(" AND ");
                    }
                    // Keys become equality tests joined with AND, with each value bound through
                    // the parameter manager rather than written into the SQL text.
                    buffer.Append(dataSource.DelimitIdentifier(_keyNames[i]) + " = :" + statement.ParameterManager.SetParameter(_keyValues[i].AsObject()) + ":");
                }
                if
                (
                    buffer.Length != 0
                )
                {
                    // The clause is added only when at least one key name was given; an empty key
                    // list selects from the whole table and the first row returned is used.
                    statement.Sql(@"WHERE " + buffer.ToString());
                }
            }
            // The connection and transaction handling matches AggregateValue: the transaction is
            // rolled back and the exception rethrown on failure, and the connection is always
            // released.
            context.Connect();
            try
            {
                ScriptValue result;
                DbDataReader dataReader;

                result = ScriptValue.Null;
                context.BeginTransaction();
                try
                {
                    context.Execute(statement, out dataReader);
                    try
                    {
                        // A missing row leaves the result as Null, and any rows after the first
                        // are ignored.
                        if
                        (
                            dataReader.Read()
                        )
                        {
                            result = new ScriptValue(dataReader.GetValue(0));
                        }
                    }
                    finally
                    {
                        dataReader.Close();
                    }
                    context.CommitTransaction();
                }
                catch
                {
                    context.RollbackTransaction();
                    throw;
                }
                return result;
            }
            finally
            {
                context.Disconnect();
            }
        }

        /// <summary>
        /// True when the data source returns at least one view name for the given schema and view
        /// values, which are passed in the pattern positions of GetViewNames.
        /// </summary>
        [NonpublicAttribute]
        [ReturnTypeAttribute(@"Boolean")]
        public static ScriptValue ViewExists
        (
            Configuration configuration,
            ScriptValue dataSourceName,
            ScriptValue schemaName,
            ScriptValue viewName
        )
        {
            DataSource dataSource;
            
            dataSource = configuration.DataSources[dataSourceName.AsString()];
            {
                List<string> names;

                names = new List<string>(dataSource.GetViewNames(schemaName.AsString(), viewName.AsString()));
                return names.Count > 0;
            }
        }
    }
}
