/*
 * DataContext shares one DbConnection and one DbTransaction from a DataSource among nested callers
 * by counting references, so balanced Connect/Disconnect and BeginTransaction/Commit-or-Rollback
 * pairs open, commit and close the real objects only at the outermost level. Each Execute overload
 * joins that connection, usually inside a transaction level, has DataSource.Compile turn the
 * SqlStatement into commands, and runs them. The result can be a DataTable, a DataBuffer, one row,
 * a scalar or an open reader. A rollback at an inner level rolls back the real transaction at once
 * and sets a flag. While the flag is set, Connect, BeginTransaction, CommitTransaction and most
 * Execute overloads throw until the outer levels also roll back.
 */
using Gurock.SmartInspect;
using PostSharp.Aspects;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;

namespace Dralenex.System
{
	public sealed class DataContext : IDralenexExceptionContext
	{
		private DataSource _DataSource;
		private DbConnection _Connection;
		/// <summary>
		/// Number of unreleased Connect calls; the connection is opened on the step from 0 to 1 and
		/// closed on the step from 1 to 0.
		/// </summary>
		private int _ConnectionCount = 0;
		
		private DbTransaction _Transaction;
		/// <summary>
		/// Transaction nesting depth; only the call that brings it from 1 to 0 ends the real
		/// transaction.
		/// </summary>
		private int _TransactionCount = 0;
		/// <summary>
		/// True after an inner rollback while outer levels are still open; cleared once the depth
		/// returns to 0.
		/// </summary>
		private bool _Rollback = false;

		private int _CommandTimeout;
		private int? _BatchSize = null;

		internal DataContext(DataSource dataSource)
		{
			_DataSource = dataSource;
		}

		public int? BatchSize
		{
			get { return _BatchSize; }
			set { _BatchSize = value; }
		}

		public void BeginTransaction()
		{
			BeginTransaction(_DataSource.TransactionIsolationLevel);
		}

		public void BeginTransaction(IsolationLevel isolationLevel)
		{
			// No new level may start inside a transaction that has already been rolled back.
			if (_Rollback) throw new InvalidOperationException();
			// Each transaction level holds its own connection reference, released by the
			// Disconnect in CommitTransaction or RollbackTransaction.
			Connect();

			if (!InTransaction)
			{
				_Transaction = _Connection.BeginTransaction(isolationLevel);
			}

			_TransactionCount++;
		}

		public int CommandTimeout
		{
			get { return _CommandTimeout; }
			set { _CommandTimeout = value; }
		}
		
