/*
 * Shared helpers for the test classes: SQL against the MariaDB test database through MySql.Data,
 * the repository root, and a free local TCP port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;

namespace Dralenex.Tests
{
	static class Repo
	{
		/// <summary>
		/// The test database (MariaDB, .ci/run starts it).
		/// </summary>
		public const string Db = "Server=127.0.0.1;Database=dralenex;Uid=dralenex;Pwd=dralenex;SslMode=None";

		/// <summary>
		/// Runs SQL on a test database: the rows as text, values joined by '|', rows by ','.
		/// </summary>
		public static string Sql(string sql, string database = "dralenex")
		{
			var rows = new List<string>();
			// The builder overrides only Database, so every call keeps the server, user and
			// password of Db and switches only the schema.
			using (var connection = new MySqlConnection(new MySqlConnectionStringBuilder(Db) { Database = database }.ConnectionString))
			{
				connection.Open();
				using (var reader = new MySqlCommand(sql, connection).ExecuteReader())
					while (reader.Read())
					{
						// GetValues fills the row's values in column order. A NULL arrives as
						// DBNull and joins as an empty string, so two rows of two columns read
						// like "a|1,b|2", and no rows give "".
						var values = new object[reader.FieldCount];
						reader.GetValues(values);
						rows.Add(string.Join("|", values));
					}
			}
			return string.Join(",", rows);
		}

		public static object Scalar(string sql, string database = "dralenex")
		{
			using (var connection = new MySqlConnection(new MySqlConnectionStringBuilder(Db) { Database = database }.ConnectionString))
			{
				connection.Open();
				// ExecuteScalar gives the first column of the first row, or null when no row comes
				// back.
				return new MySqlCommand(sql, connection).ExecuteScalar();
			}
		}

		public static string Root
		{
			get
			{
				// Walks up from the test binaries' folder until a folder holds Dralenex.sln.
				// TrimEnd('/') is needed because GetDirectoryName would otherwise only strip the
				// trailing slash and not move up.
				var dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "Dralenex.sln")))
					dir = Path.GetDirectoryName(dir.TrimEnd('/'));
				return dir;
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the operating system choose an unused port. The listener is stopped at
			// once so the caller can bind that port itself.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
