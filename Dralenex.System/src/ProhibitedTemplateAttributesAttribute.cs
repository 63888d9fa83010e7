namespace Dralenex.System
{
    /// <summary>
    /// Indicates the prohibited attributes of a <see cref="Template"/>.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false)]
    public class ProhibitedTemplateAttributesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the prohibited attribute names.
        /// </summary>
        public readonly string[] Names;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="names">The prohibited attribute names.</param>
        public ProhibitedTemplateAttributesAttribute(params string[] names)
        {
            // Names are stored as passed. With no arguments, params yields an empty array.
            Names = names;
        }
    }
}
