/*
 * Thin typed views over parse-tree nodes: each wrapper holds a ScriptRule and reads its children
 * by position, deciding what each child means from the child count. Expression collapses chains of
 * single-child rules. Parameters and ListElements flatten nested lists of three children into a
 * sequence in source order.
 */
using System.Collections.Generic;

namespace Dralenex.System._Script.Rules {
	internal class Expression : Rule {
		public Expression(ScriptNode scriptNode) : base(scriptNode) {
			// A rule with one child, whose own child has three children, collapses to that
			// three-child rule. A <Value> rule, or one with no children, stops the descent.
			while (ScriptRule.ChildNodes.Count == 1 && ScriptRule.Type != "<Value>") {
				ScriptRule = (ScriptRule) ScriptRule.ChildNodes[0];
			}
		}

		public Expression FirstExpression {
			get {
				return new Expression(FirstChild);
			}
		}

		public Expression LastExpression {
			get {
				return new Expression(LastChild);
			}
		}

		public Expression SecondExpression {
			get {
				return new Expression(SecondChild);
			}
		}

		public Expression ThirdExpression {
			get {
				return new Expression(ThirdChild);
			}
		}
	}

	internal class List : Rule {
		public List(ScriptNode scriptNode) : base(scriptNode) {}
		
		public ListElements Elements {
			get {
				// Child counts select the form. With 3 or 5 children the elements are the second
				// child. With 4 or 6 a leading identifier shifts them to the third, and with 5 or
				// 6 the last child is a type specification terminal.
				if (ChildCount == 3 || ChildCount == 5) {
					return new ListElements(SecondChild);
				}
				
				return new ListElements(ThirdChild);
			}
		}

		public string Identifier {
			get {
				if (ChildCount == 4 || ChildCount == 6) {
					return ((ScriptTerminal) FirstChild).Definition;
				}

				return null;
			}
		}		

		public string TypeSpecification {
			get {
				if (ChildCount == 5 || ChildCount == 6) {
					return ((ScriptTerminal) LastChild).Definition;
				}

				return null;
			}
		}		
	}

	internal class Parameters : Rule, IEnumerable<Expression> {
		public Parameters(ScriptNode scriptNode) : base(scriptNode) {}

		public int Count {
			get {
				int count = 0;
				// Each read of Count walks the entire enumeration again.
				foreach (Expression expression in this) {
					++count;
				}

				return count;
			}
		}

		public IEnumerator<Expression> GetEnumerator() {
			// A three-child node is read as the earlier items, a skipped middle child and the last
			// item. Recursing on the first child before yielding the last keeps source order: a,
			// b, c nests as ((a, b), c) and yields a, b, c. A node with no children yields
			// nothing.
			if (ChildCount > 0) {
				if (ChildCount == 3) {
					foreach (Expression expression in new Parameters(FirstChild)) {
						yield return expression;
					}
				}

				yield return new Expression(LastChild);
			}
		}

		global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}		
	}

	internal class ListElement : Rule {
		public ListElement(ScriptNode scriptNode) : base(scriptNode) {}
		
		public Expression Expression {
			get {
				// With 1 or 3 children the expression comes first, and 3 adds a trailing
				// when-expression. Any other count takes the second child, and WhenExpression is
				// then null.
				if (ChildCount == 1 || ChildCount == 3) {
					return new Expression(FirstChild);
				}
				
				return new Expression(SecondChild);
			}
		}

		public Expression WhenExpression {
			get {
				if (ChildCount == 3) {
					return new Expression(LastChild);
				}

				return null;
			}
		}
	}
	
	internal class ListElements : Rule, IEnumerable<ListElement> {
		public ListElements(ScriptNode scriptNode) : base(scriptNode) {}

		public IEnumerator<ListElement> GetEnumerator() {
			if (ChildCount > 0) {
				// Uses the same flattening as Parameters, yielding ListElement wrappers.
				if (ChildCount == 3) {
					foreach (ListElement listElement in new ListElements(FirstChild)) {
						yield return listElement;
					}
				}

				yield return new ListElement(LastChild);
			}
		}

		global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}		
	}

	internal class Rule {
		public ScriptRule ScriptRule;

		public Rule(ScriptNode scriptNode) {
			// The cast throws InvalidCastException when the node is not a ScriptRule.
			ScriptRule = (ScriptRule) scriptNode;
		}

		public int ChildCount {
			get {
				return ScriptRule.ChildNodes.Count;
			}
		}

		public int EndPosition {
			get {
				return ScriptRule.EndPosition;
			}
		}

		/// <summary>
		/// The positional accessors index ChildNodes without checks, so callers pick them by
		/// ChildCount.
		/// </summary>
		public ScriptNode FirstChild {
			get {
				return ScriptRule.ChildNodes[0];
			}
		}

		public ScriptNode LastChild {
			get {
				return ScriptRule.ChildNodes[ScriptRule.ChildNodes.Count - 1];
			}
		}

		public ScriptNode SecondChild {
			get {
				return ScriptRule.ChildNodes[1];
			}
		}
		
		public int StartPosition {
			get {
				return ScriptRule.StartPosition;
			}
		}

		public ScriptNode ThirdChild {
			get {
				return ScriptRule.ChildNodes[2];
			}
		}	
	}

	internal class Apply : Rule {
		public Apply(ScriptNode scriptNode) : base(scriptNode) {}

		public Expression Expression {
			get {
				// One child is a plain expression. Three children are applicant, middle node and
				// applicand, and each property returns null for the form it does not apply to.
				if (ChildCount == 1) {
					return new Expression(FirstChild);
				}

				return null;
			}
		}

		public Expression Applicand {
			get {
				if (ChildCount == 3) {
					return new Expression(ThirdChild);
				}

				return null;
			}
		}

		public ScriptNode Applicant {
			get {
				if (ChildCount == 3) {
					return FirstChild;
				}

				return null;
			}
		}
	}
}
