// Stands in for ceTe DynamicPDF's Line: a stroke between two points, width in points.
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF.PageElements
{
	public class Line : PageElement
	{
		private readonly float _X1, _Y1, _X2, _Y2, _Width;
		private readonly Color _Color;
		private readonly LineStyle _Style;

		public Line(float x1, float y1, float x2, float y2, float width)
			: this(x1, y1, x2, y2, width, RgbColor.Black, LineStyle.Solid)
		{
		}

		public Line(float x1, float y1, float x2, float y2, float width, Color color, LineStyle style)
		{
			_X1 = x1;
			_Y1 = y1;
			_X2 = x2;
			_Y2 = y2;
			_Width = width;
			_Color = color;
			_Style = style;
		}

		internal override void Draw(XGraphics graphics)
		{
			var pen = new XPen((_Color ?? RgbColor.Black).ToXColor(), _Width);
			// Styles but Dash and Dots draw solid here; DynamicPDF draws each style's own pattern.
			pen.DashStyle = _Style == LineStyle.Dash ? XDashStyle.Dash : _Style == LineStyle.Dots ? XDashStyle.Dot : XDashStyle.Solid;
			graphics.DrawLine(pen, _X1, _Y1, _X2, _Y2);
		}
	}
}
