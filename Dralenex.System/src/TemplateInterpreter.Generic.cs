/*
 * Runs typed template execution. Prepare sets up the properties, a context scope and tracing, and
 * only when it returns true does the typed Execute overload run on the properties cast to T.
 */
namespace Dralenex.System
{
	public partial class TemplateInterpreter<T> : TemplateInterpreter
		where T : TemplateProperties, new()
	{
		public sealed override TemplateProperties Execute(Template template, ITemplateContext context)
		{
			TemplateProperties properties = null;
			TemplateContextScope scope = null;
			var traced = false;
			try
			{
				if (Prepare(template, context, ref properties, ref scope, ref traced))
					properties = (T)Execute_Execute(template, context, properties);
				return properties;
			}
			finally
			{
				if (traced)
					EndTrace(template);
				if (scope != null)
					scope.Dispose();
			}
		}

		public virtual T Execute(Template template, T properties, ITemplateContext context)
		{
			return properties;
		}

		[DralenexException]
		private TemplateProperties Execute_Execute(Template template, ITemplateContext context, TemplateProperties properties)
		{
			return Execute(template, (T)properties, context);
		}
	}
}
