// Stand-in for the Microsoft Access (Jet) database engine, which exists on Windows only. Each .mdb file that a
// connection string's Data Source names is a SQLite file at that path ('\' read as '/'; a missing file is an
// error, never created). The Access SQL of a command runs as written, but for TOP n, which becomes LIMIT n, and
// the parameter markers (? and @Name), which are bound by position in the order the command added them.
// The tables are filled by Mono.Data.Sqlite's data adapter. The schema of the SAV files is beside this file.
using System;
using System.Data.OleDb;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Topos.TPDataTier
{
	internal static class AccessEngine
	{
		private static readonly Regex mDataSource = new Regex(@"Data Source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
		private static readonly Regex mTop = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+(.*)$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex mMarkers = new Regex(@"'[^']*'|\?|@\w+");

		/// <summary>
		/// Opens the database file of the connection
		/// </summary>
		public static SqliteConnection Open(OleDbConnection connection)
		{
			string path = mDataSource.Match(connection.ConnectionString).Groups[1].Value.Trim().Replace('\\', '/');
			if (path.Length == 0 || !File.Exists(path))
			{
				throw new FileNotFoundException("Could not find file '" + path + "'.", path);
			}
			SqliteConnection sqliteConnection = new SqliteConnection("Data Source=" + path);
			sqliteConnection.Open();
			return sqliteConnection;
		}

		/// <summary>
		/// Runs the command on its database and fills with its results
		/// </summary>
		public static int Fill(OleDbCommand command, Func<SqliteDataAdapter, int> fill)
		{
			using (SqliteConnection connection = Open(command.Connection))
			using (SqliteCommand sqliteCommand = connection.CreateCommand())
			{
				int marker = 0;
				string sql = mMarkers.Replace(command.CommandText, m => m.Value[0] == '\'' ? m.Value : "@p" + marker++);
				sqliteCommand.CommandText = mTop.Replace(sql, "$1$3 LIMIT $2");
				for (int i = 0; i < command.Parameters.Count; i++)
				{
					object value = command.Parameters[i].Value;
					if (value is DateTime)
					{
						value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
					}
					sqliteCommand.Parameters.AddWithValue("@p" + i, value);
				}
				using (SqliteDataAdapter adapter = new SqliteDataAdapter(sqliteCommand))
				{
					return fill(adapter);
				}
			}
		}
	}
}
