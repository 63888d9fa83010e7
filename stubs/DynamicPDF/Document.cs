// Stands in for ceTe DynamicPDF's Document: a list of pages drawn into a PDF, here written by PDFsharp.
using System.Collections.Generic;
using System.IO;

namespace ceTe.DynamicPDF
{
	public class Document
	{
		public string Creator;
		public string Title;
		public List<Page> Pages = new List<Page>();

		/// <summary>Writes the PDF to the stream, which needs neither seeking nor reading, and leaves it open.</summary>
		public void Draw(Stream stream)
		{
			byte[] pdf = Draw();
			stream.Write(pdf, 0, pdf.Length);
		}

		public byte[] Draw()
		{
			FontResolver.Install();
			var pdf = new PdfSharp.Pdf.PdfDocument();
			if (Title != null) pdf.Info.Title = Title;
			if (Creator != null) pdf.Info.Creator = Creator;
			foreach (Page page in Pages)
				page.Draw(pdf);
			using (var buffer = new MemoryStream())
			{
				pdf.Save(buffer, false);
				return buffer.ToArray();
			}
		}
	}
}
