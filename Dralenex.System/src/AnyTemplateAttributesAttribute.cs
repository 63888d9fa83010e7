namespace Dralenex.System
{
    /// <summary>
    /// Indicates that a <see cref="Template"/> accepts any attributes.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false)]
    public class AnyTemplateAttributesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public AnyTemplateAttributesAttribute()
        {
        }
    }
}
