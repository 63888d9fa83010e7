// Stands in for ceTe DynamicPDF's Page and its dimensions: elements are placed in points from the
// top-left corner of the body, the page less its margin on every side.
using PdfSharp.Drawing;
using ceTe.DynamicPDF.PageElements;

namespace ceTe.DynamicPDF
{
	public class Page
	{
		private readonly PdfSharp.Pdf.PdfPage _Imported;

		public Page(PageSize size, PageOrientation orientation, float margin)
		{
			float width = 612F, height = size == PageSize.Legal ? 1008F : 792F;
			if (orientation == PageOrientation.Landscape)
			{
				float swap = width; width = height; height = swap;
			}
			Dimensions = new PageDimensions(width, height, margin);
		}

		/// <summary>A page of another PDF, taken as it is (MergeDocument.Append).</summary>
		internal Page(PdfSharp.Pdf.PdfPage imported)
		{
			_Imported = imported;
			Dimensions = new PageDimensions((float)imported.Width.Point, (float)imported.Height.Point, 0F);
		}

		public PageDimensions Dimensions { get; }

		public Group Elements { get; } = new Group();

		internal void Draw(PdfSharp.Pdf.PdfDocument pdf)
		{
			PdfSharp.Pdf.PdfPage pdfPage;
			if (_Imported != null)
			{
				pdfPage = pdf.AddPage(_Imported);
				if (Elements.Count == 0) return;
			}
			else
			{
				pdfPage = pdf.AddPage();
				pdfPage.Width = XUnit.FromPoint(Dimensions.Width);
				pdfPage.Height = XUnit.FromPoint(Dimensions.Height);
			}
			using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Append))
			{
				graphics.TranslateTransform(Dimensions.Margin, Dimensions.Margin);
				Elements.Draw(graphics);
			}
		}
	}

	public sealed class PageDimensions
	{
		internal readonly float Width, Height, Margin;

		internal PageDimensions(float width, float height, float margin)
		{
			Width = width;
			Height = height;
			Margin = margin;
			Body = new PageBody(width - 2 * margin, height - 2 * margin);
		}

		public PageBody Body { get; }
	}

	public sealed class PageBody
	{
		internal PageBody(float width, float height)
		{
			Width = width;
			Height = height;
		}

		public float Width { get; }
		public float Height { get; }
	}
}
