/*
 * Base for template results that carry a list of DataSetProperties, such as those
 * DataSetsProperties collects.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Compose.Report
{
   public class DataSetElementProperties : TemplateProperties
   {
      public List<DataSetProperties> DataSets;
   }
}