		public void CommitTransaction()
		{
			if (_Rollback) throw new InvalidOperationException();
			if (InTransaction)
			{
				// Example: two BeginTransaction calls give depth 2; the first commit only drops it
				// to 1, the second really commits.
				if (_TransactionCount == 1) _Transaction.Commit();
				_TransactionCount--;
				Disconnect();
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		[DralenexException]
		public void Connect()
		{
			if (_Rollback) throw new InvalidOperationException();
			if (!Connected)
			{
				_Connection = _DataSource.CreateConnection();
				_Connection.ConnectionString = _DataSource.ConnectionString;
				_Connection.Open();
			}
			// Counted even when already open, so Connect twice then Disconnect once leaves the
			// connection open.
			_ConnectionCount++;
		}

		public bool Connected
		{
			get { return _ConnectionCount > 0; }
		}

		internal DbConnection Connection
		{
			get { return _Connection; }
		}

		public DataSource DataSource
		{
			get { return _DataSource; }
		}

		public void Disconnect()
		{
			if (Connected)
			{
				_ConnectionCount--;
				// Closes only when the last reference goes; the next Connect creates a fresh
				// connection object.
				if (_ConnectionCount == 0) _Connection.Close();
			}
		}

		public void Execute(SqlStatement sql)
		{
			Execute(sql, true);
		}

		/// <summary>
		/// With transaction true, all compiled commands succeed together or the level is rolled
		/// back and the exception rethrown; the finally always releases this call's connection
		/// reference.
		/// </summary>
		[DralenexException]
		public void Execute(SqlStatement sql, bool transaction)
		{
			if (_Rollback) throw new InvalidOperationException();
			Connect();
			try
			{
				if (transaction) BeginTransaction();
				try
				{
					foreach (DbCommand command in _DataSource.Compile(this, sql))
					{
						Execute_ExecuteNonQuery(command);
					}
					if (transaction) CommitTransaction();
				}
				catch
				{
					if (transaction) RollbackTransaction();
					throw;
				}
			}
			finally
			{
				Disconnect();
			}
		}

		[DralenexException]
		private static int Execute_ExecuteNonQuery(DbCommand command)
		{
			Log.DbCommand("Executing SQL statement", command);
			return command.ExecuteNonQuery();
		}

		public void Execute(SqlStatement sql, out DbDataReader dataReader)
		{
			DbCommand command;
			Execute(sql, out command, out dataReader);
		}

		/// <summary>
		/// Does not connect or begin a transaction itself, so callers must already hold the
		/// connection and must close the returned reader. For three compiled commands, the first
		/// two run as non-queries and the third's reader is returned.
		/// </summary>
		[DralenexException]
		public void Execute(SqlStatement sql, out DbCommand command, out DbDataReader dataReader)
		{
			// The reader path accepts only one parameter set and refuses more with
			// NotSupportedException.
			if (sql.ParameterProvider.ParameterSetCount > 1) throw new NotSupportedException();
			dataReader = null;
			List<DbCommand> commands = new List<DbCommand>(_DataSource.Compile(this, sql));
			for (int i = 0; i < commands.Count - 1; i++)
			{
				Execute_ExecuteNonQuery(commands[i]);
			}
			command = commands[commands.Count - 1];
			dataReader = Execute_ExecuteReader(command);
		}

		[DralenexException]
		private static DbDataReader Execute_ExecuteReader(DbCommand command)
		{
			Log.DbCommand("Executing SQL statement", command);
			// SingleResult asks the provider for only the first result set.
			return command.ExecuteReader(CommandBehavior.SingleResult);
		}

		[DralenexException]
		public void Execute(SqlStatement sql, out DataTable dataTable)
		{
			if (_Rollback) throw new InvalidOperationException();
			Connect();
			try
			{
				dataTable = new DataTable();
				BeginTransaction();
				try
				{
					DbCommand command;
					DbDataReader dr;
					Execute(sql, out command, out dr);
					try
					{
						Execute_LoadDataTable(command, dr, dataTable);
					}
					finally
					{
						// Closed in finally so the reader is released even when loading fails,
						// before the catch's rollback and the outer Disconnect run.
						dr.Close();
					}
					CommitTransaction();
				}
				catch
				{
					RollbackTransaction();
					throw;
				}
			}
			finally
			{
				Disconnect();
			}
		}

		[DralenexException]
		private static void Execute_LoadDataTable(DbCommand command, DbDataReader dr, DataTable dt)
		{
			dt.Load(dr);
		}

		public void Execute(SqlStatement sql, out DataRow dataRow)
		{
			DataTable dataTable;
			Execute(sql, out dataTable);
			// An empty result gives a null row instead of throwing.
			if (dataTable.Rows.Count > 0)
			{
				dataRow = dataTable.Rows[0];
			}
			else
			{
				dataRow = null;
			}
		}

		public void Execute(SqlStatement sql, out DataBuffer dataBuffer)
		{
			Execute(sql, out dataBuffer, true);
		}

		[DralenexException]
		public void Execute(SqlStatement sql, out DataBuffer dataBuffer, bool trim)
		{
			if (_Rollback) throw new InvalidOperationException();
			Connect();
			try
			{
				DataBuffer.Initializer dbi;
				// The DataBuffer constructor hands out the initializer that alone fills it.
				dataBuffer = new DataBuffer(out dbi);
				BeginTransaction();
				try
				{
					DbCommand command;
					DbDataReader dr;
					Execute(sql, out command, out dr);
					try
					{
						Execute_LoadDataBuffer(command, dr, _DataSource, dbi, trim);
					}
					finally
					{
						dr.Close();
					}
					CommitTransaction();
				}
				catch
				{
					RollbackTransaction();
					throw;
				}
			}
			finally
			{
				Disconnect();
			}
		}

		[DralenexException]
		private static void Execute_LoadDataBuffer(DbCommand command, DbDataReader dr, DataSource dataSource, DataBuffer.Initializer dataBufferInitializer, bool trim)
		{
			// Order matters: BeginLoadData once, LoadData for each row read, then EndLoadData.
			dataBufferInitializer.BeginLoadData(dataSource, dr);
			while (dr.Read()) dataBufferInitializer.LoadData(dataSource, dr, trim);
			dataBufferInitializer.EndLoadData();
		}

		[DralenexException]
		public void Execute(SqlStatement sql, ref object o)
		{
			if (_Rollback) throw new InvalidOperationException();
			Connect();
			try
			{
				BeginTransaction();
				try
				{
					DbCommand command;
					DbDataReader dr;
					Execute(sql, out command, out dr);
					try
					{
						if (Execute_Read(command, dr))
						{
							// Takes the first column of the first row; with no row, o keeps the
							// value the caller passed in.
							o = dr.GetValue(0);
						}
					}
					finally
					{
						dr.Close();
					}
					CommitTransaction();
				}
				catch
				{
					RollbackTransaction();
					throw;
				}
			}
			finally
			{
				Disconnect();
			}
		}

		[DralenexException]
		public void Execute(SqlStatement sql, ref object[] o)
		{
			if (_Rollback) throw new InvalidOperationException();
			Connect();
			try
			{
				BeginTransaction();
				try
				{
					DbCommand command;
					DbDataReader dr;
					Execute(sql, out command, out dr);
					try
					{
						if (Execute_Read(command, dr))
						{
							// GetValues fills the caller's array up to the smaller of its length
							// and the column count.
							dr.GetValues(o);
						}
					}
					finally
					{
						dr.Close();
					}
					CommitTransaction();
				}
				catch
				{
					RollbackTransaction();
					throw;
				}
			}
			finally
			{
				Disconnect();
			}
		}

		[DralenexException]
		private static bool Execute_Read(DbCommand command, DbDataReader dr)
		{
			return dr.Read();
		}

		public void Execute(SqlStatement sql, ref int n)
		{
			// DBNull serves as the "nothing read" marker: with no row or a null value, n keeps its
			// incoming value, e.g. 5 stays 5.
			object o = DBNull.Value;
			Execute(sql, ref o);
			if (o != DBNull.Value) n = Convert.ToInt32(o);
		}

		public void Execute(SqlStatement sql, ref string s)
		{
			object o = DBNull.Value;
			Execute(sql, ref o);
			// A direct cast, so a non-string column value throws InvalidCastException.
			if (o != DBNull.Value) s = (string)o;
		}

		public void Execute(SqlStatement sql, ref DateTime d)
		{
			object o = DBNull.Value;
			Execute(sql, ref o);
			if (o != DBNull.Value) d = (DateTime)o;
		}

		public NameValueCollection GetExceptionContext()
		{
			NameValueCollection nvc = new NameValueCollection();
			NameValueCollectionExtensions.Add(nvc, _DataSource);
			// The exception context carries the data source details plus the command timeout.
			nvc.Add("Command Timeout", _CommandTimeout.ToString());
			return nvc;
		}

		internal bool InTransaction
		{
			get { return _TransactionCount > 0; }
		}

		public void RollbackTransaction()
		{
			if (InTransaction)
			{
				_TransactionCount--;
				// Example: at depth 2 an inner rollback really rolls back and leaves depth 1 with
				// the flag set; the outer rollback then skips the real call, reaches depth 0 and
				// clears the flag.
				if (!_Rollback) _Transaction.Rollback();
				_Rollback = _TransactionCount != 0;
				Disconnect();
			}
		}

		internal DbTransaction Transaction
		{
			get { return _Transaction; }
		}
	}
}
