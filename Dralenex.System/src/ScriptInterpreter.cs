/*
 * Runs compiled scripts, which are flat lists of postfix instructions: an Op followed by its
 * inline operands, or a literal ScriptValue to push. Three stack machines share that layout and
 * the same stack rules. __Evaluate computes a ScriptValue. CrossCompile turns each slot into
 * target-language text through an ICrossCompiler. InferType tracks only a ScriptType per slot.
 * Stacks start small and double through __ExpandStack up to a cap, and nested scripts recurse with
 * a depth count checked against __MaxRecursionCount. During evaluation, Apply and identifiers
 * bound to instruction lists splice code into the running list, followed by a Return that restores
 * the outer stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using Dralenex.System._Script;

namespace Dralenex.System
{
	/// <summary>
	/// Keeps no state apart from the three limit fields at the bottom; each walk allocates its own
	/// stack array.
	/// </summary>
	public static class ScriptInterpreter
	{
		/// <summary>
		/// Public entry for cross compilation at depth 0. A script of exactly one instruction is
		/// treated as a literal ScriptValue and sent straight to crossCompiler.Value without
		/// running the stack machine; longer scripts walk the whole instruction range.
		/// </summary>
		public static String CrossCompile(Script script, IScriptContext context, ICrossCompiler crossCompiler)
		{
			if (script.Instructions.Count == 1)
				return crossCompiler.Value((ScriptValue) script.Instructions[0]);

			return CrossCompile(script.Instructions, 0, script.Instructions.Count - 1, context, crossCompiler);
		}

		/// <summary>
		/// Same as the public overload but carries the recursion depth, so scripts reached through
		/// identifiers count toward __MaxRecursionCount.
		/// </summary>
		internal static String CrossCompile(Script script, IScriptContext context, ICrossCompiler crossCompiler,
			Int32 recursionCount)
		{
			if (script.Instructions.Count == 1)
				return crossCompiler.Value((ScriptValue) script.Instructions[0]);

			return CrossCompile(script.Instructions, 0, script.Instructions.Count - 1, context, crossCompiler, recursionCount);
		}

		/// <summary>
		/// Cross compiles an inclusive instruction range, starting at depth 0.
		/// </summary>
		internal static String CrossCompile(List<Object> instructions, Int32 startInstruction, Int32 endInstruction,
			IScriptContext context, ICrossCompiler crossCompiler)
		{
			return CrossCompile(instructions, startInstruction, endInstruction, context, crossCompiler, 0);
		}

		/// <summary>
		/// Walks the range like __Evaluate, but each slot holds the generated text of a
		/// subexpression, and each operator asks crossCompiler to combine its operands' text. Ops
		/// that need runtime values (Apply, Eval, Function, JumpIfNotEmpty, the quoted forms,
		/// Sequence) throw CrossCompilationNotSupportedException. Returns the top slot's text, or
		/// null when nothing is left on the stack.
		/// </summary>
		internal static String CrossCompile(List<Object> instructions, Int32 startInstruction, Int32 endInstruction,
			IScriptContext context, ICrossCompiler crossCompiler, Int32 recursionCount)
		{
			// Depth counts from 0 and the check fails only above 128, so 129 nested levels are
			// accepted.
			if (recursionCount > __MaxRecursionCount)
				throw new ScriptException("Cannot cross compile the script. The script is too complex or references itself.");

			var stack = new String[__StackSize];
			var stackPointer = -1;

			var instructionPointer = startInstruction;

			// endInstruction is inclusive. The pointer moves past the opcode before the switch, so
			// inline operands are read at instructions[instructionPointer].
			while (instructionPointer <= endInstruction)
			{
				var instructionObject = instructions[instructionPointer];
				instructionPointer++;

				if (instructionObject is Op)
				{
					var op = (Op) instructionObject;

					switch (op)
					{
						case Op.Add:
						{
							// Binary operators combine the two top slots into the lower one and
							// pop once: for a b Add, the stack [a, b] becomes [Add(a, b)].
							stack[stackPointer - 1] = crossCompiler.Add(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.And:
						{
							stack[stackPointer - 1] = crossCompiler.And(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Apply:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Compare:
						{
							// Compare carries one inline operand, the comparison as a string,
							// which is passed through and then skipped.
							stack[stackPointer - 1] = crossCompiler.Compare(stack[stackPointer - 1], stack[stackPointer],
								(String) instructions[instructionPointer]);
							stackPointer--;
							instructionPointer++;
							break;
						}
						case Op.Divide:
						{
							stack[stackPointer - 1] = crossCompiler.Divide(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Equals:
						{
							stack[stackPointer - 1] = crossCompiler.Equals(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Eval:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Function:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Identifier:
						case Op.ReservedIdentifier:
						{
							// Identifiers push one slot and consume one operand: a
							// ReservedIdentifier for the reserved form, a string name otherwise.
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							String cross;

							if (context != null)
							{
								var identifierValue = default(Object);

								if (op == Op.ReservedIdentifier)
									identifierValue = context[(ReservedIdentifier) instructions[instructionPointer]];
								else
									identifierValue = context[((String) instructions[instructionPointer])];

								// A ScriptValue is emitted as a literal, a Script is cross
								// compiled recursively one level deeper, a closure compiles
								// itself, and any other object is wrapped in a ScriptValue. With
								// no context, the identifier compiles as Null.
								if (identifierValue is ScriptValue)
									cross = crossCompiler.Value((ScriptValue) identifierValue);
								else if (identifierValue is Script)
									cross = CrossCompile((Script) identifierValue, context, crossCompiler, recursionCount + 1);
								else if (identifierValue is ScriptClosure)
									cross = ((ScriptClosure) identifierValue).CrossCompile(crossCompiler);
								else
									cross = crossCompiler.Value(new ScriptValue(identifierValue));
							}
							else
								cross = crossCompiler.Value(ScriptValue.Null);

							stack[stackPointer] = cross;
							instructionPointer++;
							break;
						}
						case Op.JumpIfTrue:
						case Op.JumpIfFalse:
						{
							// Jumps are not followed here; only the label operand is skipped, so
							// instructions on both sides of a jump are compiled in order.
							instructionPointer++;
							break;
						}
						case Op.JumpIfNotEmpty:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Label:
						{
							// Labels are markers only, and their operand is skipped.
							instructionPointer++;
							break;
						}
						case Op.ListBegin:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							// ListBegin pushes a null slot as a sentinel. ListEnd scans down to
							// the first null to find where the list's items start, so an item slot
							// holding null text would be taken as the start.
							stack[stackPointer] = null;
							break;
						}
						case Op.ListEnd:
						{
							// ListEnd's operand is the ScriptType the list is built as; it goes to
							// crossCompiler.List together with the item texts in stack order.
							var type = (ScriptType) instructions[instructionPointer];

							var startStackPointer = stackPointer;
							while (stack[startStackPointer] != null)
								startStackPointer--;

							var crossList = new List<String>();

							// With no items above the sentinel, the list passed is empty. Either
							// way, the result replaces the sentinel and the items are popped: [x,
							// null, a, b] with the pointer at 3 becomes [x, List([a, b])] with the
							// pointer at 1.
							if ((stackPointer - startStackPointer) == 0)
							{
								stack[startStackPointer] = crossCompiler.List(crossList, type);
							}
							else
							{
								for (var listStackPointer = startStackPointer + 1; listStackPointer <= stackPointer; listStackPointer++)
									crossList.Add(stack[listStackPointer]);

								stack[startStackPointer] = crossCompiler.List(crossList, type);
							}

							stackPointer = startStackPointer;
							instructionPointer++;

							break;
						}
						case Op.Multiply:
						{
							stack[stackPointer - 1] = crossCompiler.Multiply(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Negate:
						{
							// Unary ops rewrite the top slot in place without changing the depth.
							stack[stackPointer] = crossCompiler.Negate(stack[stackPointer]);
							break;
						}
						case Op.Not:
						{
							stack[stackPointer] = crossCompiler.Not(stack[stackPointer]);
							break;
						}
						case Op.Or:
						{
							stack[stackPointer - 1] = crossCompiler.Or(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Parameter:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							// Parameter pushes whatever text crossCompiler produces for the
							// parameter index in the operand; no value is looked up.
							stack[stackPointer] = crossCompiler.Parameter((Int32) instructions[instructionPointer]);
							instructionPointer++;
							break;
						}
						case Op.DoubleQuotedIdentifier:
						case Op.DoubleQuotedReservedIdentifier:
						case Op.QuotedIdentifier:
						case Op.QuotedReservedIdentifier:
						case Op.UserIdentifier:
						case Op.UserQuotedIdentifier:
						case Op.UserDoubleQuotedIdentifier:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.DoubleQuotedParameter:
						case Op.QuotedParameter:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.DoubleQuotedSetting:
						case Op.QuotedSetting:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Sequence:
						{
							throw new CrossCompilationNotSupportedException();
						}
						case Op.Setting:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							String cross;

							if (context != null)
								cross = crossCompiler.Value(new ScriptValue(context.Configuration.Settings[(String) instructions[instructionPointer]]));
							else
								cross = crossCompiler.Value(ScriptValue.Null);

							stack[stackPointer] = cross;
							instructionPointer++;

							break;
						}
						case Op.Subtract:
						{
							stack[stackPointer - 1] = crossCompiler.Subtract(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.When:
						{
							// When hands both texts to crossCompiler.When rather than deciding at
							// this point which one to keep.
							stack[stackPointer - 1] = crossCompiler.When(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
					}
				}
				else if (instructionObject != null)
				{
					// Any other non-null object is a literal ScriptValue pushed as text; null
					// entries are skipped.
					stackPointer++;
					if (stackPointer >= stack.Length)
						__ExpandStack(ref stack);

					stack[stackPointer] = crossCompiler.Value((ScriptValue) instructionObject);
				}
			}

			// An empty or fully consumed range yields null instead of text.
			if (stackPointer < 0)
				return null;

			return stack[stackPointer];
		}

		/// <summary>
		/// Public entry for evaluation. A one-instruction script is returned as its literal.
		/// Otherwise the caller's context is wrapped in a LambdaScriptContext, so bindings added by
		/// Apply stay in the wrapper. A ScriptException raised anywhere in the walk comes back as a
		/// ScriptValue holding the exception instead of being thrown.
		/// </summary>
		public static ScriptValue Evaluate(Script script, IScriptContext context)
		{
			if (script.Instructions.Count == 1)
				return (ScriptValue) script.Instructions[0];

			try
			{
				return __Evaluate(script.Instructions, 0, script.Instructions.Count - 1, new LambdaScriptContext(context), null, 0);
			}
			catch (ScriptException exception)
			{
				return new ScriptValue(exception);
			}
		}

		/// <summary>
		/// Evaluates an inclusive range with closure parameters at depth 0. Unlike the Script
		/// overloads, it does not catch ScriptException, so errors reach the caller.
		/// </summary>
		internal static ScriptValue Evaluate(List<Object> instructions, Int32 startInstruction, Int32 endInstruction,
			IScriptContext context, IScriptClosureParameterValues parameters)
		{
			return __Evaluate(instructions, startInstruction, endInstruction, new LambdaScriptContext(context), parameters, 0);
		}

		/// <summary>
		/// Evaluates a nested script with the caller's LambdaScriptContext, so Apply bindings stay
		/// visible. Its errors become a ScriptValue, so a failing nested script leaves an exception
		/// value on the outer stack instead of ending the outer walk.
		/// </summary>
		private static ScriptValue __Evaluate(Script script, LambdaScriptContext context, Int32 recursionCount)
		{
			if (script.Instructions.Count == 1)
				return (ScriptValue) script.Instructions[0];

			try
			{
				return __Evaluate(script.Instructions, 0, script.Instructions.Count - 1, context, null, recursionCount);
			}
			catch (ScriptException exception)
			{
				return new ScriptValue(exception);
			}
		}

		/// <summary>
		/// Core evaluator, a postfix stack machine over ScriptValue slots. Binary operators read
		/// stack[sp-1] and stack[sp] and leave one result; ops with inline operands advance
		/// instructionPointer past them. instructions, endInstruction and stack are reassigned when
		/// Apply or a bound identifier splices code in, and a later Return restores the saved outer
		/// stack. The result is the top slot, or null when the stack is empty.
		/// </summary>
		private static ScriptValue __Evaluate(List<Object> instructions, Int32 startInstruction, Int32 endInstruction,
			LambdaScriptContext context, IScriptClosureParameterValues parameters, Int32 recursionCount)
		{
			if (recursionCount > __MaxRecursionCount)
				throw new ScriptException("Cannot evaluate the script. The script is too complex or references itself.");

			var stack = new ScriptValue[__StackSize];
			var stackPointer = -1;

			var instructionPointer = startInstruction;

			while (instructionPointer <= endInstruction)
			{
				var instructionObject = instructions[instructionPointer];
				instructionPointer++;

				if (instructionObject is Op)
				{
					var op = (Op) instructionObject;

					switch (op)
					{
						case Op.Add:
						{
							try
							{
								// A value with no decimal form counts as 0, so 5 plus such a value
								// gives 5. Decimal overflow raises an ArithmeticException, which
								// __Throw turns into a ScriptException naming both operands.
								stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsDecimal() ?? 0M) +
									(stack[stackPointer].AsDecimal() ?? 0M));

								stackPointer--;
							}
							catch (ArithmeticException exception)
							{
								__Throw(exception, op, stack[stackPointer - 1], stack[stackPointer]);
							}

							break;
						}
						case Op.And:
						{
							// Both operands are already on the stack, so nothing short-circuits
							// here; a missing boolean counts as false.
							stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsBool() ?? false) &&
								(stack[stackPointer].AsBool() ?? false));

							stackPointer--;
							break;
						}
						case Op.Apply:
						{
							// Apply has two list operands. The first is evaluated on its own to
							// get the function value, which is used as a lambda or converted
							// through Lambda.Factor, and AlphaRename is applied before binding.
							var applyScheme = (List<Object>) instructions[instructionPointer];
							var applyValue = __Evaluate(applyScheme, 0, applyScheme.Count - 1, context, parameters, recursionCount);

							var applyLambda = (applyValue.IsLambda ? applyValue.AsLambda() : Lambda.Factor(applyValue)).AlphaRename();
							// The renamed identifier is bound to the second operand, an
							// instruction list. When the lambda body reads that identifier, the
							// Identifier case splices those instructions in. Both operands are
							// skipped before splicing, so the copied remainder starts after them.
							context.Add(applyLambda.Identifier, (List<Object>) instructions[instructionPointer + 1]);
							instructionPointer += 2;

							// Splices the lambda body ahead of the remaining instructions, giving
							// it a fresh stack.
							__InsertInstructions(applyLambda.Instructions, ref instructions, ref instructionPointer,
								ref endInstruction, ref stack, ref stackPointer);

							break;
						}
						case Op.Compare:
						{
							// The comparison string operand goes to ScriptValue.Compare and is
							// then skipped.
							stack[stackPointer - 1] = ScriptValue.Compare(stack[stackPointer - 1], stack[stackPointer],
								(String) instructions[instructionPointer]);

							stackPointer--;
							instructionPointer++;
							break;
						}
						case Op.Divide:
						{
							try
							{
								// A zero divisor, including one with no decimal form, gives 0
								// instead of an error: 5 divided by 0 pushes 0.
								var divisor = stack[stackPointer].AsDecimal() ?? 0M;

								if (divisor != 0M)
									stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsDecimal() ?? 0M) / divisor);
								else
									stack[stackPointer - 1] = 0;

								stackPointer--;
							}
							catch (ArithmeticException exception)
							{
								__Throw(exception, op, stack[stackPointer - 1], stack[stackPointer]);
							}

							break;
						}
						case Op.Equals:
						{
							stack[stackPointer - 1] = ScriptValue.Equals(stack[stackPointer - 1], stack[stackPointer]);
							stackPointer--;
							break;
						}
						case Op.Eval:
						{
							// A null top is left in place and the loop moves on, so the Null value
							// stays as the result.
							if (stack[stackPointer].IsNull)
								continue;

							// The top value's string form is parsed and compiled as a new script,
							// and a parse failure becomes a ScriptException quoting the source.
							// The script then runs one level deeper in the same context, and its
							// result replaces the top slot.
							var script = new Script(stack[stackPointer].AsString(), true);

							try
							{
								script.ParseAndCompile();
							}
							catch (InvalidScriptException exception)
							{
								__Throw(exception, op, script.Quote());
							}

							stack[stackPointer] = __Evaluate(script, context, recursionCount + 1);

							break;
						}
						case Op.Function:
						{
							// Function has two operands, the argument count and the
							// ScriptFunction. The arguments are the top parameterCount slots; the
							// pointer moves to the first of them so the result overwrites it, and
							// with zero arguments a new slot is pushed for the result.
							var parameterCount = (Int32) instructions[instructionPointer];
							instructionPointer++;

							var function = (ScriptFunction) instructions[instructionPointer];
							instructionPointer++;

							if (function.BuiltIn != null)
							{
								// Example: with arguments a and b in slots 4 and 5, the pointer
								// goes from 5 to 4. A two-argument built-in reads stack[4] and
								// stack[5] and writes stack[4], leaving slot 5 above the top.
								if (parameterCount == 0)
								{
									stackPointer++;
									if (stackPointer >= stack.Length)
										__ExpandStack(ref stack);
								}
								else
									stackPointer -= (parameterCount - 1);

								switch (function.BuiltIn.Function)
								{
									case BuiltInFunction.DateNow:
									{
										stack[stackPointer] = DateFunctions.Now();

										break;
									}
									case BuiltInFunction.DateToday:
									{
										stack[stackPointer] = DateFunctions.Today();

										break;
									}
									case BuiltInFunction.ExecuteUrl:
									{
										// ExecuteUrl gets a new ScriptFunctionContext built from
										// the evaluation context's configuration and user.
										stack[stackPointer] = TemplateInterpreter.ExecuteUrl(new ScriptFunctionContext(context.Configuration, context.User), stack[stackPointer]);

										break;
									}
									case BuiltInFunction.ListContains:
									{
										stack[stackPointer] = ListFunctions.Contains(stack[stackPointer], stack[stackPointer + 1]);

										break;
									}
									case BuiltInFunction.ListCount:
									{
										stack[stackPointer] = ListFunctions.Count(stack[stackPointer]);

										break;
									}
									case BuiltInFunction.ListIndexOf:
									{
										stack[stackPointer] = ListFunctions.IndexOf(stack[stackPointer], stack[stackPointer + 1]);

										break;
									}
									case BuiltInFunction.ListItemAt:
									{
										stack[stackPointer] = ListFunctions.ItemAt(stack[stackPointer], stack[stackPointer + 1]);

										break;
									}
									case BuiltInFunction.StringLeft:
									{
										stack[stackPointer] = StringFunctions.Left(stack[stackPointer], stack[stackPointer + 1]);

										break;
									}
									case BuiltInFunction.StringLength:
									{
										stack[stackPointer] = StringFunctions.Length(stack[stackPointer]);

										break;
									}
								}
							}
							else
							{
								// Other functions get their arguments copied out, in order, into
								// an array and run through ExecuteFunction.
								var functionScriptParameters = new ScriptValue[parameterCount];

								if (parameterCount == 0)
								{
									stackPointer++;
									if (stackPointer >= stack.Length)
										__ExpandStack(ref stack);
								}
								else
								{
									stackPointer -= (parameterCount - 1);
									Array.Copy(stack, stackPointer, functionScriptParameters, 0, parameterCount);
								}

								stack[stackPointer] = ScriptInterpreter.ExecuteFunction(function, context.Configuration, context.User,
									functionScriptParameters);
							}

							break;
						}
						case Op.Identifier:
						case Op.ReservedIdentifier:
						case Op.UserIdentifier:
						{
							var identifierResult = default(ScriptValue);

							// With no context, every identifier evaluates to Null.
							if (context != null)
							{
								var identifierValue = default(Object);

								if (op == Op.ReservedIdentifier)
									identifierValue = context[(ReservedIdentifier) instructions[instructionPointer]];
								else
									identifierValue = context[((String) instructions[instructionPointer])];

								// The public check runs before the value is evaluated or spliced.
								// A UserIdentifier passes only when it names a Script whose User is
								// set; any other kind of value throws.
								if (op == Op.UserIdentifier)
								{
									if (identifierValue is Script)
									{
										if (((Script) identifierValue).User == null)
											throw new InvalidScriptException("Identifier is not public.");
									}
									else
										throw new InvalidScriptException("Identifier is not public.");
								}

								// Resolution by kind: a ScriptValue is pushed as is; a Script is
								// parsed, compiled and evaluated one level deeper; a closure runs
								// with the current parameters; an instruction list bound by Apply
								// is spliced in; anything else is wrapped in a ScriptValue.
								if (identifierValue is ScriptValue)
									identifierResult = (ScriptValue) identifierValue;
								else if (identifierValue is Script)
								{
									var script = (Script) identifierValue;

									try
									{
										script.ParseAndCompile();
									}
									catch (InvalidScriptException exception)
									{
										__Throw(exception, op, (ScriptValue) ((String) instructions[instructionPointer]),
											(ScriptValue) ((Script) identifierValue).Quote());
									}

									identifierResult = __Evaluate(script, context, recursionCount + 1);
								}
								else if (identifierValue is ScriptClosure)
									identifierResult = ((ScriptClosure) identifierValue).Execute(parameters);
								else if (identifierValue is List<Object>)
								{
									// The operand is skipped first because __InsertInstructions
									// copies the remainder from instructionPointer. continue skips
									// the push below, since the spliced code and its Return push
									// the value.
									instructionPointer++;
									__InsertInstructions((List<Object>) identifierValue, ref instructions,
										ref instructionPointer, ref endInstruction, ref stack, ref stackPointer);

									continue;
								}
								else
									identifierResult = new ScriptValue(identifierValue);
							}
							else
								identifierResult = ScriptValue.Null;

							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							stack[stackPointer] = identifierResult;
							instructionPointer++;

							break;
						}
						case Op.JumpIfTrue:
						{
							// Jumps leave the tested value on the stack. A taken jump searches for
							// the label starting after the label operand; otherwise only the
							// operand is skipped. A missing boolean counts as false, so
							// JumpIfFalse jumps on it.
							if (stack[stackPointer].AsBool() ?? false)
								instructionPointer = __Goto(instructions, instructionPointer + 1, (Int32) instructions[instructionPointer]);
							else
								instructionPointer++;

							break;
						}
						case Op.JumpIfFalse:
						{
							if (!(stack[stackPointer].AsBool() ?? false))
								instructionPointer = __Goto(instructions, instructionPointer + 1, (Int32) instructions[instructionPointer]);
							else
								instructionPointer++;

							break;
						}
						case Op.JumpIfNotEmpty:
						{
							// JumpIfNotEmpty tests the top slot against null, not against an empty
							// string or list.
							if (stack[stackPointer] != null)
								instructionPointer = __Goto(instructions, instructionPointer + 1, (Int32) instructions[instructionPointer]);
							else
								instructionPointer++;

							break;
						}
						case Op.Label:
						{
							instructionPointer++;
							break;
						}
						case Op.ListBegin:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							// This is the sentinel that ListEnd scans down to when it looks for
							// the list start.
							stack[stackPointer] = null;
							break;
						}
						case Op.ListEnd:
						{
							var type = (ScriptType) instructions[instructionPointer];

							var startStackPointer = stackPointer;
							while (stack[startStackPointer] != null)
								startStackPointer--;

							// The item count is stackPointer - startStackPointer. No items gives
							// Null and one item gives that item, each converted unless the type is
							// List; so ListBegin 7 ListEnd with type String gives 7 converted to a
							// String.
							if ((stackPointer - startStackPointer) == 0)
							{
								stack[startStackPointer] = ScriptValue.Null;

								if (type != ScriptType.List)
									stack[startStackPointer] = stack[startStackPointer].ToType(type);
							}
							else if ((stackPointer - startStackPointer) == 1)
							{
								stack[startStackPointer] = stack[stackPointer];

								if (type != ScriptType.List)
									stack[startStackPointer] = stack[startStackPointer].ToType(type);
							}
							else if (type == ScriptType.String)
							{
								// Strings concatenate each item's string form. Two or three items
								// are joined directly and more use a StringBuilder, so the items a
								// and b give ab.
								if ((stackPointer - startStackPointer) == 2)
									stack[startStackPointer] = stack[startStackPointer + 1].AsString() +
										stack[startStackPointer + 2].AsString();
								else if ((stackPointer - startStackPointer) == 3)
									stack[startStackPointer] = stack[startStackPointer + 1].AsString() +
										stack[startStackPointer + 2].AsString() + stack[startStackPointer + 3].AsString();
								else
								{
									var stringBuilder = new StringBuilder();

									for (var itemStackPointer = startStackPointer + 1; itemStackPointer <= stackPointer; itemStackPointer++)
										stringBuilder.Append(stack[itemStackPointer].AsString());

									stack[startStackPointer] = stringBuilder.ToString();
								}
							}
							else if (type == ScriptType.Number)
							{
								try
								{
									// Numbers sum the items, counting values with no decimal form
									// as 0, so 1 and 2 give 3.
									var value = 0M;

									for (var itemStackPointer = startStackPointer + 1; itemStackPointer <= stackPointer; itemStackPointer++)
										value += stack[itemStackPointer].AsDecimal() ?? 0M;

									stack[startStackPointer] = value;
								}
								catch (ArithmeticException exception)
								{
									__Throw(exception, op);
								}
							}
							else
							{
								// Any other type flattens one level: list items are spread in and
								// other values added, so 1 and [2, 3] give [1, 2, 3]. A list value
								// with no list form adds nothing. The result is then converted
								// unless the type is List.
								var items = new List<ScriptValue>();

								for (var itemStackPointer = startStackPointer + 1; itemStackPointer <= stackPointer; itemStackPointer++)
								{
									var value = stack[itemStackPointer];

									if (value.ScriptType == ScriptType.List)
										items.AddRange(value.AsList() ?? new List<ScriptValue>());
									else
										items.Add(value);
								}

								stack[startStackPointer] = items;

								if (type != ScriptType.List)
									stack[startStackPointer] = stack[startStackPointer].ToType(type);
							}

							// The result sits in the sentinel's slot, and everything above it is
							// popped.
							stackPointer = startStackPointer;
							instructionPointer++;

							break;
						}
						case Op.Multiply:
						{
							try
							{
								stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsDecimal() ?? 0M)
									* (stack[stackPointer].AsDecimal() ?? 0M));

								stackPointer--;
							}
							catch (ArithmeticException exception)
							{
								__Throw(exception, op, stack[stackPointer - 1], stack[stackPointer]);
							}

							break;
						}
						case Op.Negate:
						{
							try
							{
								// Negation multiplies by -1, so a value with no decimal form
								// becomes 0.
								stack[stackPointer] = (ScriptValue) ((stack[stackPointer].AsDecimal() ?? 0M) * -1M);
							}
							catch (ArithmeticException exception)
							{
								__Throw(exception, op, stack[stackPointer]);
							}

							break;
						}
						case Op.Not:
						{
							// Not turns a missing boolean into true.
							stack[stackPointer] = (ScriptValue) !(stack[stackPointer].AsBool() ?? false);
							break;
						}
						case Op.Or:
						{
							stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsBool() ?? false) ||
								(stack[stackPointer].AsBool() ?? false));

							stackPointer--;
							break;
						}
						case Op.Parameter:
						{
							// Parameter pushes the closure argument at the operand's index: a
							// ScriptValue as is, a closure run with the same parameters, any other
							// object wrapped. With no parameters it pushes Null.
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							if (parameters != null)
							{
								var parameter = parameters[(Int32) instructions[instructionPointer]];

								if (parameter is ScriptValue)
									stack[stackPointer] = (ScriptValue) parameter;
								else if (parameter is ScriptClosure)
									stack[stackPointer] = ((ScriptClosure) parameter).Execute(parameters);
								else
									stack[stackPointer] = new ScriptValue(parameter);
							}
							else
								stack[stackPointer] = ScriptValue.Null;

							instructionPointer++;

							break;
						}
						case Op.DoubleQuotedIdentifier:
						case Op.DoubleQuotedReservedIdentifier:
						case Op.QuotedIdentifier:
						case Op.QuotedReservedIdentifier:
						case Op.UserQuotedIdentifier:
						case Op.UserDoubleQuotedIdentifier:
						{
							// Quoted identifier forms push a quoted rendering of the resolved
							// value instead of the value itself. Only Op.DoubleQuotedIdentifier
							// passes true to Quote; the reserved and user double-quoted ops take
							// the false path in every branch below.
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							if (context != null)
							{
								var identifierValue = default(Object);

								if (op == Op.QuotedReservedIdentifier || op == Op.DoubleQuotedReservedIdentifier)
									identifierValue = context[(ReservedIdentifier) instructions[instructionPointer]];
								else
									identifierValue = context[((String) instructions[instructionPointer])];

								if ((op == Op.UserQuotedIdentifier || op == Op.UserDoubleQuotedIdentifier) && !(identifierValue is Script && ((Script) identifierValue).User != null))
									throw new InvalidScriptException("Identifier is not public.");

								if (identifierValue is ScriptValue)
									stack[stackPointer] = ((ScriptValue) identifierValue).Quote(op == Op.DoubleQuotedIdentifier);
								else if (identifierValue is Script)
								{
									// For a Script, the double-quoted form quotes its source, and
									// a Script with a User is quoted without evaluation. Otherwise
									// the script is compiled and evaluated one level deeper, and
									// its result is quoted.
									if (op == Op.DoubleQuotedIdentifier)
									{
										try
										{
											stack[stackPointer] = ((Script) identifierValue).Quote(true);
										}
										catch (InvalidScriptException exception)
										{
											__Throw(exception, op, (ScriptValue) ((String) instructions[instructionPointer]),
												(ScriptValue) ((Script) identifierValue).Quote());

											throw;
										}
									}
									else if (((Script) identifierValue).User != null)
										stack[stackPointer] = ((Script) identifierValue).Quote(false);
									else
									{
										var script = (Script) identifierValue;

										try
										{
											script.ParseAndCompile();
										}
										catch (InvalidScriptException exception)
										{
											__Throw(exception, op, (ScriptValue) ((String) instructions[instructionPointer]),
												(ScriptValue) ((Script) identifierValue).Quote());
										}

										stack[stackPointer] = __Evaluate(script, context, recursionCount + 1).Quote(false);
									}
								}
								else if (identifierValue is ScriptClosure)
								{
									// A closure is quoted as is, unless it is single-quoted and
									// holds local identifiers; in that case it runs with the
									// current parameters and its result is quoted.
									if (op == Op.DoubleQuotedIdentifier)
										stack[stackPointer] = ((ScriptClosure) identifierValue).Quote(true);
									else if (!((ScriptClosure) identifierValue).ContainsLocalIdentifiers)
										stack[stackPointer] = ((ScriptClosure) identifierValue).Quote(false);
									else
										stack[stackPointer] = ((ScriptClosure) identifierValue).Execute(parameters).Quote(false);
								}
								else
									stack[stackPointer] = new ScriptValue(identifierValue).Quote(op == Op.DoubleQuotedIdentifier);
							}
							else
								stack[stackPointer] = ScriptValue.Null.Quote(op == Op.DoubleQuotedIdentifier);

							instructionPointer++;
							break;
						}
						case Op.DoubleQuotedParameter:
						case Op.QuotedParameter:
						{
							// Quoted parameter forms mirror the quoted identifiers:
							// DoubleQuotedParameter selects the double-quoted rendering, and a
							// closure is run only when ContainsIdentifiers is set.
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							if (parameters != null)
							{
								var parameter = parameters[(Int32) instructions[instructionPointer]];

								if (parameter is ScriptValue)
									stack[stackPointer] = ((ScriptValue) parameter).Quote(op == Op.DoubleQuotedParameter);
								else if (parameter is ScriptClosure)
								{
									if (op == Op.DoubleQuotedParameter)
										stack[stackPointer] = ((ScriptClosure) parameter).Quote(true);
									else if (!((ScriptClosure) parameter).ContainsIdentifiers)
										stack[stackPointer] = ((ScriptClosure) parameter).Quote(false);
									else
										stack[stackPointer] = ((ScriptClosure) parameter).Execute(parameters).Quote(false);
								}
								else
									stack[stackPointer] = new ScriptValue(parameter).Quote(op == Op.DoubleQuotedParameter);
							}
							else
								stack[stackPointer] = ScriptValue.Null.Quote(op == Op.DoubleQuotedParameter);

							instructionPointer++;

							break;
						}
						case Op.Return:
						{
							// Return ends a spliced block. Its two operands are the outer stack
							// array and stack pointer saved by __InsertInstructions. The inner top
							// value, or null if the inner stack is empty, is pushed onto the
							// restored stack, so the whole splice acts as one push in the outer
							// code.
							var value = stackPointer >= 0 ? stack[stackPointer] : null;

							stack = (ScriptValue[]) instructions[instructionPointer];
							stackPointer = (Int32) instructions[instructionPointer + 1];

							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							stack[stackPointer] = value;
							instructionPointer += 2;

							break;
						}
						case Op.Sequence:
						{
							// Sequence pops a start and an end and pushes every number from start
							// to end inclusive, in steps of 1: 1 and 3 push 1, 2, 3. An end below
							// the start pushes nothing, so the stack shrinks by 2 minus the count
							// pushed.
							var sequenceStart = (stack[stackPointer - 1]).AsDecimal() ?? 0M;
							var sequenceEnd = (stack[stackPointer]).AsDecimal() ?? 0M;

							stackPointer -= 2;

							for (var sequenceValue = sequenceStart; sequenceValue <= sequenceEnd; sequenceValue++)
							{
								stackPointer++;
								if (stackPointer >= stack.Length)
									__ExpandStack(ref stack);

								stack[stackPointer] = sequenceValue;
							}

							break;
						}
						case Op.DoubleQuotedSetting:
						case Op.QuotedSetting:
						case Op.Setting:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							var settingValue = default(ScriptValue);

							if (context != null)
								settingValue = new ScriptValue(context.Configuration.Settings[(String) instructions[instructionPointer]]);
							else
								settingValue = ScriptValue.Null;

							if (op == Op.QuotedSetting)
								settingValue = settingValue.Quote(false);
							else if (op == Op.DoubleQuotedSetting)
								settingValue = settingValue.Quote(true);

							stack[stackPointer] = settingValue;
							instructionPointer++;

							break;
						}
						case Op.Subtract:
						{
							try
							{
								stack[stackPointer - 1] = (ScriptValue) ((stack[stackPointer - 1].AsDecimal() ?? 0M) -
									(stack[stackPointer].AsDecimal() ?? 0M));

								stackPointer--;
							}
							catch (ArithmeticException exception)
							{
								__Throw(exception, op, stack[stackPointer - 1], stack[stackPointer]);
							}

							break;
						}
						case Op.When:
						{
							// When expects [value, condition]. A true condition pops only itself
							// and keeps the value; anything else pops both, so x When false
							// contributes nothing, which drops the item inside a list.
							if (stack[stackPointer].AsBool() ?? false)
								stackPointer--;
							else
								stackPointer -= 2;

							break;
						}
					}
				}
				else if (instructionObject != null)
				{
					// Non-Op, non-null instruction objects are literal ScriptValues and are
					// pushed.
					stackPointer++;
					if (stackPointer >= stack.Length)
						__ExpandStack(ref stack);

					stack[stackPointer] = (ScriptValue) instructionObject;
				}
			}

			// An empty stack gives a null result.
			if (stackPointer < 0)
				return null;

			return stack[stackPointer];
		}

		/// <summary>
		/// Doubles the array and copies the existing slots. The check happens before doubling, so
		/// from 8 the sizes run 8, 16, up to 16384 and then 32768, and expanding a 32768-slot stack
		/// throws.
		/// </summary>
		private static void __ExpandStack(ref String[] stack)
		{
			if (stack.Length > __MaxStackSize)
				throw new ScriptException("Cannot evaluate the script. The script is too complex or references itself.");

			var expandedStack = new String[stack.Length * 2];
			Array.Copy(stack, expandedStack, stack.Length);
			stack = expandedStack;
		}

		/// <summary>
		/// Same growth rule for evaluation stacks.
		/// </summary>
		private static void __ExpandStack(ref ScriptValue[] stack)
		{
			if (stack.Length > __MaxStackSize)
				throw new ScriptException("Cannot evaluate the script. The script is too complex or references itself.");

			var expandedStack = new ScriptValue[stack.Length * 2];
			Array.Copy(stack, expandedStack, stack.Length);
			stack = expandedStack;
		}

		/// <summary>
		/// Same growth rule for the type stacks used by InferType.
		/// </summary>
		private static void __ExpandStack(ref ScriptType[] stack)
		{
			if (stack.Length > __MaxStackSize)
				throw new ScriptException("Cannot evaluate the script. The script is too complex or references itself.");

			var expandedStack = new ScriptType[stack.Length * 2];
			Array.Copy(stack, expandedStack, stack.Length);
			stack = expandedStack;
		}

		/// <summary>
		/// Calls a non-built-in function's method with the arguments arranged for its signature: an
		/// optional leading Configuration or ScriptFunctionContext (Configuration wins when both
		/// flags are set), then the fixed arguments, then, for a variable-count function, one
		/// ScriptValue array holding the rest. Memoized functions go through InvokeMemoized, given
		/// the configuration; the others are invoked as static methods.
		/// </summary>
		internal static ScriptValue ExecuteFunction(ScriptFunction function, Configuration configuration, User user,
			ScriptValue[] scriptParameters)
		{
			try
			{
				// Example: ParameterCount 3 with a variable count and a context parameter, called
				// with 5 arguments, gives 4 method slots. The context goes in slot 0, arguments 0
				// and 1 in slots 1 and 2, and an array of arguments 2, 3 and 4 in slot 3.
				var methodParameters = new Object[function.ParameterCount + (function.ConfigurationParameter || function.ContextParameter ? 1 : 0)];

				if (function.ConfigurationParameter)
					methodParameters[0] = configuration;
				else if (function.ContextParameter)
					methodParameters[0] = new ScriptFunctionContext(configuration, user);

				if (function.ParameterCount > 0)
				{
					Array.Copy(scriptParameters, 0, methodParameters, (function.ConfigurationParameter || function.ContextParameter ? 1 : 0),
						function.ParameterCount - (function.VariableParameterCount ? 1 : 0));

					if (function.VariableParameterCount)
					{
						var methodVariableParameters = new ScriptValue[scriptParameters.Length - function.ParameterCount + 1];
						Array.Copy(scriptParameters, function.ParameterCount - 1, methodVariableParameters, 0, methodVariableParameters.Length);

						methodParameters[methodParameters.Length - 1] = methodVariableParameters;
					}
				}

				var returnValue = default(ScriptValue);

				if (!function.Memoized)
					returnValue = (ScriptValue) function.Method.Invoke(null, methodParameters);
				else
					returnValue = function.InvokeMemoized(configuration, methodParameters);

				return returnValue;
			}
			catch (Exception exception)
			{
				// MethodInfo.Invoke wraps the method's own exception in TargetInvocationException,
				// so it is unwrapped for the type checks below.
				if (exception is TargetInvocationException)
					exception = ((TargetInvocationException) exception).Unwrap();

				// UserException passes through unchanged, and DralenexException is rethrown with a
				// message that names the function and its arguments. Any other error is returned
				// as a ScriptException value rather than thrown.
				if (exception is UserException)
					throw exception;

				// The message lists the method's declared parameter names, including any leading
				// configuration or context parameter. It then lists the argument values,
				// double-quoted and joined with commas and a final and.
				var message = new StringBuilder();
				message.Append("Cannot execute the " + function.Name + "(");

				var functionParameters = function.Method.GetParameters();
				for (var parameterIndex = 0; parameterIndex < functionParameters.Length; parameterIndex++)
				{
					if (parameterIndex > 0)
						message.Append(", ");

					message.Append(functionParameters[parameterIndex].Name);
				}

				message.Append(") function");

				if (scriptParameters.Length > 0)
				{
					message.Append(" with parameters ");

					for (var parameterIndex = 0; parameterIndex < scriptParameters.Length; parameterIndex++)
					{
						if (parameterIndex > 0)
						{
							if (parameterIndex == scriptParameters.Length - 1)
								message.Append(" and ");
							else
								message.Append(", ");
						}

						message.Append(scriptParameters[parameterIndex].Quote(true));
					}
				}

				message.Append(".");

				if (exception is DralenexException)
					throw new DralenexException(null, message.ToString(), exception);

				return new ScriptException(message.ToString(), exception);
			}
		}

		/// <summary>
		/// Forward-only label search. It scans from startInstruction one object at a time for an
		/// Op.Label whose following operand equals label, and returns the index just past that
		/// operand. With no match it returns instructions.Count, which ends the evaluator's loop.
		/// </summary>
		private static Int32 __Goto(List<Object> instructions, Int32 startInstruction, Int32 label)
		{
			var instructionPointer = startInstruction;

			while (instructionPointer < instructions.Count)
			{
				var instructionObject = instructions[instructionPointer];
				instructionPointer++;

				if (instructionObject is Op)
				{
					var op = (Op) instructionObject;

					if (op == Op.Label && ((Int32) instructions[instructionPointer]) == label)
						return instructionPointer + 1;
				}
			}

			return instructions.Count;
		}

		/// <summary>
		/// Predicts the ScriptType of a range without running it, replaying the stack effects with
		/// types in the slots. Jumps and labels are stepped over, so instructions on both sides of
		/// a jump push types. Identifiers are resolved in the context for their type, parameter
		/// types come from parameterTypes by index, and an empty range gives List.
		/// </summary>
		internal static ScriptType InferType(List<Object> instructions, Int32 startInstruction, Int32 endInstruction,
			IScriptContext context, List<ScriptType> parameterTypes)
		{
			var stack = new ScriptType[__StackSize];
			var stackPointer = -1;

			var instructionPointer = startInstruction;

			while (instructionPointer <= endInstruction)
			{
				var instructionObject = instructions[instructionPointer];
				instructionPointer++;

				if (instructionObject is Op)
				{
					var op = (Op) instructionObject;

					switch (op)
					{
						case Op.Add:
						case Op.Divide:
						case Op.Multiply:
						case Op.Subtract:
						{
							// Arithmetic always yields Number, and logic and equality yield
							// Boolean, whatever the operand types.
							stack[stackPointer - 1] = ScriptType.Number;
							stackPointer--;
							break;
						}
						case Op.And:
						case Op.Equals:
						case Op.Or:
						{
							stack[stackPointer - 1] = ScriptType.Boolean;
							stackPointer--;
							break;
						}
						case Op.Apply:
						{
							// Apply skips its two list operands and marks the top slot as List
							// without changing the depth.
							stack[stackPointer] = ScriptType.List;
							instructionPointer += 2;
							break;
						}
						case Op.Compare:
						{
							stack[stackPointer - 1] = ScriptType.Boolean;
							stackPointer--;
							instructionPointer++;
							break;
						}
						case Op.Eval:
						{
							// Eval's result is taken as List.
							stack[stackPointer] = ScriptType.List;
							break;
						}
						case Op.Function:
						{
							var parameterCount = (Int32) instructions[instructionPointer];
							instructionPointer++;

							var function = (ScriptFunction) instructions[instructionPointer];
							instructionPointer++;

							// Argument counting works as in evaluation, and the result slot gets
							// the function's declared ReturnType.
							if (parameterCount == 0)
							{
								stackPointer++;
								if (stackPointer >= stack.Length)
									__ExpandStack(ref stack);
							}
							else
								stackPointer -= (parameterCount - 1);

							stack[stackPointer] = function.ReturnType;

							break;
						}
						case Op.Identifier:
						case Op.ReservedIdentifier:
						case Op.UserIdentifier:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							var identifierType = default(ScriptType);

							if (context != null)
							{
								var identifierValue = default(Object);

								if (op == Op.ReservedIdentifier)
									identifierValue = context[(ReservedIdentifier) instructions[instructionPointer]];
								else
									identifierValue = context[((String) instructions[instructionPointer])];

								if (identifierValue is ScriptValue)
									identifierType = ((ScriptValue) identifierValue).ScriptType;
								else if (identifierValue is Script)
								{
									var script = (Script) identifierValue;

									// A one-instruction Script takes its literal's type; a longer
									// one takes its last instruction object, read as a ScriptType.
									if (script.Instructions.Count == 1)
										identifierType = ((ScriptValue) script.Instructions[0]).ScriptType;
									else
										identifierType = (ScriptType) script.Instructions[script.Instructions.Count - 1];
								}
								else if (identifierValue is ScriptClosure)
									identifierType = ((ScriptClosure) identifierValue).ScriptType;
								else
									identifierType = new ScriptValue(identifierValue).ScriptType;
							}
							else
								identifierType = ScriptValue.Null.ScriptType;

							stack[stackPointer] = identifierType;
							instructionPointer++;

							break;
						}
						case Op.JumpIfTrue:
						case Op.JumpIfFalse:
						case Op.JumpIfNotEmpty:
						{
							instructionPointer++;
							break;
						}
						case Op.Label:
						{
							instructionPointer++;
							break;
						}
						case Op.ListBegin:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							stack[stackPointer] = null;
							break;
						}
						case Op.ListEnd:
						{
							var listType = (ScriptType) instructions[instructionPointer];

							var startStackPointer = stackPointer;
							while (stack[startStackPointer] != null)
								startStackPointer--;

							// An explicit list type wins. A plain List takes Null's type when
							// empty and the item's type for one item. For several items it takes
							// the shared type when all match and List otherwise: [Number, Number]
							// gives Number, [Number, String] gives List.
							if (listType != ScriptType.List)
								stack[startStackPointer] = listType;
							else if ((stackPointer - startStackPointer) == 0)
								stack[startStackPointer] = ScriptValue.Null.ScriptType;
							else if ((stackPointer - startStackPointer) == 1)
								stack[startStackPointer] = stack[stackPointer];
							else
							{
								var valueType = stack[startStackPointer + 1];

								for (var itemStackPointer = startStackPointer + 2; itemStackPointer <= stackPointer; itemStackPointer++)
								{
									if (valueType != stack[itemStackPointer])
									{
										valueType = ScriptType.List;
										break;
									}
								}

								stack[startStackPointer] = valueType;
							}

							stackPointer = startStackPointer;
							instructionPointer++;

							break;
						}
						case Op.Negate:
						{
							stack[stackPointer] = ScriptType.Number;
							break;
						}
						case Op.Not:
						{
							stack[stackPointer] = ScriptType.Boolean;
							break;
						}
						case Op.Parameter:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							var parameterType = default(ScriptType);

							if (parameterTypes != null)
								parameterType = parameterTypes[(Int32) instructions[instructionPointer]];
							else
								parameterType = ScriptValue.Null.ScriptType;

							stack[stackPointer] = parameterType;
							instructionPointer++;

							break;
						}
						case Op.DoubleQuotedIdentifier:
						case Op.DoubleQuotedParameter:
						case Op.DoubleQuotedReservedIdentifier:
						case Op.DoubleQuotedSetting:
						case Op.QuotedIdentifier:
						case Op.QuotedParameter:
						case Op.QuotedReservedIdentifier:
						case Op.QuotedSetting:
						case Op.Setting:
						case Op.UserQuotedIdentifier:
						case Op.UserDoubleQuotedIdentifier:
						{
							stackPointer++;
							if (stackPointer >= stack.Length)
								__ExpandStack(ref stack);

							// Quoted forms and plain Setting all infer as String.
							stack[stackPointer] = ScriptType.String;
							instructionPointer++;

							break;
						}
						case Op.Sequence:
						{
							// Sequence replaces its two bounds with a single List slot.
							stack[stackPointer - 1] = ScriptType.List;
							stackPointer--;
							break;
						}
						case Op.When:
						{
							// When is treated as keeping its value: only the condition slot is
							// popped.
							stackPointer--;
							break;
						}
					}
				}
				else if (instructionObject != null)
				{
					stackPointer++;
					if (stackPointer >= stack.Length)
						__ExpandStack(ref stack);

					stack[stackPointer] = ((ScriptValue) instructionObject).ScriptType;
				}
			}

			if (stackPointer < 0)
				return ScriptType.List;

			return stack[stackPointer];
		}

		/// <summary>
		/// Splices insertInstructions in ahead of the rest of the current range. The new list is
		/// the inserted code, then Op.Return with the current stack array and pointer as operands,
		/// then the instructions from instructionPointer to endInstruction. Execution restarts at 0
		/// on a fresh 8-slot stack. Example: inserting [X, Y] at pointer 4 of a range ending at 5
		/// gives [X, Y, Return, stack, sp, I4, I5].
		/// </summary>
		private static void __InsertInstructions(List<Object> insertInstructions, ref List<Object> instructions, ref Int32 instructionPointer,
			ref Int32 endInstruction, ref ScriptValue[] stack, ref Int32 stackPointer)
		{
			var newInstructions = new List<Object>();
			newInstructions.AddRange(insertInstructions);

			newInstructions.Add(Op.Return);
			// The outer array is stored by reference. The local stack is then pointed at a new
			// array, so the saved one is left untouched until Return restores it, and nested
			// splices each save their own level.
			newInstructions.Add(stack);
			newInstructions.Add(stackPointer);

			newInstructions.AddRange(instructions.GetRange(instructionPointer, endInstruction - instructionPointer + 1));

			instructions = newInstructions;
			instructionPointer = 0;
			endInstruction = newInstructions.Count - 1;

			stack = new ScriptValue[__StackSize];
			stackPointer = -1;
		}

		/// <summary>
		/// Always throws. Builds the text Cannot execute the op operation and, when values are
		/// given, appends their double-quoted forms joined as in a, b and c; systemException
		/// becomes the inner exception.
		/// </summary>
		private static void __Throw(Exception systemException, Op op, params ScriptValue[] parameters)
		{
			var message = new StringBuilder();
			message.Append("Cannot execute the " + op.ToString() + " operation");

			if (parameters.Length > 0)
			{
				message.Append(" with parameters ");

				for (var parameterIndex = 0; parameterIndex < parameters.Length; parameterIndex++)
				{
					if (parameterIndex > 0)
					{
						if (parameterIndex == parameters.Length - 1)
							message.Append(" and ");
						else
							message.Append(", ");
					}

					message.Append(parameters[parameterIndex].Quote(true));
				}
			}

			message.Append(".");

			throw new ScriptException(message.ToString(), systemException);
		}

		/// <summary>
		/// Initial slot count for every stack.
		/// </summary>
		private const Int32 __StackSize = 8;

		/// <summary>
		/// Expansion limit checked by __ExpandStack before doubling; the largest stack reached is
		/// twice this.
		/// </summary>
		private static Int32 __MaxStackSize = 16384;

		/// <summary>
		/// Deepest nesting allowed for scripts reached through identifiers or Eval; Apply and
		/// splices do not add depth.
		/// </summary>
		private static Int32 __MaxRecursionCount = 128;
	}
}
