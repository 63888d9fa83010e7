// Stands in for the GOLD Parser Engine's Rule class (not served as a package): a production read
// from a compiled grammar table (CGT v1). Written from the callers and the table format.
namespace GoldParser
{
	using System;

	/// <summary>
	/// A production: its index, the head (left-hand side) symbol and the right-hand side symbols.
	/// </summary>
	public class Rule
	{
		private int m_index;
		private Symbol m_lhs;
		private Symbol[] m_rhs;

		internal Rule(int index, Symbol lhs, Symbol[] rhs)
		{
			m_index = index;
			m_lhs = lhs;
			m_rhs = rhs;
		}

		public int Index
		{
			get { return m_index; }
		}

		/// <summary>
		/// The head symbol's name in angle brackets, e.g. "&lt;Expression&gt;".
		/// </summary>
		public string Name
		{
			get { return "<" + m_lhs.Name + ">"; }
		}

		public Symbol Lhs
		{
			get { return m_lhs; }
		}

		public Symbol[] Rhs
		{
			get { return m_rhs; }
		}

		public override string ToString()
		{
			string text = Name + " ::=";
			foreach (Symbol symbol in m_rhs)
				text += " " + symbol.ToString();
			return text;
		}
	}
}
