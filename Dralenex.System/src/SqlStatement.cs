using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Text;

namespace Dralenex.System
{
	/// <summary>
	/// Provides an implementation of a data statement capable of handling parameters.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	[Immutable]
	public class SqlStatement : IDralenexExceptionContext
	{
		#region Constructors

		/// <summary>
		/// Creates a new instance of the <see cref="SqlStatement"/> class.
		/// </summary>
		protected SqlStatement() :
			this(new SqlParameterManager())
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="SqlStatement"/> class.
		/// </summary>
		/// <param name="parameterProvider">Provides a parameter provider for this object.</param>
		protected SqlStatement(ISqlParameterProvider parameterProvider)
		{
			// The text buffer is created before the provider casts so that Sql and ToString always
			// have a builder to work on, whichever constructor runs.
			_Sql = new StringBuilder();

			_ParameterProvider = parameterProvider;

			// The provider may also act as a validator and as a manager; each role is kept only if
			// the object implements it, otherwise the field stays null.
			if (parameterProvider is ISqlParameterValidator)
				_ParameterValidator = parameterProvider as ISqlParameterValidator;

			if (parameterProvider is ISqlParameterManager)
				_ParameterManager = parameterProvider as ISqlParameterManager;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="SqlStatement"/> class.
		/// </summary>
		/// <param name="sqlText">Specifies the SQL statement.</param>
		protected SqlStatement(string sqlText) :
			this()
		{
			_Sql.Append(sqlText);
		}

		/// <summary>
		/// Creates a new instance of the <see cref="SqlStatement"/> class.
		/// </summary>
		/// <param name="sqlText">Specifies the SQL statement.</param>
		/// <param name="parameterProvider">Provides a parameter provider for this object.</param>
		protected SqlStatement(string sqlText, ISqlParameterProvider parameterProvider) :
			this(parameterProvider)
		{
			_Sql.Append(sqlText);
		}

		#endregion

		#region Public static members

		/// <summary>
		/// Passed as the first argument to Sql, this marker suppresses the newline so the fragment
		/// continues the previous line; anywhere else it is skipped.
		/// </summary>
		public static readonly object ContinueLine = new object();

		/// <summary>
		/// Converts a .NET data type to an ADO.NET data type.
		/// </summary>
		/// <param name="value">Specifies the .NET data type to convert to ADO.NET data type.</param>
		/// <returns>The equivalent ADO.NET data type.</returns>
		/// <threadsafety static="true"/>
		public static DbType? ConvertTypeToDbType(object value)
		{
			// Null and DBNull carry no type, so they are mapped to String rather than returning
			// null.
			if (value == null || value == DBNull.Value)
				return DbType.String;

			return ConvertTypeToDbType(value.GetType());
		}

		/// <summary>
		/// Converts a .NET data type to an ADO.NET data type.
		/// </summary>
		/// <param name="type">Specifies the .NET data type to convert to ADO.NET data type.</param>
		/// <returns>The equivalent ADO.NET data type.</returns>
		/// <threadsafety static="true"/>
		public static DbType? ConvertTypeToDbType(Type type)
		{
			if (type == typeof(string))
			{
				return DbType.String;
			}
			else if (type == typeof(int))
			{
				return DbType.Int32;
			}
			else if (type == typeof(decimal))
			{
				return DbType.Decimal;
			}
			else if (type == typeof(DateTime))
			{
				return DbType.DateTime;
			}
			else if (type == typeof(bool))
			{
				return DbType.Boolean;
			}
			else if (type == typeof(short) || type == typeof(ushort) || type == typeof(sbyte) || type == typeof(byte))
			{
				return DbType.Int32;
			}
			else if (type == typeof(long))
			{
				return DbType.Int64;
			}
			else if (type == typeof(float) || type == typeof(double))
			{
				return DbType.Double;
			}

			// Any type not listed, such as Guid or byte[], yields null, so callers must handle a
			// missing mapping.
			return null;
		}

		/// <summary>
		/// Converts a Dralenex data type to an ADO.NET data type.
		/// </summary>
		/// <param name="type">Specifies the Dralenex data type to convert to ADO.NET data type.</param>
		/// <returns>The equivalent ADO.NET data type.</returns>
		/// <threadsafety static="true"/>
		public static DbType? ConvertDataTypeToDbType(DataType type)
		{
			if (type == DataType.String)
			{
				return DbType.String;
			}
			else if (type == DataType.Number)
			{
				return DbType.Decimal;
			}
			else if (type == DataType.Date)
			{
				return DbType.DateTime;
			}

			// DataType values other than String, Number and Date have no mapping and yield null.
			return null;
		}

		#endregion

		#region Private instance members

		private StringBuilder _Sql;
		private ISqlParameterProvider _ParameterProvider;
		private ISqlParameterValidator _ParameterValidator;
		private ISqlParameterManager _ParameterManager;

		#endregion

		#region IDralenexExceptionContext Members

		/// <summary>
		/// Gets a string which provides additional information about an exception thrown during 
		/// the execution of a SQL statement.
		/// </summary>
		/// <returns>String which contains additional information about an error that occured during the
		/// execution of a SQL statement.</returns>
		[DebuggerStepThrough]
		public NameValueCollection GetExceptionContext()
		{
			return new NameValueCollection() { { "SQL Statement", _Sql.ToString() } };
		}
		#endregion
				
		#region Protected classes
		protected class SqlNode
		{
			#region Constructors
			public SqlNode(string type)
			{
				Type = type;
			}
			#endregion

			#region Public instance members
			public readonly string Type;
			#endregion
		}

		protected class SqlTerminal : SqlNode
		{
			#region Constructors
			public SqlTerminal(string type, string definition) : 
				base(type)
			{
				Definition = definition;
			}
			#endregion

			#region Public instance members
			public readonly string Definition;
			#endregion
		}

		protected class SqlRule : SqlNode
		{
			#region Constructors
			public SqlRule(string type, List<SqlNode> childNodes) :
				base(type)
			{
				ChildNodes = childNodes;
			}
			#endregion

			#region Public instance members
			public readonly List<SqlNode> ChildNodes;
			#endregion
		}
		#endregion

		/// <summary>
		/// Parses the accumulated text with the supplied grammar and stores the resulting tree in
		/// ParsedSql; any failure throws with a fragment of the text near the error.
		/// </summary>
		[MethodAspect(typeof(DralenexExceptionAttribute))]
		protected void Parse(GoldParser.Grammar grammar)
		{
			string sqlText = _Sql.ToString();

			StringReader reader = new StringReader(sqlText);

			GoldParser.Parser parser = new GoldParser.Parser(reader, grammar);
			// Reductions are kept untrimmed so every rule, even one with a single child, produces
			// its own SqlRule node in the tree.
			parser.TrimReductions = false;

			while (true)
			{
				// read the text.
				GoldParser.ParseMessage parseMessage = parser.Parse();

				if (
					parseMessage == GoldParser.ParseMessage.TokenRead
					)
				{
					// we have created a terminal.
					parser.TokenSyntaxNode = new SqlTerminal(
						parser.TokenSymbol.Name,
						parser.TokenText
						);
				}
				else if (
					parseMessage == GoldParser.ParseMessage.Reduction
					)
				{
					// we have completed a rule.
					List<SqlNode> childNodes = new List<SqlNode>();

					// Child nodes are collected in reduction order, which matches the order of
					// symbols in the grammar rule.
					for (int i = 0; i < parser.ReductionCount; i++)
					{
						childNodes.Add((SqlNode)parser.GetReductionSyntaxNode(i));
					}

					parser.TokenSyntaxNode = new SqlRule(
						parser.ReductionRule.Name,
						childNodes
						);
				}
				else if (
					parseMessage == GoldParser.ParseMessage.Accept
					)
				{
					// we're done reducing the tree.
					_ParsedSql = (SqlRule)parser.TokenSyntaxNode;
					break;
				}
				else if (
					parseMessage == GoldParser.ParseMessage.LexicalError
					)
				{
					// we couldn't read a character.
					throw new ApplicationException(String.Concat(
						"Lexical error near '",
						sqlText.Substring(Math.Max(parser.TokenCharPosition - 8, 0), Math.Min(parser.TokenCharPosition + 8, sqlText.Length - 1) - Math.Max(parser.TokenCharPosition - 8, 0)),
						"'"
						));
				}
				else if (
					parseMessage == GoldParser.ParseMessage.SyntaxError
					)
				{
					// we got a syntax error.
					StringBuilder o = new StringBuilder();

					// Lists every token the grammar would accept at this point, for example
					// 'FROM', 'WHERE'.
					foreach (GoldParser.Symbol expectedToken in parser.GetExpectedTokens())
					{
						if (o.Length > 0)
							o.Append(", ");

						o.Append(String.Concat("'", expectedToken.Name, "'"));
					}

					throw new ApplicationException(String.Concat(
						"Syntax error near '",
						sqlText.Substring(Math.Max(parser.TokenCharPosition - 8, 0), Math.Min(parser.TokenCharPosition + 8, sqlText.Length - 1) - Math.Max(parser.TokenCharPosition - 8, 0)),
						"'. Token '",
						parser.TokenText,
						"' is not valid. Expected one of the following: ",
						o.ToString(),
						"."
						));
				}
				else if (
					parseMessage == GoldParser.ParseMessage.CommentError ||
					parseMessage == GoldParser.ParseMessage.InternalError
					)
				{
					// something really bad has happened.
					throw new ApplicationException("Internal error.");
				}
			}
		}

		/// <summary>
		/// Gets a reference to the internal <see cref="ISqlParameterManager"/> object.
		/// </summary>
		public ISqlParameterManager ParameterManager
		{
			[DebuggerStepThrough]
			get 
			{
				return _ParameterManager;
			}
		}

		/// <summary>
		/// Gets a reference to the internal <see cref="ISqlParameterProvider"/> object.
		/// </summary>
		public ISqlParameterProvider ParameterProvider
		{
			[DebuggerStepThrough]
			get 
			{
				return _ParameterProvider;
			}
		}

		/// <summary>
		/// Gets a reference to the internal <see cref="ISqlParameterValidator"/> object.
		/// </summary>
		public ISqlParameterValidator ParameterValidator
		{
			[DebuggerStepThrough]
			get 
			{
				return _ParameterValidator;
			}
		}

		[DebuggerHidden]
		protected SqlRule ParsedSql
		{
			get
			{
				return _ParsedSql;
			}
		}

		private SqlRule _ParsedSql;

		/// <summary>
		/// Sets the value for a parameter in this SQL statement.
		/// </summary>
		/// <param name="name">Specifies the name of the parameter to set.</param>
		/// <param name="value">Specifies the value of the parameter to set.</param>
		public void SetParameter(string name, object value)
		{
			if (ParameterManager == null)
				throw new InvalidOperationException();

			ParameterManager.SetParameter(name, value);
		}

		/// <summary>
		/// Appends the SQL statement.
		/// </summary>
		public void Sql(params object[] sql)
		{
			// Each call starts a new line unless the buffer is empty, no fragments are given, or
			// the first fragment is ContinueLine.
			if (_Sql.Length > 0 && sql.Length > 0 && sql[0] != ContinueLine)
			{
				_Sql.Append("\n");
			}

			for (int i = 0; i < sql.Length; i++)
			{
				// A string sequence is written as a comma-separated list, so passing {"a", "b"}
				// appends "a, b".
				if (sql[i] is IEnumerable<string>)
				{
					// Despite its name, this flag becomes true after the first item and then
					// triggers the separator before each later item.
					bool first = false;

					foreach (string s in sql[i] as IEnumerable<string>)
					{
						if (first)
						{
							_Sql.Append(", ");
						}

						_Sql.Append(s);

						first = true;
					}
				}
				else if (sql[i] != ContinueLine)
				{
					_Sql.Append(Convert.ToString(sql[i]));
				}
			}

			// Any appended text invalidates the earlier parse, so ParsedSql must be rebuilt by
			// calling Parse again.
			_ParsedSql = null;
		}

		public override string ToString()
		{
			return _Sql.ToString();
		}

		/// <summary>
		/// Returns the command string for the data source and parameter set; the base statement
		/// has no dialect to apply, so it returns its text as is.
		/// </summary>
		public virtual string ToString(DataSource ds, int parameterSetIndex, object parametersContext)
		{
			return ToString();
		}
	}
}
