/*
 * Defines the root template for the Application element, whose interpreter runs its
 * ApplicationElementProperties children inside a new context scope that is disposed once they
 * finish.
 */
using System;
using Dralenex;
using Dralenex.System;

namespace Dralenex.Application
{
  #region ApplicationProperties
  [Template("Application")]
  [TemplateChildren(new Type[] { typeof(ApplicationElementProperties) })]
  public class ApplicationProperties : RootTemplateProperties
  {
    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<ApplicationProperties>
    {
      public override ApplicationProperties Execute(Template template, ApplicationProperties application, ITemplateContext context)
      {
        //Create a scope
        using (TemplateContextScope scope = context.BeginScope())
        {
          //Execute the element's children
          ExecuteChildren<ApplicationElementProperties>(template, context);
        }

        // The properties object is returned as received, since this interpreter sets none of its
        // fields.
        return application;
      }
    }

    #endregion
  }
  #endregion
}
