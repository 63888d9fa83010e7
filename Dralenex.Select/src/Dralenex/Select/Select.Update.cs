/*
 * Writes the rows of an earlier query back into one or more database tables in a single
 * transaction, and checks each row against declared constraints. The interpreter takes the
 * "$Query" results from the template context, resolves the named data source and builds the base
 * table definitions from child templates. It then opens a connection and a transaction, hands each
 * table's constraint set the update, table, data context and template context, picks a batch size,
 * and runs a synchronizer per table. For an updated row the constraint set merges the stored row
 * with the new values, then runs the unique, exists and access checks; access checks gather
 * attribute strings from an access table and ask the configured access control whether the user is
 * authorized.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web;
using System.Web.Mail;
using System.Text;
using Dralenex.System;
using static Dralenex.System.Configuration;

namespace Dralenex.Select
{
	/// <summary>
	/// Template bound to "Select/Update"; its BaseTable child templates become the tables written
	/// by the interpreter.
	/// </summary>
	[
		Template("Select/Update"),
		TemplateChildren(typeof(Update.BaseTableProperties))
	]
	public sealed class UpdateProperties : TemplateProperties
	{
		/* ---------------------------------------------------------------------
		 * Fields
		 * ------------------------------------------------------------------ */
		
		[RequiredTemplateAttribute]
		public string DataSource;
		
		/// <summary>
		/// When set, this is copied to the data context's batch size for each table whose
		/// constraint does not reference that table.
		/// </summary>
		[OptionalTemplateAttribute]
		public int? BatchSize;
		
		/// <summary>
		/// Replaced on every Execute call with the interpreted child templates, so values set
		/// beforehand are discarded.
		/// </summary>
		public List<Dralenex.Select.Update.BaseTableProperties> BaseTables;
		
		/* ---------------------------------------------------------------------
		 * Behavior
		 * ------------------------------------------------------------------ */

		public sealed class Interpreter : TemplateInterpreter<UpdateProperties>
		{	
			/// <summary>
			/// Runs the update and returns the same properties object it was given, with BaseTables
			/// filled in.
			/// </summary>
			public override UpdateProperties Execute(Template template, UpdateProperties update, ITemplateContext context)
			{
				// The cast throws InvalidCastException if the "$Query" entry is not a
				// QueryProperties or its Results is not a DataBuffer.
				System.DataBuffer data = (System.DataBuffer)((QueryProperties)context["$Query", true]).Results;
				
				System.DataSource dsource = context.Configuration.DataSources[update.DataSource];
				// A data source name the configuration does not resolve yields null here, which
				// becomes an ApplicationException naming the source.
				if (object.ReferenceEquals(dsource, null))
					throw new ApplicationException("Data source '" + update.DataSource + "' is not defined.");
				
				// Child templates are interpreted before any connection is opened, so errors in
				// them leave the database untouched.
				update.BaseTables = new List<Dralenex.Select.Update.BaseTableProperties>(ExecuteChildren<Dralenex.Select.Update.BaseTableProperties>(template, context));				
				 
				System.DataContext dc = dsource.CreateContext();
				// Disconnect in the outer finally runs whether the transaction commits, rolls back
				// or fails to start.
				dc.Connect();
				try
				{
					// One transaction spans every base table, so a failure on a later table also
					// undoes the writes to earlier ones.
					dc.BeginTransaction();
					try
					{
						foreach (var baseTable in update.BaseTables)
						{
							if (!object.ReferenceEquals(baseTable.Constraint, null))
							{
								// ConstraintProperties.Validate takes only key values and row
								// data, so it reads the update, table, connection and context from
								// these fields.
								baseTable.Constraint.Update = update;
								baseTable.Constraint.BaseTable = baseTable;
								baseTable.Constraint.DataContext = dc;
								baseTable.Constraint.Context = context;
							}
							
							// The batch size is forced to 1 only when a constraint element
							// references this table; a Unique element always does.
							if (!object.ReferenceEquals(baseTable.Constraint, null) && baseTable.Constraint.References(update, baseTable))
							{
								dc.BatchSize = 1;
							}
							else
							{
								// Batch size is reassigned for every table, so a value of 1 forced
								// for one table does not carry over to the next.
								dc.BatchSize = update.BatchSize;
							}
							
							// A new synchronizer is built for each table, and every one of them is
							// handed the full query result buffer.
							BaseTableSynchronizer synchronizer = new BaseTableSynchronizer(baseTable);
							synchronizer.Synchronize(dc, data);
						}
						
						// Commit happens only after every table has synchronized without throwing.
						dc.CommitTransaction();
					}
					catch
					{
						dc.RollbackTransaction();
						// Rethrowing with a bare throw keeps the original exception and stack
						// trace after the rollback.
						throw;
					}
				}
				finally
				{
					dc.Disconnect();
				}

				return update;
			}
		}
	}
}

