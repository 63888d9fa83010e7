namespace Dralenex.System
{
    /// <summary>
    /// Marks a field as a required template attribute.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Field)]
    public class RequiredTemplateAttributeAttribute : global::System.Attribute
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public RequiredTemplateAttributeAttribute()
        {
        }
    }

    /// <summary>
    /// Short form of <see cref="RequiredTemplateAttributeAttribute"/>.
    /// </summary>
    public class RequiredTemplate : RequiredTemplateAttributeAttribute
    {
    }
}
