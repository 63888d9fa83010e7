namespace Dralenex.System
{
    /// <summary>
    /// Contains the documentation of a script function, parameter or return value.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Method | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue)]
    public class ScriptFunctionDocumentationAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the documentation text.
        /// </summary>
        public readonly string Documentation;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="documentation">The documentation text.</param>
        public ScriptFunctionDocumentationAttribute(string documentation)
        {
            // Documentation writes this text into its HTML page without encoding, so markup in it
            // is rendered.
            this.Documentation = documentation;
        }
    }
}
