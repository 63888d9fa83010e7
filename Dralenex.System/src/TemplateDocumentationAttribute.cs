namespace Dralenex.System
{
    /// <summary>
    /// Contains the documentation of a template or template attribute.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Field)]
    public class TemplateDocumentationAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the documentation text.
        /// </summary>
        public readonly string Documentation;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="documentation">The documentation text.</param>
        public TemplateDocumentationAttribute(string documentation)
        {
            // Documentation writes this text into its HTML page without encoding, so markup in it
            // is rendered.
            this.Documentation = documentation;
        }
    }
}
