namespace Dralenex.System
{
	internal struct TemplateContextValue
	{
		public string Name;
		public object Value;
		public bool Private;
	}
}
