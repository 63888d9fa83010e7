/*
 * Executes a Synchronize template. It opens a plain-text HTTP response, calls
 * DataGovernor.Disable, and runs the Query child inside a scope that exposes this template and
 * interpreter as "$SynchronizeTemplate" and "$SynchronizeInterpreter".
 */
using System;
using Dralenex;
using Dralenex.System;

namespace Dralenex.Select
{
	[TemplateChildren(new Type[] { typeof(QueryProperties), typeof(UpdateProperties) })]
	[Template("Synchronize")]
	public sealed class SynchronizeProperties : RootTemplateProperties
	{
		public sealed class SynchronizeInterpreter : TemplateInterpreter<SynchronizeProperties>
		{
			public override SynchronizeProperties Execute(Template template, SynchronizeProperties synchronize, ITemplateContext context)
			{
				synchronize.Http = new HttpTextWriter(context.HttpContext, "text/plain");
				
				DataGovernor.Disable();
				
				using (var scope = context.BeginScope())
				{
					scope["$SynchronizeTemplate", true] = template;
					scope["$SynchronizeInterpreter", true] = this;
					
					ExecuteChild<QueryProperties>(template, context);
				}
				
				return synchronize;
			}
		}
	}
}
