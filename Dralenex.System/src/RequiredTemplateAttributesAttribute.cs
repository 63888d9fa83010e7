namespace Dralenex.System
{
    /// <summary>
    /// Indicates the required attributes of a <see cref="Template"/>.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false)]
    public class RequiredTemplateAttributesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Contains the required attribute names.
        /// </summary>
        public readonly string[] Names;

        /// <summary>
        /// Constructs an instance from the specified parameters.
        /// </summary>
        /// <param name="names">The required attribute names.</param>
        public RequiredTemplateAttributesAttribute(params string[] names)
        {
            // Names are stored as passed. With no arguments, params yields an empty array.
            Names = names;
        }
    }
}
