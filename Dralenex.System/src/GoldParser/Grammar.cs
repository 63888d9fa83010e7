// Stands in for the GOLD Parser Engine's Grammar class (not served as a package): loads a compiled
// grammar table in the CGT v1 format ("GOLD Parser Tables/v1.0") written by the GOLD Parser Builder
// or by stubs/GoldBuilder. Written from the callers and the table format.
namespace GoldParser
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// The tables of a grammar: symbols, character sets, rules, the tokenizer's DFA states and the
	/// LALR(1) parse states.
	/// </summary>
	public class Grammar
	{
		private const string FileHeader = "GOLD Parser Tables/v1.0";

		internal Symbol[] m_symbols;
		internal string[] m_charSets;
		internal Rule[] m_rules;
		internal DfaState[] m_dfaStates;
		internal LRState[] m_lrStates;
		internal DfaState m_dfaInitialState;
		internal LRState m_lrInitialState;
		internal Symbol m_endSymbol;
		internal Symbol m_errorSymbol;

		public Grammar(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			Load(reader);
		}

		private void Load(BinaryReader reader)
		{
			if (ReadString(reader) != FileHeader)
				throw new GoldParserException("The stream is not a compiled grammar table (CGT v1).");

			List<object[]> dfaRecords = new List<object[]>();
			List<object[]> lrRecords = new List<object[]>();
			List<object[]> ruleRecords = new List<object[]>();
			int dfaInitial = 0;
			int lrInitial = 0;
			Stream stream = reader.BaseStream;

			while (stream.Position < stream.Length)
			{
				if (reader.ReadByte() != 'M')
					throw new GoldParserException("Invalid record in the compiled grammar table.");
				object[] entries = new object[reader.ReadUInt16()];
				for (int i = 0; i < entries.Length; i++)
					entries[i] = ReadEntry(reader);

				switch ((char) (byte) entries[0])
				{
					case 'P':
						break;
					case 'T':
						m_symbols = new Symbol[(int) entries[1]];
						m_charSets = new string[(int) entries[2]];
						m_rules = new Rule[(int) entries[3]];
						m_dfaStates = new DfaState[(int) entries[4]];
						m_lrStates = new LRState[(int) entries[5]];
						break;
					case 'C':
						m_charSets[(int) entries[1]] = (string) entries[2];
						break;
					case 'S':
						Symbol symbol = new Symbol((int) entries[1], (string) entries[2], (SymbolType) (int) entries[3]);
						m_symbols[symbol.Index] = symbol;
						if (symbol.SymbolType == SymbolType.End)
							m_endSymbol = symbol;
						else if (symbol.SymbolType == SymbolType.Error)
							m_errorSymbol = symbol;
						break;
					case 'R':
						ruleRecords.Add(entries);
						break;
					case 'I':
						dfaInitial = (int) entries[1];
						lrInitial = (int) entries[2];
						break;
					case 'D':
						dfaRecords.Add(entries);
						break;
					case 'L':
						lrRecords.Add(entries);
						break;
					default:
						throw new GoldParserException("Unknown record '" + (char) (byte) entries[0] + "' in the compiled grammar table.");
				}
			}

			if (m_symbols == null || m_endSymbol == null)
				throw new GoldParserException("The compiled grammar table has no table counts or no end symbol.");

			// Rules: Index, Head, Empty, then the right-hand side symbols.
			foreach (object[] entries in ruleRecords)
			{
				Symbol[] rhs = new Symbol[entries.Length - 4];
				for (int i = 0; i < rhs.Length; i++)
					rhs[i] = m_symbols[(int) entries[4 + i]];
				int index = (int) entries[1];
				m_rules[index] = new Rule(m_symbols[(int) entries[2]], rhs);
			}

			// DFA states: Index, Accept-state, Accept symbol, Empty, then (Charset, Target, Empty)*.
			// The states are made first so that the transitions can point at any of them.
			foreach (object[] entries in dfaRecords)
			{
				int index = (int) entries[1];
				m_dfaStates[index] = new DfaState(index, (bool) entries[2] ? m_symbols[(int) entries[3]] : null, null);
			}
			foreach (object[] entries in dfaRecords)
			{
				List<int> first = new List<int>();
				List<int> last = new List<int>();
				List<object> targets = new List<object>();
				for (int i = 5; i + 1 < entries.Length; i += 3)
				{
					DfaState target = m_dfaStates[(int) entries[i + 1]];
					char[] characters = m_charSets[(int) entries[i]].ToCharArray();
					Array.Sort(characters);
					for (int j = 0; j < characters.Length; j++)
					{
						int start = characters[j];
						while (j + 1 < characters.Length && characters[j + 1] <= characters[j] + 1)
							j++;
						first.Add(start);
						last.Add(characters[j]);
						targets.Add(target);
					}
				}
				m_dfaStates[(int) entries[1]].m_transitionVector = new ObjectMap(first.ToArray(), last.ToArray(), targets.ToArray());
			}

			// LALR states: Index, Empty, then (Symbol, Action, Target, Empty)*.
			foreach (object[] entries in lrRecords)
			{
				int index = (int) entries[1];
				LRStateAction[] actions = new LRStateAction[(entries.Length - 3) / 4];
				LRStateAction[] transitionVector = new LRStateAction[m_symbols.Length];
				for (int i = 0; i < actions.Length; i++)
				{
					Symbol symbol = m_symbols[(int) entries[3 + i * 4]];
					actions[i] = new LRStateAction(i, symbol, (LRAction) (int) entries[4 + i * 4], (int) entries[5 + i * 4]);
					transitionVector[symbol.Index] = actions[i];
				}
				m_lrStates[index] = new LRState(index, actions, transitionVector);
			}

			m_dfaInitialState = m_dfaStates[dfaInitial];
			m_lrInitialState = m_lrStates[lrInitial];
		}

		private static object ReadEntry(BinaryReader reader)
		{
			byte type = reader.ReadByte();
			switch ((char) type)
			{
				case 'E':
					return null;
				case 'b':
					return reader.ReadByte();
				case 'B':
					return reader.ReadByte() == 1;
				case 'I':
					return (int) reader.ReadUInt16();
				case 'S':
					return ReadString(reader);
				default:
					throw new GoldParserException("Unknown entry type '" + (char) type + "' in the compiled grammar table.");
			}
		}

		/// <summary>
		/// Reads a UTF-16LE string ended by a zero character.
		/// </summary>
		private static string ReadString(BinaryReader reader)
		{
			StringBuilder text = new StringBuilder();
			while (true)
			{
				char character = (char) reader.ReadUInt16();
				if (character == '\0')
					return text.ToString();
				text.Append(character);
			}
		}
	}
}
