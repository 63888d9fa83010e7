// Stands in for ceTe DynamicPDF's Merger.PdfDocument: an existing PDF, opened by PDFsharp for taking its pages.
using System.IO;
using PdfSharp.Pdf.IO;

namespace ceTe.DynamicPDF.Merger
{
	public class PdfDocument
	{
		internal readonly PdfSharp.Pdf.PdfDocument Pdf;

		public PdfDocument(byte[] data)
		{
			Pdf = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Import);
		}
	}
}
