using System.Web;

namespace Dralenex.System
{
	public interface ITemplateContext : IScriptContext, global::System.ICloneable
	{
		object this [string name, bool localOnly]
		{
			get;
		}

		TemplateContextScope BeginScope ();

		HttpBrowserCapabilities Browser
		{
			get;
		}

		HttpContext HttpContext
		{
			get;
		}

		HttpHandler HttpHandler
		{
			get;
		}

		bool IsValueDefined (string name);

		ITemplateContext ParentContext
		{
			get;
		}

		string ResourcePathAndName
		{
			get;
		}

		TemplateStack Stack
		{
			get;
		}

		Url Url
		{
			get;
		}
	}
}
