/*
 * Validate throws a UserException when the new row's named column is null, naming the row and
 * either the custom Message or the column's description.
 */
using System.Text;
using Dralenex.System;

namespace Dralenex.Select.Update.BaseTable.Constraint
{
	/// <summary>
	/// Rejects a row whose named column holds no value. Present's Form.Synchronize writes one for
	/// each key column.
	/// </summary>
	[
		Template("Select.Update.BaseTable.Constraint/NotNull", InterpreterType = typeof(System.DataTemplateInterpreter))
	]
	public class NotNullProperties : ConstraintElementProperties
	{
		[RequiredTemplateAttribute]
		public string Name;

		public override void Validate(object[] oldKeyValues, System.DataCursor newData, UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc)
		{
			if (object.ReferenceEquals(newData, null) || newData[Name] != null) return;

			StringBuilder msg = new StringBuilder();
			// The row number appears only past the first row, and "#,##0" groups thousands, so row
			// 1234 reads " in row 1,234".
			msg.Append("Invalid data" + (newData.RowNumber > 1 ? " in row " + newData.RowNumber.ToString("#,##0") : "") + ". ");
			// Because ?? binds looser than +, a set Message replaces the whole "is required"
			// sentence.
			msg.Append(this.Message ?? GetColumnDescription(baseTable, Name) + " is required.");

			throw new UserException("Constraint", msg.ToString());
		}
	}
}
