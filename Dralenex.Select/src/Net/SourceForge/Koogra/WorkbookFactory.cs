using System.IO;

using GoldParser;

namespace Net.SourceForge.Koogra {
	/// <summary>
	/// Opens Koogra workbooks; the caller picks the reader that fits the file format.
	/// </summary>
	public static class WorkbookFactory {

		/// <summary>
		/// Gets an Excel BIFF reader for the specified file.
		/// </summary>
		/// <param name="path">The local file path for an Excel workbook in BIFF format.</param>
		public static IWorkbook GetExcelBIFFReader(string path) {
			// BIFF is the older binary .xls format.
			return new Net.SourceForge.Koogra.Excel.Workbook(path);
		}
		/// <summary>
		/// Gets an Excel BIFF reader for the specified stream.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> containing an Excel workbook in BIFF format.</param>
		public static IWorkbook GetExcelBIFFReader(Stream stream) {
			return new Net.SourceForge.Koogra.Excel.Workbook(stream);
		}
		/// <summary>
		/// Gets an Excel 2007 reader for the specified stream.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> containing an Excel workbook in Excel 2007 format.</param>
		public static IWorkbook GetExcel2007Reader(Stream stream) {
			// Excel 2007 is the newer zipped XML .xlsx format.
			return new Net.SourceForge.Koogra.Excel2007.Workbook(stream);
		}
		/// <summary>
		/// Gets an Excel 2007 reader for the specified file.
		/// </summary>
		/// <param name="path">The local file path or URL for an Excel workbook in Excel 2007 format.</param>
		public static IWorkbook GetExcel2007Reader(string path) {
			return new Net.SourceForge.Koogra.Excel2007.Workbook(path);
		}
	}
}
