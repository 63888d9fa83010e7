// Stands in for ceTe DynamicPDF's Merger.MergeDocument: a Document whose pages are those of the PDFs appended to it.
namespace ceTe.DynamicPDF.Merger
{
	public class MergeDocument : Document
	{
		public void Append(PdfDocument document)
		{
			foreach (PdfSharp.Pdf.PdfPage page in document.Pdf.Pages)
				Pages.Add(new Page(page));
		}
	}
}
