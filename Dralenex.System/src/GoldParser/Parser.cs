// Stands in for the GOLD Parser Engine's Parser class (not served as a package): the DFA tokenizer
// and the LALR(1) driver over a Grammar loaded from a CGT v1 table. Parse() is called in a loop and
// reports each token read and each reduction, so that the caller builds its own syntax tree through
// TokenSyntaxNode. Written from the callers and the table format.
namespace GoldParser
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	public class Parser
	{
		/// <summary>
		/// A token read from the source or a symbol on the LALR stack, with the caller's syntax node.
		/// </summary>
		private class Token
		{
			public Symbol Symbol;
			public string Text;
			public int CharPosition;
			public int Length;
			public object SyntaxNode;
			public LRState State;
		}

		private Grammar m_grammar;
		private string m_text;
		private int m_charPosition;
		private bool m_trimReductions = true;

		private List<Token> m_lrStack = new List<Token>();
		private Token m_inputToken;
		private Token m_lastToken;
		private Token m_syntaxNodeToken;
		private Token[] m_reduction = new Token[0];
		private Rule m_reductionRule;
		private bool m_accepted;

		public Parser(TextReader textReader, Grammar grammar)
		{
			if (textReader == null)
				throw new ArgumentNullException("textReader");
			if (grammar == null)
				throw new ArgumentNullException("grammar");
			m_grammar = grammar;
			m_text = textReader.ReadToEnd();
			m_lrStack.Add(new Token { State = grammar.m_lrInitialState });
		}

		/// <summary>
		/// When true, a rule whose right-hand side is a single nonterminal is reduced without a
		/// Reduction message: the child's syntax node stands for the head.
		/// </summary>
		public bool TrimReductions
		{
			get { return m_trimReductions; }
			set { m_trimReductions = value; }
		}

		/// <summary>
		/// The caller's syntax node of the token just read (after TokenRead), of the head of the
		/// rule just reduced (after Reduction) or of the start symbol (after Accept).
		/// </summary>
		public object TokenSyntaxNode
		{
			get { return m_syntaxNodeToken != null ? m_syntaxNodeToken.SyntaxNode : null; }
			set
			{
				if (m_syntaxNodeToken != null)
					m_syntaxNodeToken.SyntaxNode = value;
			}
		}

		public Symbol TokenSymbol
		{
			get { return m_lastToken != null ? m_lastToken.Symbol : null; }
		}

		public string TokenText
		{
			get { return m_lastToken != null ? m_lastToken.Text : null; }
		}

		public int TokenCharPosition
		{
			get { return m_lastToken != null ? m_lastToken.CharPosition : m_charPosition; }
		}

		public int TokenLength
		{
			get { return m_lastToken != null ? m_lastToken.Length : 0; }
		}

		public int ReductionCount
		{
			get { return m_reduction.Length; }
		}

		public object GetReductionSyntaxNode(int index)
		{
			return m_reduction[index].SyntaxNode;
		}

		public Rule ReductionRule
		{
			get { return m_reductionRule; }
		}

		/// <summary>
		/// The terminals (and the end of input) that the current parse state accepts.
		/// </summary>
		public Symbol[] GetExpectedTokens()
		{
			List<Symbol> expected = new List<Symbol>();
			LRState state = m_lrStack[m_lrStack.Count - 1].State;
			for (int i = 0; i < state.ActionCount; i++)
			{
				Symbol symbol = state.GetAction(i).Symbol;
				if (symbol.SymbolType == SymbolType.Terminal || symbol.SymbolType == SymbolType.End)
					expected.Add(symbol);
			}
			return expected.ToArray();
		}

		/// <summary>
		/// Runs the tokenizer and the parser until there is something to report.
		/// </summary>
		public ParseMessage Parse()
		{
			if (m_accepted)
				return ParseMessage.Accept;
			m_reduction = new Token[0];
			m_reductionRule = null;

			while (true)
			{
				if (m_inputToken == null)
				{
					ParseMessage message = ReadToken();
					if (message != ParseMessage.Empty)
						return message;
					if (m_inputToken == null)
						continue;
					m_lastToken = m_inputToken;
					m_syntaxNodeToken = m_inputToken;
					if (m_inputToken.Symbol.SymbolType != SymbolType.End)
						return ParseMessage.TokenRead;
				}

				Token top = m_lrStack[m_lrStack.Count - 1];
				LRStateAction action = top.State.m_transitionVector[m_inputToken.Symbol.Index];
				if (action == null)
				{
					m_syntaxNodeToken = null;
					return ParseMessage.SyntaxError;
				}

				switch (action.Action)
				{
					case LRAction.Shift:
						m_inputToken.State = m_grammar.m_lrStates[action.Value];
						m_lrStack.Add(m_inputToken);
						m_inputToken = null;
						break;

					case LRAction.Reduce:
						Rule rule = m_grammar.m_rules[action.Value];
						int count = rule.Rhs.Length;
						Token head = new Token { Symbol = rule.Lhs, Text = "" };
						bool trim = m_trimReductions && count == 1 && rule.Rhs[0].SymbolType == SymbolType.NonTerminal;
						Token[] children = new Token[count];
						m_lrStack.CopyTo(m_lrStack.Count - count, children, 0, count);
						m_lrStack.RemoveRange(m_lrStack.Count - count, count);
						if (trim)
							head.SyntaxNode = children[0].SyntaxNode;

						LRStateAction gotoAction = m_lrStack[m_lrStack.Count - 1].State.m_transitionVector[rule.Lhs.Index];
						if (gotoAction == null || gotoAction.Action != LRAction.Goto)
							return ParseMessage.InternalError;
						head.State = m_grammar.m_lrStates[gotoAction.Value];
						m_lrStack.Add(head);
						if (trim)
							break;

						m_reduction = children;
						m_reductionRule = rule;
						m_syntaxNodeToken = head;
						return ParseMessage.Reduction;

					case LRAction.Accept:
						m_accepted = true;
						m_syntaxNodeToken = m_lrStack[m_lrStack.Count - 1];
						return ParseMessage.Accept;

					default:
						return ParseMessage.InternalError;
				}
			}
		}

		/// <summary>
		/// Reads the next token into m_inputToken, skipping whitespace and comments. Returns Empty
		/// when a token was read or skipped, else LexicalError or CommentError.
		/// </summary>
		private ParseMessage ReadToken()
		{
			Token token = Scan(m_charPosition);
			if (token == null)
			{
				m_lastToken = new Token { Symbol = m_grammar.m_errorSymbol, Text = m_text.Substring(m_charPosition, 1), CharPosition = m_charPosition, Length = 1 };
				m_syntaxNodeToken = null;
				m_charPosition++;
				return ParseMessage.LexicalError;
			}

			switch (token.Symbol.SymbolType)
			{
				case SymbolType.WhiteSpace:
					m_charPosition += token.Length;
					return ParseMessage.Empty;

				case SymbolType.CommentLine:
					m_charPosition += token.Length;
					while (m_charPosition < m_text.Length && m_text[m_charPosition] != '\n' && m_text[m_charPosition] != '\r')
						m_charPosition++;
					return ParseMessage.Empty;

				case SymbolType.CommentStart:
					// Block comments nest: each comment start inside one needs its own end.
					int depth = 1;
					m_charPosition += token.Length;
					while (depth > 0)
					{
						if (m_charPosition >= m_text.Length)
						{
							m_lastToken = token;
							m_syntaxNodeToken = null;
							return ParseMessage.CommentError;
						}
						Token inner = Scan(m_charPosition);
						if (inner != null && inner.Symbol.SymbolType == SymbolType.CommentStart)
						{
							depth++;
							m_charPosition += inner.Length;
						}
						else if (inner != null && inner.Symbol.SymbolType == SymbolType.CommentEnd)
						{
							depth--;
							m_charPosition += inner.Length;
						}
						else
							m_charPosition++;
					}
					return ParseMessage.Empty;

				default:
					m_charPosition += token.Length;
					m_inputToken = token;
					return ParseMessage.Empty;
			}
		}

		/// <summary>
		/// Runs the DFA from the position and returns the longest token it accepts there, the end
		/// symbol at the end of the text, or null when no token matches.
		/// </summary>
		private Token Scan(int position)
		{
			if (position >= m_text.Length)
				return new Token { Symbol = m_grammar.m_endSymbol, Text = "", CharPosition = position, Length = 0 };

			DfaState state = m_grammar.m_dfaInitialState;
			Symbol acceptSymbol = null;
			int acceptLength = 0;
			for (int length = 0; position + length < m_text.Length; )
			{
				state = (DfaState) state.m_transitionVector[m_text[position + length]];
				if (state == null)
					break;
				length++;
				if (state.AcceptSymbol != null)
				{
					acceptSymbol = state.AcceptSymbol;
					acceptLength = length;
				}
			}

			if (acceptSymbol == null)
				return null;
			return new Token { Symbol = acceptSymbol, Text = m_text.Substring(position, acceptLength), CharPosition = position, Length = acceptLength };
		}
	}
}
