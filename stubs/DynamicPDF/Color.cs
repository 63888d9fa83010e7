// Stands in for ceTe DynamicPDF's Color and RgbColor.
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF
{
	public abstract class Color
	{
		internal abstract XColor ToXColor();
	}

	public class RgbColor : Color
	{
		private readonly byte _Red, _Green, _Blue;

		public RgbColor(byte red, byte green, byte blue)
		{
			_Red = red;
			_Green = green;
			_Blue = blue;
		}

		public static RgbColor Black
		{
			get { return new RgbColor(0, 0, 0); }
		}

		internal override XColor ToXColor()
		{
			return XColor.FromArgb(_Red, _Green, _Blue);
		}
	}
}
