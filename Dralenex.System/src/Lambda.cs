/*
 * Represents a one-parameter script function as a parameter name plus a flat instruction list. It
 * supports renaming that parameter throughout the body and building a function out of a list
 * value. Renaming copies the instruction lists and recurses into nested lists and lambda values,
 * so the source Lambda is never modified.
 */
using System;
using System.Collections.Generic;

namespace Dralenex.System
{
	public class Lambda
	{
		internal Lambda(string identifier, List<object> instructions)
		{
			this.Identifier = identifier;
			this.Instructions = instructions;
		}

		internal readonly string Identifier;
		internal readonly List<object> Instructions;

		internal Lambda AlphaRename()
		{
			// Gives the parameter a fresh name, for example x becomes x. followed by a new GUID,
			// so its occurrences stay distinct from same-named identifiers elsewhere.
			return AlphaRename(this.Identifier, this.Identifier + "." + Guid.NewGuid().ToString());
		}

		internal Lambda AlphaRename(string oldIdentifier, string newIdentifier)
		{
			return new Lambda(this.Identifier.Equals(oldIdentifier, StringComparison.OrdinalIgnoreCase) ? newIdentifier : this.Identifier, _AlphaRename(this.Instructions, oldIdentifier, newIdentifier));
		}

		private List<object> _AlphaRename(List<object> instructions, string oldIdentifier, string newIdentifier)
		{
			var result = new List<object>();

			for (int instructionIndex = 0; instructionIndex < instructions.Count; )
			{
				var instruction = instructions[instructionIndex];

				// An Identifier op is followed by its name as a separate string item. Both are
				// consumed together, and the name is replaced on a case-insensitive match.
				if (instruction is _Script.Op && (_Script.Op)instruction == _Script.Op.Identifier)
				{
					result.Add(_Script.Op.Identifier);
					var identifier = ((string)instructions[instructionIndex + 1]);
					if (identifier.Equals(oldIdentifier, StringComparison.OrdinalIgnoreCase))
						identifier = newIdentifier;
					result.Add(identifier);
					instructionIndex = instructionIndex + 2;
					continue;
				}

				if (instruction is ScriptValue && ((ScriptValue)instruction).IsLambda)
				{
					var lambda = ((ScriptValue)instruction).AsLambda();
					// Nested lambdas are renamed too, including their own parameter when it
					// matches, and are converted back to a ScriptValue.
					result.Add((ScriptValue)lambda.AlphaRename(oldIdentifier, newIdentifier));
					instructionIndex++;
					continue;
				}

				if (instruction is List<object>)
				{
					result.Add(_AlphaRename((List<object>)instruction, oldIdentifier, newIdentifier));
					instructionIndex++;
					continue;
				}

				result.Add(instruction);
				instructionIndex++;
			}

			return result;
		}

		public static Lambda Factor(ScriptValue value)
		{
			// Only the first lambda item is inlined, and it is found again below by reference. For
			// the list 1, f, 3 the instructions become ListBegin, 1, f's body, 3, ListEnd, List
			// under f's parameter name.
			var list = value.AsList();
			ScriptValue listLambda = null;
			foreach (var item in list)
			{
				if (item.IsLambda)
				{
					listLambda = item;
					break;
				}
			}

			if (listLambda != null)
			{
				var instructions = new List<object>();
				var lambda = listLambda.AsLambda();

				instructions.Add(_Script.Op.ListBegin);
				foreach (var item in list)
				{
					if ((object)item == (object)listLambda)
					{
						instructions.AddRange(lambda.Instructions);
					}
					else
					{
						instructions.Add(item);
					}
				}
				instructions.Add(_Script.Op.ListEnd);
				instructions.Add(ScriptType.List);

				return new Lambda(lambda.Identifier, instructions);
			}

			// With no lambda in the list, the result is a constant function whose body is just the
			// value.
			return new Lambda("x", new List<object>() { value });
		}

	}

}
