namespace Dralenex.System
{
    /// <summary>
    /// Marks a field as receiving the inner text of a template.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Field)]
    public class TemplateInnerTextAttribute : global::System.Attribute
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public TemplateInnerTextAttribute()
        {
        }
    }
}
