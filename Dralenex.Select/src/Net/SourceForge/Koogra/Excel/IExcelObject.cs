/*
 * Implementers give access to the Workbook they belong to.
 */
namespace Net.SourceForge.Koogra.Excel
{
	public interface IExcelObject
	{
		Workbook Workbook { get; }
	}
}
