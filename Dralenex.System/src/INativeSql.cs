namespace Dralenex.System
{
    public interface INativeSql
    {
		void CopyTable (NativeSqlStatement sql, string existingSchemaName, string existingTableName,
			string newSchemaName, string newTableName);

		void Separator (NativeSqlStatement sql);
	}
}