namespace Dralenex.Select.Update.BaseTable.Constraint
{
	/// <summary>
	/// Base for constraint elements: References returns false and Validate does nothing unless a
	/// subclass overrides them.
	/// </summary>
	public class ConstraintElementProperties : TemplateProperties
	{
		[OptionalTemplateAttribute]
		public string Message;
		
		/// <summary>
		/// Looks up a column case-insensitively and returns its Description, or the name itself
		/// when there is no match or no description; e.g. "cust_id" matching column CUST_ID
		/// described as "Customer" returns "Customer".
		/// </summary>
		public string GetColumnDescription(BaseTableProperties baseTable, string name)
		{
			foreach (var c in baseTable.Columns)
				if (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
					return c.Description ?? name;
			return name;
		}
		
		/// <summary>
		/// A true result makes the interpreter write this table one row per batch.
		/// </summary>
		public virtual bool References(UpdateProperties update, BaseTableProperties baseTable) { return false; }
		
		public virtual void Validate(object[] oldKeyValues, System.DataCursor newData, UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc) { }
	}
	
	[
		Template("Select.Update.BaseTable.Constraint/Unique", InterpreterType = typeof(System.DataTemplateInterpreter)),
		TemplateChildren(typeof(Unique.ColumnProperties))
	]
	public class UniqueProperties : ConstraintElementProperties
	{
		public List<Constraint.Unique.ColumnProperties> Columns;
		
		/// <summary>
		/// Always true because the uniqueness query counts rows in the base table itself.
		/// </summary>
		public override bool References(UpdateProperties update, BaseTableProperties baseTable)
		{
			return true;
		}
		
