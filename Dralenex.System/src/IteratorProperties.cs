/*
 * Holds the items an iterator template loops over, the identifiers the item and its index are
 * bound to, and the results gathered from each pass. Enumerating the object yields those results
 * in order.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dralenex.System
{
	public class IteratorProperties : TemplateProperties, IEnumerable<TemplateProperties>
	{
		[OptionalTemplate] public List<string> Items;
		[OptionalTemplate] public Identifier ItemIdentifier;
		[OptionalTemplate] public Identifier IndexIdentifier;
		public List<TemplateProperties> Results;

		public IteratorProperties()
		{
			this.Results = new List<TemplateProperties>();
		}

		public IEnumerator<TemplateProperties> GetEnumerator()
		{
			foreach (TemplateProperties properties in this.Results)
			{
				yield return properties;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
