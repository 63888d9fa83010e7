using Dralenex.System;

namespace Dralenex.Compose.Map
{
   /// <summary>
   /// Marks the templates that give a map its data sets; Compose.Map/DataSets repeats them.
   /// </summary>
   public interface IIteratedDataSetProperties : IIteratedProperties
   {
   }
}
