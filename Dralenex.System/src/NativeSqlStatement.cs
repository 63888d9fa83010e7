using System; 
using System.IO; 
using System.Reflection;
using System.Text;
using GoldParser;
namespace Dralenex.System
{
	/// <summary>
	/// An object that represents the SQL statement dialect specified by the Dralenex SQL grammar.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The <see cref="NativeSqlStatement"/> class implements the parsing component of the SQL
	/// framework. The GOLD parser engine assembled from the Dralenex grammar allows parsing definitions
	/// structured in a Backus-Naur form to be loaded. Constant strings are emitted as they are encountered,
	/// with dynamic variables being evaluated and then emitted in the placement in the SQL statement.
	/// </para>
	/// <para>
	/// You'll access the <see cref="NativeSqlStatement"/> class through inheritance, implementing
	/// what are essentially advanced pass-through methods in specialized classes for each provider.
	/// The methods that you derive are highly variable and specified by the app developer, and can
	/// request parameters in different ways, and often have variant requirements and capabilities,
	/// including database insert, update, delete, and view definition.
	/// </para>
	/// </remarks>
	/// <seealso cref="AnsiNativeSql"/>
	public class NativeSqlStatement : SqlStatement
	{
		/// <summary>
		/// Shared by all statements. It is loaded once at initialization and only read afterwards.
		/// </summary>
		private static Grammar __Grammar;

		/// <summary>
		/// Initializes an instance of the <see cref="NativeSqlStatement"/> class.
		/// </summary>
		public NativeSqlStatement() {}
		/// <summary>
		/// Initializes an instance of the <see cref="NativeSqlStatement"/> class.
		/// </summary>
		/// <param name="parameterProvider">
		/// An object that provides heterogeneous access to parameters in a source for an SQL command
		/// statement.
		/// </param>
		public NativeSqlStatement(ISqlParameterProvider parameterProvider) : base(parameterProvider) {}
		/// <summary>
		/// Initializes an instance of the <see cref="NativeSqlStatement"/> class.
		/// </summary>
		/// <param name="sqlText">
		/// A string value that specifies the text of an SQL statement.
		/// </param>
		public NativeSqlStatement(string sqlText) : base(sqlText) {}
		/// <summary>
		/// Initializes an instance of the <see cref="NativeSqlStatement"/> class.
		/// </summary>
		/// <param name="sqlText">
		/// A string value that specifies the text of an SQL statement.
		/// </param>
		/// <param name="parameterProvider">
		/// An object that provides heterogeneous access to parameters in a source for an SQL command
		/// statement.
		/// </param>
		public NativeSqlStatement(string sqlText, ISqlParameterProvider parameterProvider) :
			base(sqlText, parameterProvider) {}

		/// <summary>
		/// Parse depends on this having run first, because it hands __Grammar to the parser.
		/// </summary>
		[InvokeDuringInitialization()]
		private static void Initialize()
		{
			// A missing resource gives a null stream, and the BinaryReader constructor then
			// throws.
			using (BinaryReader reader = new BinaryReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Dralenex.System.Data.NativeSql.cgt"))) {
				__Grammar = new Grammar(reader);
			}
		}
		
		//////////////////////////////////////////////////////////////////////
		// METHODS
		//////////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Parses the SQL command statement using the Dralenex SQL grammar.
		/// </summary>
		public void Parse()
		{
			// Each statement is parsed once, and later calls reuse ParsedSql.
			if (this.ParsedSql == null) {
				this.Parse(__Grammar);
			}
		}
		/// <summary>
		/// Emits the SQL statement separator to the <see cref="NativeSqlStatement"/> instance.
		/// </summary>
		/// <param name="ds">
		/// The data source for the SQL statement.
		/// </param>
		public void Separator(DataSource ds)
		{
			// The separator text comes from the data source's dialect. The ANSI base emits
			// nothing.
			ds.Sql.Separator(this);
		}
		
		/// <summary>
		/// Returns a database-specific command string that represents the current executable
		/// native SQL command.
		/// </summary>
		/// <param name="ds">
		/// The data source in which the command will be executed.
		/// </param>
		/// <param name="parameterSetIndex">
		/// A 32-bit, zero-based integer value that specifies the set of SQL parameters to
		/// provide to the SQL command statement.
		/// </param>
		/// <param name="parametersContext">
		/// An object that represents a context for the parameters, or <c>null</c> if a
		/// context is not available.
		/// </param>
		public override string ToString(DataSource ds, int parameterSetIndex, object parametersContext)
		{
			// The statement is parsed first so that ParsedSql exists on first use, then the chosen
			// parameter set is validated.
			Parse();
			if (this.ParameterValidator != null) {
				this.ParameterValidator.Validate(parameterSetIndex);
			}
			
			// Store the text of the statement in a StringBuilder object for
			// easier appending of pieces at a time.
			StringBuilder sb = new StringBuilder();
			
			// Set up a node pointer for iterating through the SQL and store the root node.
			SqlRule node = (SqlRule) this.ParsedSql.ChildNodes[0];

			// Loop through the linked SQL string nodes from beginning to end.
			while (true) {
				// Grab the first node on which the SQL rule is based.
				SqlTerminal firstNode = (SqlTerminal) ((SqlRule) node.ChildNodes[0]).ChildNodes[0];
				// Only the first terminal of each piece decides how it is emitted. Types not
				// listed add nothing.
				switch (firstNode.Type) {
					case "SQL":
					case "String1":
					case "String2":
					case "Concat":
						// For strings, simply append them as-is, as they exactly
						// represent what we need in the SQL statement passed to the
						// database.
						sb.Append(firstNode.Definition);
						break;
					
					case "Object":
					case "Parameter":
						// The first and last characters are stripped, so "{Name}" gives "Name".
						string name = firstNode.Definition.Substring(1, firstNode.Definition.Length - 2);
						if (firstNode.Type == "Object") {
							// Object placeholders become delimited identifiers in the text.
							// Parameter placeholders are handed to the data source, whose returned
							// text is appended.
							sb.Append(ds.DelimitIdentifier(this.ParameterProvider.GetParameterValue(name, parameterSetIndex).ToString()));
						} else {
							sb.Append(ds.BindParameter(parameterSetIndex, parametersContext, name, this.ParameterProvider.GetParameterType(name), this.ParameterProvider.GetParameterValue(name, parameterSetIndex)));
						}
						break;
				}
				// Parsed SQL is a right-linked chain: child 0 holds the piece and child 1 the
				// rest. A rule with one child ends the chain.
				if (node.ChildNodes.Count > 1) {
					// We're not done walking the linked SQL nodes, so get the next one.
					node = (SqlRule) node.ChildNodes[1];
				} else {
					// We're done walking the linked SQL nodes, so break out of the forever loop.
					break;
				}
			}
			
			// Each call rebuilds the text, so changed parameter values show up on the next call.
			return sb.ToString();
		}
	}
}
