using System.Collections.Generic;

namespace Dralenex.System
{
    /// <summary>
    /// Represents a reserved identifier with optional property accessors.
    /// </summary>
    public sealed class ReservedIdentifier
    {
        /// <summary>
        /// Contains the name part of the identifier.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Contains the property names following the name part.
        /// </summary>
        public readonly List<string> PropertyNames;

        /// <summary>
        /// Contains the complete identifier.
        /// </summary>
        public readonly string Identifier;

        /// <summary>
        /// Constructs an instance from the specified identifier.
        /// </summary>
        /// <param name="identifier">The complete identifier.</param>
        public ReservedIdentifier(string identifier)
        {
            // For example, "user.Name.Length" gives Name "user" and PropertyNames [Name, Length].
            // With no dot the list is empty, and Evaluate returns the value unchanged.
            string[] parts = identifier.Split('.');

            Name = parts[0];
            PropertyNames = new List<string>();

            for (int i = 1; i < parts.Length; i++)
            {
                PropertyNames.Add(parts[i]);
            }

            this.Identifier = identifier;
        }

        /// <summary>
        /// Evaluates the property names against the specified value.
        /// </summary>
        /// <param name="value">The starting value.</param>
        /// <param name="propertyFunctionsNamespace">The namespace of the property functions, or <c>null</c>.</param>
        /// <param name="context">The script context.</param>
        /// <returns>The resulting <see cref="ScriptValue"/>.</returns>
        public ScriptValue Evaluate(ScriptValue value, string propertyFunctionsNamespace, IScriptContext context)
        {
            ScriptFunction function;

            foreach (string propertyName in PropertyNames)
            {
                // "This" in any case is skipped, so "x.This" evaluates like "x".
                if (propertyName.Equals("This", global::System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (propertyFunctionsNamespace != null)
                {
                    // The specific "<ns>.Get<Property>" function is tried first, then the generic
                    // "<ns>.GetProperty" with the name as second argument. The function's own
                    // namespace carries over to the next property.
                    function = ScriptFunction.GetFunction(propertyFunctionsNamespace + ".Get" + propertyName);

                    if (function != null)
                    {
                        value = ScriptInterpreter.ExecuteFunction(function, context.Configuration, context.User, new ScriptValue[] { value });
                        propertyFunctionsNamespace = function.PropertyFunctionsNamespace;
                        continue;
                    }

                    function = ScriptFunction.GetFunction(propertyFunctionsNamespace + ".GetProperty");

                    if (function != null)
                    {
                        value = ScriptInterpreter.ExecuteFunction(function, context.Configuration, context.User, new ScriptValue[] { value, (ScriptValue)propertyName });
                        propertyFunctionsNamespace = function.PropertyFunctionsNamespace;
                        continue;
                    }
                }

                // With no namespace, or neither function found, the value comes from the context
                // by the full identifier. The remaining properties are then not applied.
                value = new ScriptValue(context[this.Identifier]);
                break;
            }

            return value;
        }
    }
}
