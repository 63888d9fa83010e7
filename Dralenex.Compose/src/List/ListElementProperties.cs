/*
 * Describes one entry of a composed list, which may itself hold a nested list of further entries.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.List
{
   public class ListElementProperties : TemplateProperties
   {
      public List<ListElementProperties> Items;
   }
}
