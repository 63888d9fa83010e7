/*
 * Brings one database table in line with a buffer of new rows. Synchronize wraps the buffer in a
 * cursor. Compare then reads the table's current rows through QueryOldData and sorts the
 * differences into insert, update, delete and replace lists. One timestamp is taken, and the lists
 * run as batched statements in the order deletes, updates, inserts, replaces. Each statement gets
 * a nested parameter provider that turns a parameter name into a value for one list entry, moving
 * the shared new-data cursor to that entry's row as it goes. Which lists get filled depends on the
 * table's Action text, its key and updatable column flags, and IgnoreDuplicateKeys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Dralenex.System;
using static Dralenex.System.Configuration;
using Dralenex.Select;
using Dralenex.Select.Util;
using Dralenex.Select.Update;
using BaseTable = Dralenex.Select.Update.BaseTable;

namespace Dralenex.Select
{
    /// <summary>
    /// Holds the table description for its whole life, while the timestamp field is set again on
    /// every Synchronize call and read by the providers built during that call.
    /// </summary>
    public sealed class BaseTableSynchronizer
    {
        /// <summary>
        /// Names a row of the new data, by its row number in the cursor, to be inserted.
        /// </summary>
        private struct Insert
        {
            public Int32 RowNumber;

            public Insert(Int32 rowNumber)
            {
                this.RowNumber = rowNumber;
            }
        }

        /// <summary>
        /// A matched row whose updatable columns differ; ColumnNumbers are positions in the new
        /// cursor, and ExecuteUpdates treats an array of length one differently from a longer one.
        /// </summary>
        private struct Update
        {
            public Int32 RowNumber;
            public Int32[] ColumnNumbers;

            public Update(Int32 rowNumber, Int32[] columnNumbers)
            {
                this.RowNumber = rowNumber;
                this.ColumnNumbers = columnNumbers;
            }
        }

        /// <summary>
        /// Key values of an old row, in the order key columns appear in the table's column list;
        /// the delete and replace statements index into this array by that same order.
        /// </summary>
        private struct Delete
        {
            public Object[] KeyValues;

            public Delete(Object[] keyValues)
            {
                this.KeyValues = keyValues;
            }
        }

        /// <summary>
        /// Merges one delete with one insert: the old row's key values pick the row to overwrite
        /// and RowNumber supplies the new values.
        /// </summary>
        private struct Replace
        {
            public Object[] KeyValues;
            public Int32 RowNumber;

            public Replace (Object[] keyValues, Int32 rowNumber)
            {
                this.KeyValues = keyValues;
                this.RowNumber = rowNumber;
            }
        }

        /// <summary>
        /// Supplies values for the INSERT built by ExecuteInserts: the name T yields the shared
        /// timestamp, and any other name, such as P3, is read as a column position in the new
        /// cursor once the leading letter is dropped.
        /// </summary>
        private class InsertParameterProvider : ISqlParameterProvider, ISqlParameterValidator
        {
            private DataCursor _SourceDataCursor;
            List<Insert> _Inserts;
            BaseTable.ConstraintProperties _Constraint;
            DateTime _Timestamp;

            public InsertParameterProvider
            (
                DataCursor sourceDataCursor,
                List<Insert> inserts,
                BaseTable.ConstraintProperties constraint,
                DateTime timestamp
            )
            {
                _SourceDataCursor = sourceDataCursor;
                _Inserts = inserts;
                _Constraint = constraint;
                _Timestamp = timestamp;
            }

            public DbType? GetParameterType(String name)
            {
                // Types come from the cursor's column definitions, not from any row's values, so
                // every parameter set shares one type per column.
                if (name == "T")
                    return DbType.DateTime;
                else
                    return SqlStatement.ConvertDataTypeToDbType(_SourceDataCursor.Columns[Convert.ToInt32(name.Substring(1))].Type);
            }

            public Object GetParameterValue(String name, Int32 parameterSetIndex)
            {
                if (name == "T")
                    return _Timestamp;
                // Reading a value moves the shared cursor to the row of that parameter set, so any
                // later read of the cursor sees this row.
                _SourceDataCursor.RowNumber = _Inserts[parameterSetIndex].RowNumber;
                return _SourceDataCursor[Convert.ToInt32(name.Substring(1))];
            }

            /// <summary>
            /// Each queued insert is one parameter set.
            /// </summary>
            public Int32 ParameterSetCount { get { return _Inserts.Count; } }

            /// <summary>
            /// Positions the cursor on the row before validating, because the constraint reads the
            /// new values from the cursor; the key array is passed as null since an inserted row
            /// has no old keys.
            /// </summary>
            public void Validate(Int32 parameterSetIndex)
            {
                if (_Constraint != null)
                {
                    _SourceDataCursor.RowNumber = _Inserts[parameterSetIndex].RowNumber;
                    _Constraint.Validate(null, _SourceDataCursor);
                }
            }
        }

        /// <summary>
        /// Same naming as the insert provider, but one parameter set per Update entry; the
        /// statement text decides which columns are written, so a provider built for one column
        /// still answers for any P name it is asked about.
        /// </summary>
        private class UpdateParameterProvider : ISqlParameterProvider, ISqlParameterValidator
        {
            private DataCursor _SourceDataCursor;
            List<Update> _Updates;
            BaseTable.ConstraintProperties _Constraint;
            DateTime _Timestamp;

            public UpdateParameterProvider
            (
                DataCursor sourceDataCursor,
                List<Update> updates,
                BaseTable.ConstraintProperties constraint,
                DateTime timestamp
            )
            {
                _SourceDataCursor = sourceDataCursor;
                _Updates = updates;
                _Constraint = constraint;
                _Timestamp = timestamp;
            }

            public DbType? GetParameterType(String name)
            {
                if (name == "T")
                    return DbType.DateTime;
                else
                    return SqlStatement.ConvertDataTypeToDbType(_SourceDataCursor.Columns[Convert.ToInt32(name.Substring(1))].Type);
            }

            public Object GetParameterValue(String name, Int32 parameterSetIndex)
            {
                if (name == "T")
                    return _Timestamp;
                _SourceDataCursor.RowNumber = _Updates[parameterSetIndex].RowNumber;
                return _SourceDataCursor[Convert.ToInt32(name.Substring(1))];
            }

            public Int32 ParameterSetCount { get { return _Updates.Count; } }

            /// <summary>
            /// The constraint receives an empty key array here, unlike the null passed for inserts,
            /// together with the cursor on the updated row.
            /// </summary>
            public void Validate(Int32 parameterSetIndex)
            {
                if (_Constraint != null)
                {
                    _SourceDataCursor.RowNumber = _Updates[parameterSetIndex].RowNumber;
                    _Constraint.Validate(new Object[0], _SourceDataCursor);
                }
            }
        }

        /// <summary>
        /// Serves deletes from stored key arrays only, with no cursor: the number after the first
        /// letter of the name is the key's position among key columns, so P1 is the second key
        /// column.
        /// </summary>
        private class DeleteParameterProvider : ISqlParameterProvider, ISqlParameterValidator
        {
            List<Delete> _Deletes;
            BaseTable.ConstraintProperties _Constraint;

            public DeleteParameterProvider
            (
                List<Delete> deletes,
                BaseTable.ConstraintProperties constraint
            )
            {
                _Deletes = deletes;
                _Constraint = constraint;
            }

            /// <summary>
            /// With no deletes there is no value to infer from, so the type is left null; otherwise
            /// it is inferred from the first delete's value for that key.
            /// </summary>
            public DbType? GetParameterType(String name)
            {
                if (_Deletes.Count > 0)
                    return SqlStatement.ConvertTypeToDbType(GetParameterValue(name, 0));
                else
                    return null;
            }

            public Object GetParameterValue(String name, Int32 parameterSetIndex)
            {
                return _Deletes[parameterSetIndex].KeyValues[Convert.ToInt32(name.Substring(1))];
            }

            public Int32 ParameterSetCount { get { return _Deletes.Count; } }

            /// <summary>
            /// Old key values go to the constraint with no cursor, since a deleted row has no new
            /// values.
            /// </summary>
            public void Validate(Int32 parameterSetIndex)
            {
                if (_Constraint != null)
                {
                    _Constraint.Validate(_Deletes[parameterSetIndex].KeyValues, null);
                }
            }
        }

        /// <summary>
        /// Combines both sources: T is the timestamp, names starting with P read the new row from
        /// the cursor by column position, and any other name, the K names of ExecuteReplaces,
        /// indexes the old key values.
        /// </summary>
        private class ReplaceParameterProvider : ISqlParameterProvider, ISqlParameterValidator
        {
            private DataCursor _SourceDataCursor;
            List<Replace> _Replaces;
            BaseTable.ConstraintProperties _Constraint;
            DateTime _Timestamp;

            public ReplaceParameterProvider
            (
                DataCursor sourceDataCursor,
                List<Replace> replaces,
                BaseTable.ConstraintProperties constraint,
                DateTime timestamp
            )
            {
                _SourceDataCursor = sourceDataCursor;
                _Replaces = replaces;
                _Constraint = constraint;
                _Timestamp = timestamp;
            }

            /// <summary>
            /// P parameters take their type from the cursor's column definition, K parameters from
            /// the first replace's key value.
            /// </summary>
            public DbType? GetParameterType(String name)
            {
                if (name == "T")
                    return DbType.DateTime;
                else if (name.StartsWith("P"))
                    return SqlStatement.ConvertDataTypeToDbType(_SourceDataCursor.Columns[Convert.ToInt32(name.Substring(1))].Type);
                else
                    return SqlStatement.ConvertTypeToDbType(GetParameterValue(name, 0));
            }

            public Object GetParameterValue(String name, Int32 parameterSetIndex)
            {
                if (name == "T")
                    return _Timestamp;
                else if (name.StartsWith("P"))
                {
                    _SourceDataCursor.RowNumber = _Replaces[parameterSetIndex].RowNumber;
                    return _SourceDataCursor[Convert.ToInt32(name.Substring(1))];
                }
                else
                    return _Replaces[parameterSetIndex].KeyValues[Convert.ToInt32(name.Substring(1))];
            }

            public Int32 ParameterSetCount { get { return _Replaces.Count; } }

            /// <summary>
            /// Gets both the old keys and the cursor positioned on the replacing row.
            /// </summary>
            public void Validate(Int32 parameterSetIndex)
            {
                if (_Constraint != null)
                {
                    _SourceDataCursor.RowNumber = _Replaces[parameterSetIndex].RowNumber;
                    _Constraint.Validate(_Replaces[parameterSetIndex].KeyValues, _SourceDataCursor);
                }
            }
        }

        /// <summary>
        /// Table description: name, optional schema, column flags, Action text, filters, constraint
        /// and timestamp column.
        /// </summary>
        private BaseTableProperties _BaseTable;

        /// <summary>
        /// Taken once per Synchronize after the comparison, so every row written in one call
        /// carries the same value.
        /// </summary>
        private DateTime _Timestamp;

        public BaseTableSynchronizer(BaseTableProperties baseTable)
        {
            _BaseTable = baseTable;
        }

        /// <summary>
        /// Fills the four lists and returns a count. In Insert/Update/Delete mode the count is old
        /// rows read plus inserts queued. In Append mode it is the new row count. In Replace mode
        /// it is old rows plus new rows.
        /// </summary>
        private Int32 Compare
        (
            DataContext dc,
            DataCursor newDataCursor,
            out List<Insert> inserts,
            out List<Update> updates,
            out List<Delete> deletes,
            out List<Replace> replaces
        )
        {
            Int32 rowCount;

            rowCount = 0;

            inserts = new List<Insert>();
            updates = new List<Update>();
            deletes = new List<Delete>();
            replaces = new List<Replace>();

            // Insert, Update and Delete are matched as substrings, so one Action such as
            // InsertUpdate turns on several of them, while Append and Replace must be the whole
            // Action text; an Action matching none leaves all lists empty.
            Boolean insert = _BaseTable.Action.IndexOf("Insert", StringComparison.OrdinalIgnoreCase) != -1;
            Boolean update = _BaseTable.Action.IndexOf("Update", StringComparison.OrdinalIgnoreCase) != -1;
            Boolean delete = _BaseTable.Action.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) != -1;
            Boolean append = _BaseTable.Action.Equals("Append", StringComparison.OrdinalIgnoreCase);
            Boolean replace = _BaseTable.Action.Equals("Replace", StringComparison.OrdinalIgnoreCase);
            
            if (insert || update || delete)
            {
                // The old-data reader is disposed when this block ends.
                using (DbDataReader oldDataReader = QueryOldData(dc))
                {
                    List<String> keyColumnNames;
                    List<Int32> oldKeyColumnNumbers;
                    List<Int32> newUpdatableColumnNumbers;
                    List<Int32> oldUpdatableColumnNumbers;

                    keyColumnNames = new List<String>();
                    oldKeyColumnNumbers = new List<Int32>();
                    newUpdatableColumnNumbers = new List<Int32>();
                    oldUpdatableColumnNumbers = new List<Int32>();

                    // Key columns are recorded by name for the index and by ordinal in the old
                    // reader; a column marked both key and updatable counts only as key, so it is
                    // never compared or set.
                    foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
                        if (column.Key)
                        {
                            keyColumnNames.Add(column.Name);
                            oldKeyColumnNumbers.Add(oldDataReader.GetOrdinal(column.Name));
                        }
                        else if (column.Updatable)
                        {
                            newUpdatableColumnNumbers.Add(newDataCursor.Columns.IndexOf(column.Name));
                            oldUpdatableColumnNumbers.Add(oldDataReader.GetOrdinal(column.Name));
                        }

                    // Indexes the new rows on the key columns so Seek can find the new row for
                    // each old row and leave the cursor on it.
                    newDataCursor.DataIndex = new DataIndex(newDataCursor.DataBuffer, true, false, true, keyColumnNames.ToArray());

                    BitArray rowsUpdated;

                    // One bit per new row, set when an old row with the same key was found; rows
                    // left unset are the insert candidates.
                    rowsUpdated = new BitArray(newDataCursor.RowCount);

                    while (oldDataReader.Read())
                    {
                        Object[] oldRow;
                        Object[] keyValues;
                        Int32 i;

                        // Each old row passes through the data source's NormalizeRow with the
                        // table's Trim setting before its keys and values are read.
                        oldRow = dc.DataSource.NormalizeRow(oldDataReader, _BaseTable.Trim);

                        keyValues = new Object[oldKeyColumnNumbers.Count];

                        for (i = 0; i < oldKeyColumnNumbers.Count; i++)
                            keyValues[i] = oldRow[oldKeyColumnNumbers[i]];

                        // A hit leaves the cursor on the matching new row, which the update
                        // comparison and the rowsUpdated bit both rely on.
                        if (newDataCursor.Seek(keyValues))
                        {
                            if (update)
                            {
                                List<Int32> changedColumnNumbers;

                                changedColumnNumbers = new List<Int32>();

                                for (i = 0; i < newUpdatableColumnNumbers.Count; i++)
                                {
                                    Object oldValue;
                                    Object newValue;

                                    oldValue = oldRow[oldUpdatableColumnNumbers[i]];
                                    newValue = newDataCursor[newUpdatableColumnNumbers[i]];

                                    // Both null counts as unchanged, because the reference
                                    // comparison is then false; exactly one null counts as a
                                    // change.
                                    if (oldValue == null || newValue == null)
                                    {
                                        if (newValue != oldValue)
                                            changedColumnNumbers.Add(newUpdatableColumnNumbers[i]);
                                    }
                                    else if (oldValue is String || newValue is String)
                                    {
                                        // If either side is a string, the configured string
                                        // comparer decides, so differences it treats as equal are
                                        // not written.
                                        if (!Dralenex.System.Configuration.StringComparer.Equals(newValue, oldValue))
                                            changedColumnNumbers.Add(newUpdatableColumnNumbers[i]);
                                    }
                                    else
                                    {
                                        // Other values use the new value's Equals.
                                        if (!newValue.Equals(oldValue))
                                            changedColumnNumbers.Add(newUpdatableColumnNumbers[i]);
                                    }
                                }

                                // A matched row with no differing column produces no update.
                                if (changedColumnNumbers.Count > 0)
                                    updates.Add(new Update(newDataCursor.RowNumber, changedColumnNumbers.ToArray()));
                            }

                            // Marked even when updates are off, so matched rows are never
                            // inserted.
                            rowsUpdated[newDataCursor.RowNumber] = true;
                        }
                        else
                        {
                            // Old rows with no new counterpart are deleted only if Delete is in
                            // the Action; otherwise they stay.
                            if (delete)
                                deletes.Add(new Delete(keyValues));
                        }

                        rowCount++;
                    }

                    if (insert)
                    {
                        for (Int32 i = 0; i < rowsUpdated.Count; i++)
                        {
                            if (!rowsUpdated[i])
                            {
                                Boolean skip;

                                skip = false;

                                // Several new rows may share a key. Seeking row i's own key moves
                                // the cursor to the row the index resolves that key to, and if
                                // that is another row, row i is skipped. For example, if rows 4
                                // and 7 share a key and Seek lands on row 4, row 7 is not
                                // inserted. When that key matched an old row, the row Seek found
                                // is already marked, so no row with that key is inserted.
                                if (_BaseTable.IgnoreDuplicateKeys)
                                {
                                    Object[] keyValues;

                                    newDataCursor.RowNumber = i;

                                    keyValues = new Object[oldKeyColumnNumbers.Count];

                                    for (Int32 j = 0; j < oldKeyColumnNumbers.Count; j++)
                                        keyValues[j] = newDataCursor[newDataCursor.Columns.IndexOf(keyColumnNames[j])];

                                    newDataCursor.Seek(keyValues);

                                    if (newDataCursor.RowNumber != i)
                                        skip = true;
                                }

                                if (!skip)
                                {
                                    inserts.Add(new Insert(i));
                                    rowCount++;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Append skips reading the table and queues every new row as an insert.
                if (append)
                {
                    for (Int32 i = 0; i < newDataCursor.RowCount; i++)
                    {
                        inserts.Add(new Insert(i));
                        rowCount++;
                    }
                }
                else
                {
                    if (replace)
                    {
                        // Replace reads only the key columns' ordinals; every old row that passes
                        // the filters becomes a delete and every new row an insert.
                        using (DbDataReader oldDataReader = QueryOldData(dc))
                        {
                            List<Int32> oldColumnNumbers;

                            oldColumnNumbers = new List<Int32>();

                            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
                                if (column.Key)
                                    oldColumnNumbers.Add(oldDataReader.GetOrdinal(column.Name));

                            while (oldDataReader.Read())
                            {
                                Object[] oldRow;
                                Object[] keyValues;
                                Int32 i;

                                oldRow = dc.DataSource.NormalizeRow(oldDataReader, _BaseTable.Trim);

                                keyValues = new Object[oldColumnNumbers.Count];

                                for (i = 0; i < oldColumnNumbers.Count; i++)
                                    keyValues[i] = oldRow[oldColumnNumbers[i]];

                                deletes.Add(new Delete(keyValues));
                                rowCount++;
                            }

                            for (Int32 i = 0; i < newDataCursor.RowCount; i++)
                            {
                                inserts.Add(new Insert(i));
                                rowCount++;
                            }

                            // When exactly one old and one new row exist, the pair becomes a
                            // single UPDATE that overwrites the old row in place, even if their
                            // keys differ, instead of a delete followed by an insert.
                            if (inserts.Count == 1 && deletes.Count == 1)
                            {
                                replaces.Add(new Replace(deletes[0].KeyValues, inserts[0].RowNumber));

                                inserts.Clear();
                                deletes.Clear();
                            }
                        }
                    }
                }
            }

            return rowCount;
        }

        /// <summary>
        /// Builds one DELETE whose WHERE tests every key column and runs it with one parameter set
        /// per queued delete.
        /// </summary>
        private void ExecuteDeletes(DataContext dc, List<Delete> deletes)
        {
            NativeSqlStatement stmt;

            stmt = new NativeSqlStatement(new DeleteParameterProvider(deletes, _BaseTable.Constraint));

            // The schema prefix is added only when a schema is set; all identifiers are delimited
            // by the data source.
            stmt.Sql("DELETE ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name));

            String separator;
            Int32 ordinal;

            separator = " WHERE ";
            ordinal = 0;

            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
            {
                if (column.Key)
                {
                    // Each key test also matches when both the parameter and the column are NULL,
                    // since a plain = never matches NULL in SQL. Ordinal counts key columns only,
                    // so P0 is the first value in the Delete key array, matching how Compare built
                    // it.
                    stmt.Sql
                    (
                        separator,
                        "(", dc.DataSource.DelimitIdentifier(column.Name), " = :P", ordinal,
                        ": OR (:P", ordinal, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"
                    );

                    separator = "   AND ";

                    ordinal++;
                }
            }

            dc.Execute(stmt);
        }

        /// <summary>
        /// Writes every configured column, key or not, plus the timestamp column when the table
        /// names one; each placeholder is the column's position in the new cursor, so a column
        /// found at position 2 becomes :P2:.
        /// </summary>
        private void ExecuteInserts(DataContext dc, DataCursor newDataCursor, List<Insert> inserts)
        {
            NativeSqlStatement stmt;
            List<String> columnList;
            List<String> parameterList;

            columnList = new List<String>();
            parameterList = new List<String>();

            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
            {
                columnList.Add(column.Name);
                parameterList.Add(":P" + newDataCursor.Columns.IndexOf(column.Name) + ":");
            }

            if (_BaseTable.TimestampColumnName != null)
            {
                columnList.Add(_BaseTable.TimestampColumnName);
                parameterList.Add(":T:");
            }

            stmt = new NativeSqlStatement(new InsertParameterProvider(newDataCursor, inserts, _BaseTable.Constraint, _Timestamp));

            stmt.Sql("INSERT INTO ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name), " (", dc.DataSource.DelimitIdentifiers(columnList), ") VALUES (", parameterList, ")");

            dc.Execute(stmt);
        }

        /// <summary>
        /// Overwrites all configured columns, keys included, of the row whose old key values match
        /// the K parameters; the K ordinal counts key columns, as in the delete statement.
        /// </summary>
        private void ExecuteReplaces(DataContext dc, DataCursor newDataCursor, List<Replace> replaces)
        {
            NativeSqlStatement stmt;

            stmt = new NativeSqlStatement(new ReplaceParameterProvider(newDataCursor, replaces, _BaseTable.Constraint, _Timestamp));

            stmt.Sql("UPDATE ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name));

            stmt.Sql(" SET ");

            String separator;

            separator = "";

            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
            {
                stmt.Sql(SqlStatement.ContinueLine, separator, dc.DataSource.DelimitIdentifier(column.Name), " = :P", newDataCursor.Columns.IndexOf(column.Name), ":");

                separator = ", ";
            }

            if (_BaseTable.TimestampColumnName != null)
            {
                stmt.Sql(SqlStatement.ContinueLine, separator, dc.DataSource.DelimitIdentifier(_BaseTable.TimestampColumnName), " = :T:");

                separator = ", ";
            }

            separator = " WHERE ";

            Int32 ordinal;

            ordinal = 0;

            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
            {
                if (column.Key)
                {
                    stmt.Sql
                    (
                        separator,
                        "(", dc.DataSource.DelimitIdentifier(column.Name), " = :K", ordinal,
                        ": OR (:K", ordinal, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"
                    );

                    separator = "   AND ";

                    ordinal++;
                }
            }

            dc.Execute(stmt);
        }
        
        /// <summary>
        /// Updates are grouped by shape. Entries with exactly one changed column share one
        /// statement per column that sets only that column. Entries with more changed columns share
        /// one statement that sets every updatable column. Example: rows where only Price changed
        /// go into a Price-only UPDATE; a row where Price and Qty changed is sent with all
        /// updatable columns.
        /// </summary>
        private void ExecuteUpdates(DataContext dc, DataCursor newDataCursor, List<Update> updates)
        {
            foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
            {
                if (!column.Key && column.Updatable)
                {
                    Int32 columnNumber;
                    List<Update> updatesForOneColumn;

                    columnNumber = newDataCursor.Columns.IndexOf(column.Name);
                    updatesForOneColumn = new List<Update>();

                    // Matched by position in the new cursor, the same numbers Compare stored.
                    foreach (Update update in updates)
                        if (update.ColumnNumbers.Length == 1 && update.ColumnNumbers[0] == columnNumber)
                            updatesForOneColumn.Add(update);

                    if (updatesForOneColumn.Count > 0)
                    {
                        NativeSqlStatement stmt;

                        stmt = new NativeSqlStatement(new UpdateParameterProvider(newDataCursor, updatesForOneColumn, _BaseTable.Constraint, _Timestamp));

                        stmt.Sql("UPDATE ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name), " SET ", dc.DataSource.DelimitIdentifier(column.Name), " = :P", columnNumber, ":");

                        if (_BaseTable.TimestampColumnName != null)
                            stmt.Sql(SqlStatement.ContinueLine, ", ", dc.DataSource.DelimitIdentifier(_BaseTable.TimestampColumnName), " = :T:");

                        String separator;

                        separator = " WHERE ";

                        foreach (BaseTable.ColumnProperties baseTableColumn in _BaseTable.Columns)
                        {
                            // The WHERE uses the new row's key values, read by cursor position,
                            // which are the keys Compare used to find the old row.
                            if (baseTableColumn.Key)
                            {
                                Int32 ordinal;

                                ordinal = newDataCursor.Columns.IndexOf(baseTableColumn.Name);
                                stmt.Sql
                                (
                                    separator,
                                    "(", dc.DataSource.DelimitIdentifier(baseTableColumn.Name), " = :P", ordinal,
                                    ": OR (:P", ordinal, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(baseTableColumn.Name), " IS NULL))"
                                );

                                separator = "   AND ";
                            }
                        }

                        dc.Execute(stmt);
                    }
                }
            }

            {
                List<Update> updatesForAllColumns;

                updatesForAllColumns = new List<Update>();

                // Entries with more than one changed column write all updatable columns, including
                // unchanged ones, with values from the new row.
                foreach (Update update in updates)
                    if (update.ColumnNumbers.Length > 1)
                        updatesForAllColumns.Add(update);

                if (updatesForAllColumns.Count > 0)
                {
                    NativeSqlStatement stmt;

                    stmt = new NativeSqlStatement(new UpdateParameterProvider(newDataCursor, updatesForAllColumns, _BaseTable.Constraint, _Timestamp));

                    stmt.Sql("UPDATE ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name));

                    stmt.Sql(" SET ");

                    String separator;

                    separator = "";

                    foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
                    {
                        if (!column.Key && column.Updatable)
                        {
                            stmt.Sql(SqlStatement.ContinueLine, separator, dc.DataSource.DelimitIdentifier(column.Name), " = :P", newDataCursor.Columns.IndexOf(column.Name), ":");

                            separator = ", ";
                        }
                    }

                    if (_BaseTable.TimestampColumnName != null)
                    {
                        stmt.Sql(SqlStatement.ContinueLine, separator, dc.DataSource.DelimitIdentifier(_BaseTable.TimestampColumnName), " = :T:");

                        separator = ", ";
                    }

                    separator = " WHERE ";

                    foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
                    {
                        if (column.Key)
                        {
                            Int32 ordinal;

                            ordinal = newDataCursor.Columns.IndexOf(column.Name);
                            stmt.Sql
                            (
                                separator,
                                "(", dc.DataSource.DelimitIdentifier(column.Name), " = :P", ordinal,
                                ": OR (:P", ordinal, ": IS NULL AND ", dc.DataSource.DelimitIdentifier(column.Name), " IS NULL))"
                            );

                            separator = "   AND ";
                        }
                    }

                    dc.Execute(stmt);
                }
            }
        }

        /// <summary>
        /// Checks that each configured column exists in the table schema, then selects those
        /// columns with each column's filters combined by AND. The caller owns and disposes the
        /// returned reader.
        /// </summary>
        private DbDataReader QueryOldData(DataContext dc)
        {
            {
                DataTable columnSchema;

                columnSchema = dc.DataSource.GetTableSchema(_BaseTable.Schema, _BaseTable.Name);
                // Keying the schema rows on ColumnName lets Rows.Find look up each configured
                // column by name.
                columnSchema.PrimaryKey = new DataColumn[] { columnSchema.Columns["ColumnName"] };

                NativeSqlStatement stmt;

                stmt = new NativeSqlStatement();

                List<String> columnList;
                List<String> filterList;

                columnList = new List<String>();
                filterList = new List<String>();

                foreach (BaseTable.ColumnProperties column in _BaseTable.Columns)
                {
                    DataRow schemaRow;

                    schemaRow = columnSchema.Rows.Find(column.Name);

                    // A configured column missing from the table stops the run before any SQL is
                    // sent.
                    if (schemaRow == null) throw new ApplicationException("Column '" + column.Name + "' does not exist in table '" + _BaseTable.Name + "'.");

                    columnList.Add(column.Name);

                    if(column.Filters != null)
                    {
                        Filters filters;

                        // The filter is built against the column's data type from the schema row,
                        // and its SQL is rendered with parameters added to this statement's
                        // ParameterManager.
                        filters = new Filters(new DataMap(column.Name, (DataType)(Type)schemaRow["DataType"], 0, false, null, column.Name), column.Filters, column.SqlFilterTransformation);

                        // Filters that come out empty add no condition.
                        if (!filters.IsEmpty)
                            filterList.Add(filters.SqlExpression(dc.DataSource, stmt.ParameterManager));
                    }
                }

                stmt.Sql("SELECT ", dc.DataSource.DelimitIdentifiers(columnList));

                stmt.Sql(" FROM ", _BaseTable.Schema != null ? dc.DataSource.DelimitIdentifier(_BaseTable.Schema) + "." : "", dc.DataSource.DelimitIdentifier(_BaseTable.Name));
                
                // A single condition is used as is; several are each wrapped in parentheses and
                // joined with AND, as in (a) AND (b), so an OR inside one filter cannot widen
                // another.
                if (filterList.Count == 1)
                    stmt.Sql(" WHERE ", filterList[0]);
                else if (filterList.Count > 1)
                    stmt.Sql(" WHERE (", String.Join(") AND (", filterList.ToArray()), ")");
                
                {
                    DbDataReader result;
                    
                    dc.Execute(stmt, out result);

                    return result;
                }
            }
        }

        /// <summary>
        /// Compares, then writes, all through the given data context. Deletes run first so that in
        /// Replace mode old rows are gone before new rows, which may reuse their keys, are
        /// inserted. Each Execute method is called even when its list is empty.
        /// </summary>
        public void Synchronize(DataContext dc, DataBuffer newData)
        {
            {
                DataCursor newDataCursor;
                List<Insert> inserts;
                List<Update> updates;
                List<Delete> deletes;
                List<Replace> replaces;

                newDataCursor = new DataCursor(newData);

                Compare(dc, newDataCursor, out inserts, out updates, out deletes, out replaces);

                // One value for every statement of this call, returned by each provider when a T
                // parameter is asked for.
                _Timestamp = DateTime.UtcNow;

                ExecuteDeletes(dc, deletes);
                ExecuteUpdates(dc, newDataCursor, updates);
                ExecuteInserts(dc, newDataCursor, inserts);
                ExecuteReplaces(dc, newDataCursor, replaces);
            }
        }
    }
}
