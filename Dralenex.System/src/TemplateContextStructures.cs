namespace Dralenex.System
{
    public delegate void InitializePropertiesField(TemplateProperties properties, Script script, ITemplateContext context);

    public delegate void WriteHttp();
}
