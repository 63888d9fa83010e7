/*
 * Root of a workbook model that exposes its worksheet collection.
 */
namespace Net.SourceForge.Koogra
{
	public interface IWorkbook
	{
		IWorksheets Worksheets { get; }
	}
}
