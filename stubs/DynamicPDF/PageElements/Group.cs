// Stands in for ceTe DynamicPDF's Group: page elements drawn in the order they were added.
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF.PageElements
{
	public class Group : PageElement
	{
		private readonly List<PageElement> _Elements = new List<PageElement>();

		public void Add(PageElement element)
		{
			_Elements.Add(element);
		}

		internal int Count
		{
			get { return _Elements.Count; }
		}

		internal override void Draw(XGraphics graphics)
		{
			foreach (PageElement element in _Elements)
				element.Draw(graphics);
		}
	}
}
