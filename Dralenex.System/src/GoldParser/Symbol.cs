// Stands in for the GOLD Parser Engine's Symbol class (not served as a package): a grammar symbol
// read from a compiled grammar table (CGT v1). Written from the callers and the table format.
namespace GoldParser
{
	using System;

	/// <summary>
	/// A terminal or nonterminal of the grammar: its index in the symbol table, name and kind.
	/// </summary>
	public class Symbol
	{
		private int m_index;
		private string m_name;
		private SymbolType m_symbolType;

		internal Symbol(int index, string name, SymbolType symbolType)
		{
			m_index = index;
			m_name = name;
			m_symbolType = symbolType;
		}

		public int Index
		{
			get { return m_index; }
		}

		public string Name
		{
			get { return m_name; }
		}

		public SymbolType SymbolType
		{
			get { return m_symbolType; }
		}
	}
}
