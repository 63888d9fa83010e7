/*
 * Groups map data sets so they are produced by iteration; it can nest itself, since it accepts any
 * iterated data set child and is one too.
 */
using Dralenex.System;
using Dralenex.Compose.Map.DataSet;

namespace Dralenex.Compose.Map
{
   [TemplateChildren( typeof( IIteratedDataSetProperties ) )]
   [Template( "Compose.Map/DataSets", InterpreterType = typeof( IteratorInterpreter ) )]
   public class DataSetsProperties : IteratorProperties, IIteratedDataSetProperties
   {
   }
}
