// Stands in for ceTe DynamicPDF's TextArea, which the callers only measure: GetRequiredHeight measures the wrapped lines with the font's real metrics.
using PdfSharp.Drawing;
using ceTe.DynamicPDF.Text;

namespace ceTe.DynamicPDF.PageElements
{
	public class TextArea
	{
		private readonly string _Text;
		private readonly float _Width, _Height;
		private readonly Font _Font;
		private readonly float _FontSize;

		public TextArea(string text, float x, float y, float width, float height, Font font, float fontSize)
		{
			_Text = text;
			_Width = width;
			_Height = height;
			_Font = font;
			_FontSize = fontSize;
		}

		/// <summary>The height, in the units of the font size, that the text needs at this width.</summary>
		public float GetRequiredHeight()
		{
			XFont font = _Font.ToXFont(_FontSize);
			using (XGraphics measure = XGraphics.CreateMeasureContext(new XSize(_Width, _Height), XGraphicsUnit.Point, XPageDirection.Downwards))
				return (float)(TextLayout.Wrap(measure, _Text, font, _Width).Count * font.GetHeight());
		}
	}
}