		/// <summary>
		/// Counts base table rows whose unique columns equal the new values and throws a
		/// UserException if any exist; on update the row being changed is excluded by its key.
		/// </summary>
		public override void Validate(object[] oldKeyValues, System.DataCursor newData, UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc)
		{
			// A null newData is a delete, which cannot break uniqueness.
			if (object.ReferenceEquals(newData, null)) return;

			System.NativeSqlStatement stmt = new System.NativeSqlStatement();
			stmt.Sql(new object[] {"SELECT COUNT(*)"});
		
			stmt.Sql(new object[] {" FROM ", baseTable.Schema != null ? dc.DataSource.DelimitIdentifier(baseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(baseTable.Name)});
			
			string or = " WHERE ";
			foreach (Constraint.Unique.ColumnProperties column in Columns)
			{
				// Each predicate treats two nulls as equal; with columns Code and Region the
				// clause reads WHERE (Code match) AND (Region match).
				stmt.Sql(new object[] {or, "(", dc.DataSource.DelimitIdentifier(column.Name), " = :", column.Name, ": OR (:", column.Name, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"});
				stmt.SetParameter(column.Name, newData[column.Name]);
				or = "   AND ";
			}
			
			// Non-null oldKeyValues marks an update, so the row's own key is excluded from the
			// count; without this an unchanged row would collide with itself.
			if (!object.ReferenceEquals(oldKeyValues, null))
			{
				stmt.Sql(new object[] {"   AND NOT ("});
				
				int i = 0;
				or = null;
				foreach (ColumnProperties column in baseTable.Columns)
				{
					if (column.Key)
					{
						stmt.Sql(new object[] {System.SqlStatement.ContinueLine, or, "(", dc.DataSource.DelimitIdentifier(column.Name), " = :K", i, ": OR (:K", i, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"});
						// Parameters are numbered K0, K1, … in key column order; an empty array
						// takes the key from newData, otherwise it needs at least one entry per
						// key column.
						stmt.SetParameter("K" + i, oldKeyValues.Length > 0 ? oldKeyValues[i] : newData[column.Name]);
						or = " AND ";
						i++;
					}
				}
				
				stmt.Sql(new object[] {System.SqlStatement.ContinueLine, ")"});
			}
			
			int count = 0;
			dc.Execute(stmt, ref count);
			
			// The row number appears only above 1 and is formatted with thousands separators, e.g.
			// row 1200 gives "Invalid data in row 1,200. ".
			if (count > 0)
			{
				StringBuilder msg = new StringBuilder();
				msg.Append("Invalid data" + (newData.RowNumber > 1 ? " in row " + newData.RowNumber.ToString("#,##0") : "") + ". ");
				if (this.Message != null)
				{
					msg.Append(this.Message);
				}
				else
				{
					for (int i = 0; i < this.Columns.Count; i++)
					{
						if (i > 0) msg.Append(", ");
						msg.Append(GetColumnDescription(baseTable, this.Columns[i].Name));
						msg.Append(" '" + new ScriptValue(newData[this.Columns[i].Name]).Quote() + "'");
					}
					msg.Append(" already exists.");
				}
				
				throw new UserException("Constraint", msg.ToString());
			}
		}
	}

	namespace Unique
	{
		/// <summary>
		/// Names one base table column that takes part in a Unique constraint.
		/// </summary>
		[
			Template("Select.Update.BaseTable.Constraint.Unique/Column", InterpreterType = typeof(System.DataTemplateInterpreter))
		]
		public class ColumnProperties : TemplateProperties
		{	
			[RequiredTemplateAttribute]
			public string Name;
		}
	}
	
	/// <summary>
	/// Requires that a row in another table (Schema/Name) matches the new values, in the manner of
	/// a foreign key.
	/// </summary>
	[
		Template("Select.Update.BaseTable.Constraint/Exists", InterpreterType = typeof(System.DataTemplateInterpreter)),
		TemplateChildren(typeof(Exists.ColumnProperties))
	]
	public class ExistsProperties : ConstraintElementProperties
	{
		[OptionalTemplateAttribute]
		public string Schema;
		
		[RequiredTemplateAttribute]
		public string Name;
		
		public List<Dralenex.Select.Update.BaseTable.Constraint.Exists.ColumnProperties> Columns;
		
		/// <summary>
		/// True only when both schema and name match case-insensitively; string.Compare treats two
		/// null schemas as equal.
		/// </summary>
		public override bool References(UpdateProperties update, BaseTableProperties baseTable)
		{
			return string.Compare(baseTable.Schema, this.Schema, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(baseTable.Name, this.Name, StringComparison.OrdinalIgnoreCase) == 0;			
		}
		
		/// <summary>
		/// Throws when no row in the named table matches; deletes (null newData) are not checked.
		/// </summary>
		public override void Validate(object[] oldKeyValues, System.DataCursor newData, UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc)
		{
			if (object.ReferenceEquals(newData, null)) return;

			System.NativeSqlStatement stmt = new System.NativeSqlStatement();
			stmt.Sql(new object[] {"SELECT COUNT(*)"});
		
			stmt.Sql(new object[] {" FROM ", Schema != null ? dc.DataSource.DelimitIdentifier(Schema) + "." : "", dc.DataSource.DelimitIdentifier(Name)});
			
			string or = " WHERE ";
			foreach (Constraint.Exists.ColumnProperties column in Columns)
			{
				// References names the column in the referenced table and Name the base table
				// column; e.g. Name "CustId", References "Id" gives "Id" = :CustId:.
				stmt.Sql(new object[] {or, "(", dc.DataSource.DelimitIdentifier(column.References ?? column.Name), " = :", column.Name, ": OR (:", column.Name, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.References ?? column.Name), " IS NULL))"});				
				stmt.SetParameter(column.Name, newData[column.Name]);
				or = "   AND ";
			}
			
			int count = 0;
			dc.Execute(stmt, ref count);
			
			// Unlike Unique, the failure here is a count of zero.
			if (count == 0)
			{
				StringBuilder msg = new StringBuilder();
				msg.Append("Invalid data" + (newData.RowNumber > 1 ? " in row " + newData.RowNumber.ToString("#,##0") : "") + ". ");
				if (this.Message != null)
				{
					msg.Append(this.Message);
				}
				else
				{
					for (int i = 0; i < this.Columns.Count; i++)
					{
						if (i > 0) msg.Append(", ");
						msg.Append(GetColumnDescription(baseTable, this.Columns[i].Name));
						msg.Append(" '" + new ScriptValue(newData[this.Columns[i].Name]).Quote() + "'");
					}
					msg.Append(" is not valid.");
				}
				
				throw new UserException("Constraint", msg.ToString());
			}
		}		
	}

	namespace Exists
	{
		[
			Template("Select.Update.BaseTable.Constraint.Exists/Column", InterpreterType = typeof(System.DataTemplateInterpreter))
		]
		public class ColumnProperties : TemplateProperties
		{	
			[RequiredTemplateAttribute]
			public string Name;
			
			[OptionalTemplateAttribute]
			public string References;
		}
	}
	
	/// <summary>
	/// The Message attribute is prohibited here; the messages come from the Insert, Update and
	/// Delete children.
	/// </summary>
	[
		Template("Select.Update.BaseTable.Constraint/Access", InterpreterType = typeof(System.DataTemplateInterpreter)),
		ProhibitedTemplateAttributes("Message"),
		TemplateChildren(typeof(Access.AccessElementProperties))
	]
	public class AccessProperties : ConstraintElementProperties
	{
		/// <summary>
		/// Insert, Update and Delete are null when the template omits them, and each null one is
		/// skipped.
		/// </summary>
		public Constraint.Access.InsertProperties Insert;

		public Constraint.Access.UpdateProperties Update;

		public Constraint.Access.DeleteProperties Delete;
		
		/// <summary>
		/// Each of Insert, Update and Delete that is defined is checked here; any of them may be
		/// omitted.
		/// </summary>
		public override bool References(UpdateProperties update, BaseTableProperties baseTable)
		{
			if (!object.ReferenceEquals(Insert, null) && Insert.References(update, baseTable)) return true;
			if (!object.ReferenceEquals(this.Update, null) && this.Update.References(update, baseTable)) return true;
			if (!object.ReferenceEquals(Delete, null) && Delete.References(update, baseTable)) return true;
			return false;
		}
		
		/// <summary>
		/// Dispatch by argument shape: null data with keys is a delete, data without keys an
		/// insert, data with keys an update; when both are null nothing is checked.
		/// </summary>
		public override void Validate(object[] oldKeyValues, System.DataCursor newData, UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc)
		{
			if (object.ReferenceEquals(newData, null) && !object.ReferenceEquals(oldKeyValues, null))
			{
				if (!object.ReferenceEquals(Delete, null)) Delete.Validate(oldKeyValues, newData, update, baseTable, this, context, dc);
				return;
			}
						
			if (!object.ReferenceEquals(newData, null)) // INSERT, UPDATE
			{
				if (object.ReferenceEquals(oldKeyValues, null))
				{
					if (!object.ReferenceEquals(Insert, null)) Insert.Validate(oldKeyValues, newData, update, baseTable, this, context, dc);
				}
				else
				{
					if (!object.ReferenceEquals(this.Update, null)) this.Update.Validate(oldKeyValues, newData, update, baseTable, this, context, dc);
				}
			}
		}
	}
	
	namespace Access
	{
		/// <summary>
		/// Checks that the user may insert a row, using the new values.
		/// </summary>
		[
			Template("Select.Update.BaseTable.Constraint.Access/Insert", InterpreterType = typeof(System.DataTemplateInterpreter)),
			TemplateChildren(typeof(ColumnProperties), typeof(AccessColumnProperties))
		]
		public class InsertProperties : AccessElementProperties
		{
			/// <summary>
			/// When no Message is given, builds one listing the key columns and their new values,
			/// then checks authorization against the new row.
			/// </summary>
			public override void Validate(object[] oldKeyValues, System.DataCursor newData, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, AccessProperties access, ITemplateContext context, System.DataContext dc)
			{
				if (this.Message == null)
				{
					StringBuilder msg = new StringBuilder();
					msg.Append("You are not authorized to set these values for ");
					
					int i = 0;
					foreach (Dralenex.Select.Update.BaseTable.ColumnProperties column in baseTable.Columns)
					{
						if (column.Key)
						{
							if (i > 0) msg.Append(", ");
							
							msg.Append(column.Description ?? column.Name);
							msg.Append(" '" + new ScriptValue(newData[column.Name]).Quote() + "'");
							
							i++;
						}
					}
					msg.Append(".");
					
					// Storing the text in Message means it is built on the first call and reused
					// on later calls.
					this.Message = msg.ToString();
				}
				
				// The access table lookup uses the new row's values.
				base.Validate(newData, update, baseTable, context, dc);
			}
		}
		
		[
			Template("Select.Update.BaseTable.Constraint.Access/Update", InterpreterType = typeof(System.DataTemplateInterpreter)),
			TemplateChildren(typeof(ColumnProperties), typeof(AccessColumnProperties))
		]
		public class UpdateProperties : AccessElementProperties
		{
			/// <summary>
			/// Checks that the user may change a row; when access columns change, it checks the old
			/// row and the new row.
			/// </summary>
			public override void Validate(object[] oldKeyValues, System.DataCursor newData, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, AccessProperties access, ITemplateContext context, System.DataContext dc)
			{
				if (this.Message == null)
				{
					StringBuilder msg = new StringBuilder();
					msg.Append("You are not authorized to set these values for ");
					
					// The text is built from the new row's key values, as in Insert, and kept in
					// Message for later calls.
					int t = 0;
					foreach (Dralenex.Select.Update.BaseTable.ColumnProperties column in baseTable.Columns)
					{
						if (column.Key)
						{
							if (t > 0) msg.Append(", ");
							
							msg.Append(column.Description ?? column.Name);
							msg.Append(" '" + new ScriptValue(newData[column.Name]).Quote() + "'");
							
							t++;
						}
					}
					msg.Append(".");
					
					this.Message = msg.ToString();
				}
				
				// Without an access table name there is nothing to look up, so only the static
				// Attributes decide.
				if (this.Name != null)
				{
					// An empty oldKeyValues array means the key values are taken from the new data.
					if (oldKeyValues.Length == 0)
					{
						// Keys are collected in base table column order, matching the K0, K1, …
						// numbering used in QueryOldAccessData.
						List<object> keys = new List<object>();
						foreach (Dralenex.Select.Update.BaseTable.ColumnProperties column in baseTable.Columns)
							if (column.Key) keys.Add(newData[column.Name]);
						oldKeyValues = keys.ToArray();
					}
					
					// With no key columns the array stays empty and no access check runs at all.
					if (oldKeyValues.Length > 0)
					{
						// Reads the stored values of this element's access columns for the row
						// being updated.
						System.DataCursor oldData = QueryOldAccessData(oldKeyValues, update, baseTable, dc);
					
						// The loop stops at the first access column whose value differs; e.g.
						// Region "East" stored and "West" sent marks the row changed.
						bool columnsChanged = false;
						foreach (ColumnProperties column in this.Columns)
						{
							object oldValue = oldData[column.Name];
							object newValue = newData[column.Name];
							
							// Reference equality when either side is null means null vs null is
							// unchanged and null vs a value is changed.
							if (object.ReferenceEquals(oldValue, null) || object.ReferenceEquals(newValue, null))
							{
								if (!object.ReferenceEquals(newValue, oldValue)) columnsChanged = true;
							}
							else if (oldValue is string || newValue is string)
							{
								// When either side is a string, the configured comparer decides,
								// so a string may compare against a non-string value.
								if (Dralenex.System.Configuration.StringComparer.Equals(newValue, oldValue) == false) columnsChanged = true;
							}
							else
							{
								if (!newValue.Equals(oldValue)) columnsChanged = true;
							}
	
							if (columnsChanged) break;
						}
						
						// A changed access column needs permission on both the old row and the new
						// one, the latter through the Insert element when present.
						if (columnsChanged)
						{
							// Check if the user can edit the old record...
							Validate(oldData, update, baseTable, context, dc);
						
							// Check if the user can enter the new record...
							if (!object.ReferenceEquals(access.Insert, null)) access.Insert.Validate(null, newData, update, baseTable, access, context, dc);
						}
						else
						{
							// Check is the user can edit the record...
							Validate(oldData, update, baseTable, context, dc);
						}
					}
				}
				else
				{
					// No select restrictions, so the user can edit the record...
					Validate(null, update, baseTable, context, dc);
				}
			}
		}
		
		/// <summary>
		/// Checks that the user may delete the row identified by the old key values.
		/// </summary>
		[
			Template("Select.Update.BaseTable.Constraint.Access/Delete", InterpreterType = typeof(System.DataTemplateInterpreter)),
			TemplateChildren(typeof(ColumnProperties), typeof(AccessColumnProperties))
		]
		public class DeleteProperties : AccessElementProperties
		{
			/// <summary>
			/// The message reads oldKeyValues by key position, so the array must hold one entry per
			/// key column.
			/// </summary>
			public override void Validate(object[] oldKeyValues, System.DataCursor newData, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, AccessProperties access, ITemplateContext context, System.DataContext dc)
			{
				if (this.Message == null)
				{
					StringBuilder msg = new StringBuilder();
					msg.Append("You are not authorized to delete ");
					
					int i = 0;
					foreach (Dralenex.Select.Update.BaseTable.ColumnProperties column in baseTable.Columns)
					{
						if (column.Key)
						{
							if (i > 0) msg.Append(", ");

							msg.Append(column.Description ?? column.Name);						
							msg.Append(" '" + new ScriptValue(oldKeyValues[i]).Quote() + "'");
							
							i++;
						}
					}
					msg.Append(".");
					
					this.Message = msg.ToString();
				}
		
				if (this.Name != null)
				{
					// The stored row supplies the values used to look up the access attributes.
					Validate(QueryOldAccessData(oldKeyValues, update, baseTable, dc), update, baseTable, context, dc);
				}
				else
				{
					// No select restrictions, so the user can delete the record...
					Validate(null, update, baseTable, context, dc);
				}
			}
		}

		/// <summary>
		/// Shared base for access elements: the optional access table (Schema/Name), its join
		/// columns, static attribute strings and the message.
		/// </summary>
		public class AccessElementProperties : TemplateProperties
		{
			[OptionalTemplateAttribute]
			public string Schema;
			
			[OptionalTemplateAttribute]
			public string Name;
			
			[OptionalTemplateAttribute]
			public List<string> Attributes;
			
			[OptionalTemplateAttribute]
			public string Message;
			
			public List<ColumnProperties> Columns;
			
			public AccessColumnProperties AccessColumn;
			
			/// <summary>
			/// Selects this element's columns from the base table row whose keys equal
			/// oldKeyValues, and returns a cursor already moved to the first result row.
			/// </summary>
			public System.DataCursor QueryOldAccessData(object[] oldKeyValues, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, System.DataContext dc)
			{
				System.NativeSqlStatement stmt = new System.NativeSqlStatement();
				stmt.Sql(new object[] {"SELECT"});
				
				string comma = " ";
				foreach (ColumnProperties oldColumn in this.Columns)
				{
					// The selected columns are the base table names (Name), not the References
					// names used against the access table.
					stmt.Sql(new object[] {System.SqlStatement.ContinueLine, comma, dc.DataSource.DelimitIdentifier(oldColumn.Name)});
					comma = ", ";
				}
				
				stmt.Sql(new object[] {" FROM ", baseTable.Schema != null ? dc.DataSource.DelimitIdentifier(baseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(baseTable.Name)});
				
				string where = " WHERE ";
					
				int i = 0;
				foreach (Dralenex.Select.Update.BaseTable.ColumnProperties column in baseTable.Columns)
				{
					if (column.Key)
					{
						// Key predicates use the same null-equals-null form and K0, K1, …
						// numbering as the other key lookups.
						stmt.Sql(new object[] {where, "(", dc.DataSource.DelimitIdentifier(column.Name), " = :K", i, ": OR (:K", i, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"});
						stmt.SetParameter("K" + i, oldKeyValues[i]);
						where = " AND ";
						i++;
					}
				}
				
				System.DataBuffer data;
				dc.Execute(stmt, out data);
				System.DataCursor cursor = new System.DataCursor(data);
				cursor.MoveNext();
				return cursor;
			}

			/// <summary>
			/// True when this element's access table is the base table being written, compared
			/// case-insensitively with null schemas equal.
			/// </summary>
			public bool References(Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable)
			{
				return string.Compare(baseTable.Schema, this.Schema, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(baseTable.Name, this.Name, StringComparison.OrdinalIgnoreCase) == 0;			
			}
			
			/// <summary>
			/// No-op default; Insert, Update and Delete override it.
			/// </summary>
			public virtual void Validate(object[] oldKeyValues, System.DataCursor newData, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, AccessProperties access, ITemplateContext context, System.DataContext dc)
			{
			}

			/// <summary>
			/// Collects attribute strings from matching access table rows plus the static
			/// Attributes, then throws a UserException if the access control does not authorize the
			/// current user.
			/// </summary>
			public void Validate(System.DataCursor data, Dralenex.Select.UpdateProperties update, BaseTableProperties baseTable, ITemplateContext context, System.DataContext dc)
			{
				List<string> attributes = new List<string>();
				
				if (this.Name != null)
				{
					// Select restrictions...
					System.NativeSqlStatement stmt = new System.NativeSqlStatement();
					// The access table column read is AccessColumn.References when given, else a
					// column named "Access".
					stmt.Sql(new object[] {"SELECT", dc.DataSource.DelimitIdentifier(this.AccessColumn != null ? this.AccessColumn.References : "Access")});
					
					stmt.Sql(new object[] {" FROM ", Schema != null ? dc.DataSource.DelimitIdentifier(Schema) + "." : "", dc.DataSource.DelimitIdentifier(Name)});
					
					string where = " WHERE ";
					foreach (ColumnProperties column in Columns)
					{
						stmt.Sql(new object[] {where, "(", dc.DataSource.DelimitIdentifier(column.References ?? column.Name), " = :", column.Name, ": OR (:", column.Name, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.References ?? column.Name), " IS NULL))"});
						// Parameter values come from data by base column name, so data must be
						// non-null whenever Name is set.
						stmt.SetParameter(column.Name, data[column.Name]);
						where = "   AND ";
					}

					DbDataReader rd;
					dc.Execute(stmt, out rd);
					try
					{
						while (rd.Read())
						{
							// Every matching row adds the string in its first column, so several
							// rows yield several attributes.
							attributes.Add(rd.GetString(0));
						}
					}
					finally
					{
						// The reader is closed even if reading throws.
						rd.Close();
					}
				}
				
				if (this.Attributes != null)
				{
					// Static attributes are added after the queried ones, so both feed the same
					// authorization call.
					attributes.AddRange(this.Attributes);
				}
				
				// The combined list, the configuration and the current user go to the configured
				// access control.
				if (!context.Configuration.AccessControl.IsAuthorized(context.Configuration, attributes, context.User))
				{
					StringBuilder msg = new StringBuilder();
					// A null data cursor, as with no access table, leaves the row number out of
					// the message.
					msg.Append("Invalid data" + (data != null && data.RowNumber > 1 ? " in row " + data.RowNumber.ToString("#,##0") : "") + ". ");
					if (this.Message != null)
					{
						msg.Append(this.Message);
					}
					else
					{
						msg.Append("You are not authorized.");
					}
					
					throw new UserException("Constraint", msg.ToString());
				}
			}
		}
		
		/// <summary>
		/// Name is the base table column supplying the value; References, when set, is the matching
		/// column in the access table.
		/// </summary>
		[
			Template("Select.Update.BaseTable.Constraint.Access/Column", InterpreterType = typeof(System.DataTemplateInterpreter))
		]
		public class ColumnProperties : TemplateProperties
		{	
			[RequiredTemplateAttribute]
			public string Name;
			
			[OptionalTemplateAttribute]
			public string References;
		}
		
		/// <summary>
		/// Names the access table column whose string values are read as attributes.
		/// </summary>
		[
			Template("Select.Update.BaseTable.Constraint.Access/AccessColumn", InterpreterType = typeof(System.DataTemplateInterpreter))
		]
		public class AccessColumnProperties : TemplateProperties
		{	
			[RequiredTemplateAttribute]
			public string References;
		}
	}
}

namespace Dralenex.Select.Update
{
	/// <summary>
	/// One table to write, with its columns and an optional constraint set.
	/// </summary>
	[
		Template("Select.Update/BaseTable", InterpreterType = typeof(System.DataTemplateInterpreter)),
		TemplateChildren(typeof(BaseTable.ColumnProperties), typeof(BaseTable.ConstraintProperties))
	]
	public sealed class BaseTableProperties : TemplateProperties
	{	
		[OptionalTemplateAttribute]
		public string Schema;
		
		[RequiredTemplateAttribute]
		public string Name;
		
		[OptionalTemplateAttribute]
		public string Action = "InsertUpdateDelete";
		
		[OptionalTemplateAttribute, TemplateDocumentation("A true/false value (default = true) that determines whether leading and trailing spaces are trimmed from text values (ex. Trim=\"N\").")]
		public bool Trim = true;
		
		[OptionalTemplateAttribute]
		public string TimestampColumnName;
		
		[OptionalTemplateAttribute]
		public bool IgnoreDuplicateKeys;
		
		/// <summary>
		/// The order of key columns here sets the K0, K1, … numbering and the order expected in
		/// every oldKeyValues array.
		/// </summary>
		public List<BaseTable.ColumnProperties> Columns;
		
		public BaseTable.ConstraintProperties Constraint;
	}
	
	namespace BaseTable
	{
		[
			Template("Select.Update.BaseTable/Column", InterpreterType = typeof(System.DataTemplateInterpreter))
		]
		public class ColumnProperties : TemplateProperties
		{	
			[RequiredTemplateAttribute]
			public string Name;
			
			[OptionalTemplateAttribute]
			public string Description;
			
			/// <summary>
			/// Key columns identify a row in every WHERE clause built in this file.
			/// </summary>
			[OptionalTemplateAttribute]
			public bool Key;

			[OptionalTemplateAttribute, TemplateDocumentation("A string that specifies the sql transformation to apply to the filter column and value (ex. SqlFilterTransformation=\"UPPER(?)\". Use a '?' to designate where to substitue the column name or value in the sql expression.")]
			public string SqlFilterTransformation;
						
			[OptionalTemplateAttribute]
			public List<string> Filters;
			
			[OptionalTemplateAttribute]
			public bool Updatable = true;
		}
		
		/// <summary>
		/// Groups constraint elements for one base table; the interpreter fills Update, BaseTable,
		/// Context and DataContext before synchronizing.
		/// </summary>
		[
			Template("Select.Update.BaseTable/Constraint", InterpreterType = typeof(System.DataTemplateInterpreter)),
			TemplateChildren(typeof(Constraint.ConstraintElementProperties))
		]
		public class ConstraintProperties : TemplateProperties
		{
			public UpdateProperties Update;
			
			public BaseTableProperties BaseTable;
			
			public ITemplateContext Context;
			
			public System.DataContext DataContext;
		
			public List<Dralenex.Select.Update.BaseTable.Constraint.ConstraintElementProperties> Constraints;
		
			/// <summary>
			/// For an update, builds a full row from the stored row with the new values laid over
			/// it, then runs every constraint element on it.
			/// </summary>
			public void Validate(object[] oldKeyValues, System.DataCursor newData)
			{
				System.DataCursor fullData = null;
				
				if (newData != null)
				{
					// Newly sent data may hold only some columns, so the stored row is read to
					// give constraints a complete row.
					if (oldKeyValues != null) // UPDATE
					{
						System.NativeSqlStatement stmt = new System.NativeSqlStatement();
						stmt.Sql(new object[] {"SELECT *"});
					
						stmt.Sql(new object[] {" FROM ", BaseTable.Schema != null ? DataContext.DataSource.DelimitIdentifier(BaseTable.Schema) + "." : "", DataContext.DataSource.DelimitIdentifier(BaseTable.Name)});
						
						string where = " WHERE ";
						int x = 0;
						foreach (ColumnProperties column in this.BaseTable.Columns)
						{
							if (column.Key)
							{
								stmt.Sql(new object[] {where, "(", DataContext.DataSource.DelimitIdentifier(column.Name), " = :K", x, ": OR (:K", x, ": IS NULL AND ", DataContext.DataSource.DelimitIdentifier(column.Name), " IS NULL))"});
								// An empty oldKeyValues array takes the key values from the new
								// data.
								stmt.SetParameter("K" + x, oldKeyValues.Length > 0 ? oldKeyValues[x] : newData[column.Name]);
								where = " AND ";
								x++;
							}
						}
						
						System.DataBuffer oldData;
						DataContext.Execute(stmt, out oldData);

						// The result is copied into a fresh buffer with the same structure, into
						// which the merged row is loaded.
						System.DataCursor oldDataCursor = new System.DataCursor(oldData);
						oldData = new Dralenex.System.DataBuffer();
						Dralenex.System.DataBuffer.Initializer initializer = (Dralenex.System.DataBuffer.Initializer)oldData.CreateInitializer();
						initializer.BeginLoadData(oldDataCursor.DataBuffer);
					
						object[] row = new object[oldDataCursor.Columns.Count];
						
						int i;
						// If no stored row matches, the loaded row stays all nulls, e.g. [null,
						// null, null] for three columns.
						if (oldDataCursor.RowCount > 0)
						{
							oldDataCursor.MoveNext();
							for (i = 0; i < oldDataCursor.Columns.Count; i++)
							{
								// Columns present in the new data override the stored values; the
								// others keep their stored values.
								if (newData.Columns.IndexOf(oldDataCursor.Columns[i].Name) != -1)
								{
									row[i] = newData[oldDataCursor.Columns[i].Name];
								}
								else
								{
									row[i] = oldDataCursor[i];
								}
							}
						}
						
						initializer.LoadData(row);
						
						initializer.EndLoadData();
						
						// The merged buffer holds exactly one row, and the cursor is moved onto
						// it.
						fullData = new System.DataCursor(oldData);
						fullData.MoveNext();
					}
					else // INSERT
					{
						// An insert already carries the whole row, so newData is used as is.
						fullData = newData;
					}
				}
				
				// Elements run in declaration order; the first that throws stops the rest.
				foreach (var baseTableConstraint in Constraints)
				{
					baseTableConstraint.Validate(oldKeyValues, fullData, this.Update, this.BaseTable, this.Context, this.DataContext);
				}
			}
			
			/// <summary>
			/// True when any element references the given table, which forces single-row batches in
			/// the interpreter.
			/// </summary>
			public bool References(UpdateProperties update, BaseTableProperties baseTable)
			{
				foreach (Constraint.ConstraintElementProperties constraint in Constraints)
				{
					if (constraint.References(update, baseTable)) return true;
				}
				return false;
			}
		}
	}
}
