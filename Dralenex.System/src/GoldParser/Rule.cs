// Stands in for the GOLD Parser Engine's Rule class (not served as a package): a production read
// from a compiled grammar table (CGT v1). Written from the callers and the table format.
namespace GoldParser
{
	using System;

	/// <summary>
	/// A production: the head (left-hand side) symbol and the right-hand side symbols.
	/// </summary>
	public class Rule
	{
		private Symbol m_lhs;
		private Symbol[] m_rhs;

		internal Rule(Symbol lhs, Symbol[] rhs)
		{
			m_lhs = lhs;
			m_rhs = rhs;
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
	}
}
