// Stands in for ceTe DynamicPDF's PageSize, PageOrientation, LineStyle, TextAlign and VAlign.
namespace ceTe.DynamicPDF
{
	/// <summary>Letter is 612 x 792 points, Legal 612 x 1008, both portrait.</summary>
	public enum PageSize { Letter, Legal }

	public enum PageOrientation { Portrait, Landscape }

	public enum LineStyle { Solid, Dash, Dots }

	public enum TextAlign { Left, Center, Right }

	public enum VAlign { Top, Center, Bottom }
}
