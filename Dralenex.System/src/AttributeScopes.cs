namespace Dralenex.System
{
  /// <summary>
  /// The scope of a template attribute check (see <see cref="TemplateProperties.Checked.CheckAttribute.Scope"/>).
  /// </summary>
  public enum AttributeScopes
  {
    Instance
  }
}
