namespace Dralenex.System
{
    /// <summary>
    /// Marks a field as an optional template attribute.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Field)]
    public class OptionalTemplateAttributeAttribute : global::System.Attribute
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public OptionalTemplateAttributeAttribute()
        {
        }
    }

    /// <summary>
    /// Short form of <see cref="OptionalTemplateAttributeAttribute"/>.
    /// </summary>
    public class OptionalTemplate : OptionalTemplateAttributeAttribute
    {
    }
}
