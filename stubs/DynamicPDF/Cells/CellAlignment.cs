// Part of the stand-in for ceTe DynamicPDF: where a block of text starts inside its box (cell).
namespace ceTe.DynamicPDF.Cells
{
	internal static class CellAlignment
	{
		internal static double Left(double x, double width, double textWidth, TextAlign align)
		{
			return align == TextAlign.Right ? x + width - textWidth : align == TextAlign.Center ? x + (width - textWidth) / 2 : x;
		}

		internal static double Top(double y, double height, double textHeight, VAlign align)
		{
			return align == VAlign.Bottom ? y + height - textHeight : align == VAlign.Center ? y + (height - textHeight) / 2 : y;
		}
	}
}
