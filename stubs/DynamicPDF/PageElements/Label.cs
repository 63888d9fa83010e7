// Stands in for ceTe DynamicPDF's Label: text in a box, broken at its "\n"s and wrapped at the box
// width, aligned in the box both ways; text taller than the box is not cut.
using PdfSharp.Drawing;
using ceTe.DynamicPDF.Text;

namespace ceTe.DynamicPDF.PageElements
{
	public class Label : PageElement
	{
		private readonly string _Text;
		private readonly float _X, _Y, _Width, _Height;

		public Label(string text, float x, float y, float width, float height)
		{
			_Text = text;
			_X = x;
			_Y = y;
			_Width = width;
			_Height = height;
		}

		public Font Font { get; set; } = FontFamily.Helvetica.Regular;
		public float FontSize { get; set; } = 12F;
		public Color TextColor { get; set; } = RgbColor.Black;
		public TextAlign Align { get; set; } = TextAlign.Left;
		public VAlign VAlign { get; set; } = VAlign.Top;

		internal override void Draw(XGraphics graphics)
		{
			TextLayout.Draw(graphics, _Text, Font, FontSize, TextColor, _X, _Y, _Width, _Height, Align, VAlign);
		}
	}
}
