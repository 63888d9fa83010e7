/*
 * Base for template results that expose a list of GroupProperties.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.Report
{
   public class GroupElementProperties : TemplateProperties
   {
      public List<GroupProperties> Groups;
   }
}
