/*
 * Builds syntax-tree nodes with a type name and a source span: terminals get their span and
 * definition text directly, while rules widen their span to cover all their children. Both
 * positions are readonly, so a span is fixed once construction ends.
 */
using System;
using System.Collections.Generic;
using Dralenex.System._Script.Rules;

namespace Dralenex.System._Script {
    internal class ScriptRule : ScriptNode {
        public ScriptRule(string type, List<ScriptNode> childNodes) : base(type, childNodes) {
			ChildNodes = childNodes;
        }

        /// <summary>
        /// Holds the list passed in, not a copy, so nodes added to it later don't widen the span.
        /// </summary>
        public readonly List<ScriptNode> ChildNodes;
    }
}

namespace Dralenex.System._Script {
    internal class ScriptNode {
        public ScriptNode(string type) {
            Type = type;
        }

        public ScriptNode(string type, int startPosition, int endPosition) : this(type) {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        /// <summary>
        /// Widens the span from the field defaults, so children at 3–7 and 5–12 give 3–12. With no
        /// children the span stays int.MaxValue to int.MinValue.
        /// </summary>
        public ScriptNode(string type, List<ScriptNode> childNodes) : this(type) {
            foreach (ScriptNode scriptNode in childNodes) {
                if (scriptNode.StartPosition < StartPosition) {
                    StartPosition = scriptNode.StartPosition;
                }

                if (scriptNode.EndPosition > EndPosition) {
                    EndPosition = scriptNode.EndPosition;
                }
            }
		}

        public readonly string Type;

        public readonly int StartPosition = int.MaxValue;

        public readonly int EndPosition = int.MinValue;
    }
}

namespace Dralenex.System._Script {
    internal class ScriptTerminal : ScriptNode {
        public ScriptTerminal(string type, string definition, int startPosition, int endPosition) : base(type, startPosition, endPosition) {
            Definition = definition;
        }

        public readonly string Definition;
    }
}
