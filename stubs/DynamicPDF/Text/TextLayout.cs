// Part of the stand-in for ceTe DynamicPDF: breaks text into lines (at "\n" and, words whole, at
// the width) and draws them, measured with PDFsharp.
using System.Collections.Generic;
using PdfSharp.Drawing;
using ceTe.DynamicPDF.Cells;

namespace ceTe.DynamicPDF.Text
{
	internal static class TextLayout
	{
		internal static List<string> Wrap(XGraphics graphics, string text, XFont font, double width)
		{
			var lines = new List<string>();
			foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
			{
				string line = null;
				foreach (string word in paragraph.Split(' '))
				{
					string longer = line == null ? word : line + " " + word;
					if (line != null && width > 0 && graphics.MeasureString(longer, font).Width > width)
					{
						lines.Add(line);
						line = word;
					}
					else
						line = longer;
				}
				lines.Add(line);
			}
			return lines;
		}

		internal static void Draw(XGraphics graphics, string text, Font font, float fontSize, Color color, float x, float y, float width, float height, TextAlign align, VAlign valign)
		{
			XFont xFont = (font ?? FontFamily.Helvetica.Regular).ToXFont(fontSize);
			XBrush brush = new XSolidBrush((color ?? RgbColor.Black).ToXColor());
			List<string> lines = Wrap(graphics, text, xFont, width);
			double lineHeight = xFont.GetHeight();
			double top = CellAlignment.Top(y, height, lines.Count * lineHeight, valign);
			foreach (string line in lines)
			{
				if (line.Length > 0)
					graphics.DrawString(line, xFont, brush, CellAlignment.Left(x, width, graphics.MeasureString(line, xFont).Width, align), top, XStringFormats.TopLeft);
				top += lineHeight;
			}
		}
	}
}
