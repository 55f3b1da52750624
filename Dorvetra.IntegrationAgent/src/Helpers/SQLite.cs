/*
 * Runs SQL against SQLite database files named by a data source's settings and loads DataTables
 * into them. Every statement goes through Query, which picks the folder from the folderpath
 * setting or falls back to an SQLite folder beside the executing assembly. Query creates that
 * folder if needed, opens the file named by the datasource setting plus .sqlite and returns the
 * result as a DataTable. CreateTableIfNotExists and FillTable build their statements from the
 * DataTable's column names and store every column as text.
 */
using System;
using System.IO;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Data.SQLite;
using System.Reflection;

namespace Dorvetra.IntegrationAgent.Helpers
{
	public class SQLite
	{
		public static DataTable Query(IDataSource dataSource, string query)
		{
			string dataSourceDatabase = GetDataSourceDatabase(dataSource);
			string folderPath = GetFolderPath(dataSource);

			return Query(dataSourceDatabase, query, folderPath);
		}

		public static DataTable Query(string dataSourceDatabase, string query, string folderPath)
		{
			DataTable dt = new DataTable();

			// Example: no folderpath and datasource orders give <assembly
			// folder>/SQLite/orders.sqlite.
			if (string.IsNullOrEmpty(folderPath))
			{
				folderPath = Path.Combine(GetCurrentDirectory(),"SQLite");
			}

			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			dataSourceDatabase = Path.Combine(folderPath, dataSourceDatabase+".sqlite");

			// Each call opens a new connection; with default settings a missing database file is
			// created when it is opened.
			using (SQLiteConnection c = new SQLiteConnection("Data Source=" + dataSourceDatabase + ";Version=3;"))
			{
				c.Open();
				using (SQLiteCommand com = new SQLiteCommand(query, c))
				{
					using (SQLiteDataReader reader = com.ExecuteReader())
					{
						// Statements that return no rows still go through ExecuteReader and yield
						// an empty table.
						dt.Load(reader);
					}
				}
				c.Close();
			}

			return dt;
		}

        public static void CreateTableIfNotExists(IDataSource datasource, DataTable dt, string tableName)
		{
			System.Collections.Generic.List<string> columnsTypeArray = new System.Collections.Generic.List<string>();
			foreach (var c in dt.Columns)
			{
				// Every column is declared text, so values come back as strings.
				columnsTypeArray.Add($"[{c}] text");
			}

			string createQuery = $"create table if not exists {tableName} ({string.Join(", ", columnsTypeArray.ToArray())});";

			SQLite.Query(GetDataSourceDatabase(datasource), createQuery, GetFolderPath(datasource));
		}

		public static void FillTable(IDataSource dataSource, DataTable dt, string tableName, bool appendData)
		{
			string dataSourceDatabase = GetDataSourceDatabase(dataSource);
			string folderPath = GetFolderPath(dataSource);

			if (!appendData)
			{
				// Delete table if exists and it has not 0 rows
				var countQuery = $"select count(*) num from {tableName}";
				// The count query expects the table to exist.
				var tableCount = int.Parse(SQLite.Query(dataSourceDatabase, countQuery, folderPath).Rows[0][0].ToString());

				// An existing table with no rows keeps its current columns.
				if (tableCount > 0)
				{
					var deleteTableQuery = $"drop table if exists {tableName};";
					SQLite.Query(dataSourceDatabase, deleteTableQuery, folderPath);

                    CreateTableIfNotExists(dataSource, dt, tableName);
				}
			}

			// Runs after the drop and recreate, so an empty dt still leaves a recreated, empty
			// table.
			if (dt.Rows.Count == 0) { return; }
			System.Collections.Generic.List<string> columnsArray = new System.Collections.Generic.List<string>();
			foreach (var c in dt.Columns)
			{
				columnsArray.Add($"[{c}]");
			}
			var query = "INSERT into " + tableName + " (" + string.Join(", ",columnsArray.ToArray()) + ") VALUES ";
			System.Collections.Generic.List<string> valuesArray = new System.Collections.Generic.List<string>();

			int count = 0;
			foreach (DataRow dr in dt.Rows)
			{
				System.Collections.Generic.List<string> newValuesArray = new System.Collections.Generic.List<string>();
				foreach (var c in dt.Columns)
				{
					
					// Every value is written as a quoted string with single quotes doubled:
					// O'Brien becomes 'O''Brien', and DBNull becomes ''.
					newValuesArray.Add("'" + dr[c.ToString()].ToString().Replace("'", "''") + "'");
				}
				valuesArray.Add("(" + string.Join(", ", newValuesArray.ToArray()) + ")");

				count++;
				// Rows go out in INSERT statements of up to 10000 tuples: 25000 rows make
				// statements of 10000, 10000 and 5000.
				if(count == 10000)
				{
					SQLite.Query(dataSourceDatabase, query + string.Join("," + Environment.NewLine, valuesArray.ToArray()), folderPath);
					valuesArray = new System.Collections.Generic.List<string>();
					count = 0;
				}
			}

			if (valuesArray.Count > 0)
			{
				SQLite.Query(dataSourceDatabase, query + string.Join("," + Environment.NewLine, valuesArray.ToArray()), folderPath);
			}
		}

		private static string GetDataSourceDatabase(IDataSource dataSource)
		{
			return dataSource.Settings["datasource"];
		}

		static string GetFolderPath(IDataSource datasource)
		{
			if (!datasource.Settings.ContainsKey("folderpath"))
			{
				return "";
			}
			return datasource.Settings["folderpath"];
		}

		static string GetCurrentDirectory ()
		{
			var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
			// CodeBase is a file URI, so its path is unescaped before the directory is taken,
			// turning %20 back into a space.
			return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));		}
	}
}
