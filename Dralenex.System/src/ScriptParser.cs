/*
 * Parses script source with a GOLD grammar table that __Initialize loads from an embedded
 * resource, so __Initialize must run before Parse. Parse remaps characters at U+0100 and above
 * into a compact range and feeds the text to the GOLD parser. It builds a ScriptTerminal for each
 * token and a ScriptRule for each reduction, and on acceptance returns the root's first child as
 * NamedLists. Token text is decoded back before it is stored or shown in errors, and because each
 * character maps to exactly one character, token positions match the original string.
 */
using GoldParser;
using Dralenex.System._Script;
using Dralenex.System._Script.Rules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Dralenex.System
{
	public static class ScriptParser
	{
		private static GoldParser.Grammar __Grammar;

		// Characters at or above U+0100 are reversibly translated into code points starting at U+0100, using a dictionary
		// of the original characters.
		private static string __Decode(string encoded, char[] dictionary)
		{
			if (dictionary == null)
				return encoded;

			StringBuilder decoded = new StringBuilder();
			foreach (char c in encoded)
			{
				// With dictionary ['Ω'], the encoded char U+0100 decodes to dictionary[0], which
				// is 'Ω'; chars below U+0100 pass through unchanged.
				if (c >= 0x100)
					decoded.Append(dictionary[c - 0x100]);
				else
					decoded.Append(c);
			}

			return decoded.ToString();
		}

		private static string __Encode(string unencoded, out char[] dictionary)
		{
			List<char> arabic_characters = new List<char>();
			foreach (char c in unencoded)
			{
				// Every occurrence is listed, duplicates included. IndexOf below maps each
				// character to its first occurrence, so for "aΩbΩ" the list is [Ω, Ω] and both Ω
				// become U+0100.
				if (c >= 0x100)
					arabic_characters.Add(c);
			}
			
			if (arabic_characters.Count > 0)
			{
				StringBuilder encoded = new StringBuilder();
				foreach (char c in unencoded)
				{
					if (c >= 0x100)
						encoded.Append((char) (arabic_characters.IndexOf(c) + 0x100));
					else
						encoded.Append(c);
				}
				
				dictionary = arabic_characters.ToArray();
				return encoded.ToString();
			}
			else
			{
				// A null dictionary tells __Decode to return the text unchanged.
				dictionary = null;
				return unencoded;
			}
		}

		[InvokeDuringInitialization]
		public static void __Initialize()
		{
			using (BinaryReader binary_reader = new BinaryReader(Assembly.GetExecutingAssembly()
				.GetManifestResourceStream("Dralenex.System.Script.DralenexScript.cgt")))
			{
				ScriptParser.__Grammar = new GoldParser.Grammar(binary_reader);
			}
		}
		
		[Obsolete]
		public static IEnumerable<Script> Parse(Script script)
		{
			yield return script;
		}

		internal static ParsedScripts Parse(string scripts)
		{
			char[] dictionary;
			StringReader string_reader = new StringReader(ScriptParser.__Encode(scripts, out dictionary));
			GoldParser.Parser parser = new GoldParser.Parser(string_reader, ScriptParser.__Grammar) { TrimReductions = false };

			while (true)
			{
				switch (parser.Parse())
				{
					case ParseMessage.Accept:
						// The accepted root rule's first child holds the named lists that
						// ParsedScripts later slices out of the original text.
						return new ParsedScripts(scripts, new NamedLists((ScriptRule) ((ScriptRule) parser.TokenSyntaxNode).ChildNodes[0]));
					case ParseMessage.LexicalError:
						// Cannot recognize token.
						throw new InvalidScriptException("Lexical error.");
					case ParseMessage.InternalError:
						// INTERNAL ERROR: Something is broken in the engine/tables.
						throw new InvalidScriptException("Internal error.");
					case ParseMessage.NotLoadedError:
						// Something went wrong loading.
						throw new InvalidScriptException("Grammar not loaded.");
					case ParseMessage.SyntaxError:
						// Badly formatted file.
						StringBuilder expected_text = new StringBuilder();
						// The expected tokens are quoted and joined with commas into the error
						// message.
						foreach (Symbol expected_token in parser.GetExpectedTokens())
						{
							if (expected_text.Length > 0)
								expected_text.Append(", ");
							expected_text.Append("'" + expected_token.Name + "'");
						}
						
						throw new InvalidScriptException("Syntax error near '" + ScriptParser.__Decode(parser.TokenText, dictionary)
							+ "'. Expected one of the following: " + expected_text.ToString() + ".");
					case ParseMessage.CommentError:
						// Comment block is not closed.
						throw new InvalidScriptException("Internal error.");
					case ParseMessage.TokenRead:
						// A token at position 3 with length 4 spans positions 3 to 7, end
						// exclusive, which is the range ParsedScripts passes to Substring.
						parser.TokenSyntaxNode = new ScriptTerminal(parser.TokenSymbol.Name, ScriptParser.__Decode(parser.TokenText, dictionary),
							parser.TokenCharPosition, parser.TokenCharPosition + parser.TokenLength);
						break;
					case ParseMessage.Reduction:
						List<ScriptNode> child_nodes = new List<ScriptNode>();
						// Children are collected in reduction order from the nodes set on earlier
						// TokenRead and Reduction steps.
						for (int i = 0; i < parser.ReductionCount; i++)
							child_nodes.Add((ScriptNode) parser.GetReductionSyntaxNode(i));
						parser.TokenSyntaxNode = new ScriptRule(parser.ReductionRule.Name, child_nodes);
						break;
				}
			}
		}

		[Obsolete]
		public static Script Preprocess(string text)
		{
			return (Script) text;
		}

		[Obsolete]
		public static Script Preprocess(string text, bool parseCommas)
		{
			return new Script(text, parseCommas);
		}
	}
}
