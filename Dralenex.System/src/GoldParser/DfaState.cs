/*
 * Plain data holders for parser tables: DfaState pairs a state index with the symbol that state
 * accepts and its transition map, and LRStateAction records one index, symbol, LR action and
 * integer value.
 */
namespace GoldParser
{
	using System;

	public class DfaState
	{
		private int m_index;

		/// <summary>
		/// Internal and writable, unlike the index, so code in the same assembly can assign the
		/// accept symbol and transitions after construction.
		/// </summary>
		internal Symbol m_acceptSymbol;
		internal ObjectMap m_transitionVector;


		public DfaState(int index, Symbol acceptSymbol, ObjectMap transitionVector)
		{
			m_index = index;
			m_acceptSymbol = acceptSymbol;
			m_transitionVector = transitionVector;
		}

		public int Index
		{
			get { return m_index; }
		}

		public Symbol AcceptSymbol
		{
			get { return m_acceptSymbol; }
		}
	}

	public class LRStateAction
	{
		private int m_index;
		private Symbol m_symbol;
		private LRAction m_action;

		internal int m_value;

		public LRStateAction(int index, Symbol symbol, LRAction action, int value)
		{
			m_index = index;
			m_symbol = symbol;
			m_action = action;
			m_value = value;
		}

		public int Index
		{
			get { return m_index; }
		}

		public Symbol Symbol
		{
			get { return m_symbol; }
		}

		public LRAction Action
		{
			get { return m_action; }
		}

		public int Value
		{
			get { return m_value; }
		}
	}
}
