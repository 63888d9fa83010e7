// Stands in for ceTe DynamicPDF's FontFamily and Font: Helvetica and its four faces, drawn and
// measured through PDFsharp's XFont (served by FontResolver).
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF
{
	public class FontFamily
	{
		private static readonly FontFamily _Helvetica = new FontFamily("Helvetica");

		private FontFamily(string name)
		{
			Regular = new Font(name, XFontStyleEx.Regular);
			Bold = new Font(name, XFontStyleEx.Bold);
			Italic = new Font(name, XFontStyleEx.Italic);
			BoldItalic = new Font(name, XFontStyleEx.BoldItalic);
		}

		public static FontFamily Helvetica
		{
			get { return _Helvetica; }
		}

		public Font Regular { get; }
		public Font Bold { get; }
		public Font Italic { get; }
		public Font BoldItalic { get; }
	}

	public class Font
	{
		private readonly string _Name;
		private readonly XFontStyleEx _Style;

		internal Font(string name, XFontStyleEx style)
		{
			_Name = name;
			_Style = style;
		}

		internal XFont ToXFont(float size)
		{
			FontResolver.Install();
			return new XFont(_Name, size, _Style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
		}
	}
}
