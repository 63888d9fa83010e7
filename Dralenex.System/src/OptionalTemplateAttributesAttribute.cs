namespace Dralenex.System
{
    /// <summary>
    /// Indicates the optional attributes of a <see cref="Template"/>.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false)]
    public class OptionalTemplateAttributesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the optional attribute names.
        /// </summary>
        public readonly string[] Names;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="names">The optional attribute names.</param>
        public OptionalTemplateAttributesAttribute(params string[] names)
        {
            // Names are stored as passed. With no arguments, params yields an empty array.
            Names = names;
        }
    }
}
