using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Dralenex.System
{
	public interface ITemplateInterpreter
	{
        TemplateProperties Execute (Template template, ITemplateContext context);

        IEnumerable <string> Extensions
		{
			get;
		}

        void InitializeContext (TemplateHttpHandler handler, TemplateContextScope scope,
            NameValueCollection queryString, NameValueCollection form, HttpFileCollection files, User user);
	}
}
