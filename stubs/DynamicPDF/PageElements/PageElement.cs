// Stands in for ceTe DynamicPDF's PageElement, the base of what a page holds.
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF.PageElements
{
	public abstract class PageElement
	{
		/// <summary>Draws onto graphics whose origin is the top-left corner of the page body, in points.</summary>
		internal abstract void Draw(XGraphics graphics);
	}
}
