namespace Dralenex.System
{
    public interface IFinalizeDataTemplateProperties
    {
        void Finalize (Template template, ITemplateContext context);
    }
}
