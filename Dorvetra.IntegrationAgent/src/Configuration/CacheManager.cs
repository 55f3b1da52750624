/*
 * Keeps each cache as a SQLite file in a cache folder under the current directory. The file holds
 * one table named after the id, with a cacheDate column and one text column per key. Cache builds
 * the table from the first dictionary it gets and then appends timestamped rows. IsCached looks
 * for a row matching all pairs, GetCache loads the whole table, and Filter uses that table to drop
 * query rows already seen. Names reach SQL only through QuoteIdentifier, and values go in as
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Dorvetra.IntegrationAgent.Helpers;
using Microsoft.Data.Sqlite;

namespace Dorvetra.IntegrationAgent.Configuration
{
	public static class CacheManager
	{
		// Validates cache ids and column names before they land in a
		// double-quoted identifier.
		private static readonly Regex SafeIdentifierPattern =
			new Regex(@"^[A-Za-z0-9_-]+$", RegexOptions.Compiled);

		/// <summary>
		/// Runs once before any member is used, so the provider set-up comes before the first
		/// connection.
		/// </summary>
		static CacheManager()
		{
			SqliteProviderInitializer.EnsureInitialized();
		}

		public static DataTable GetCache(string cacheId)
		{
			// Returns null both when the file is missing and when the file lacks the table.
			if (!CacheExists(cacheId))
			{
				return null;
			}

			DataTable cache = new DataTable(cacheId);
			string fileName = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache", cacheId + ".sqlite");

			// With pooling off, closing the connection releases the file, so RemoveCache can
			// delete it.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + fileName + ";Pooling=false;"))
			{
				connection.Open();
				using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + QuoteIdentifier(cacheId), connection))
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					cache.Load(reader);
				}
				connection.Close();
			}

			return cache;
		}

		public static void Cache(string cacheId, Dictionary<string, string> data)
		{
			// The table's columns come from this call's keys when the table is created, so a later
			// call with a key outside them makes the insert fail.
			if (!CacheExists(cacheId))
			{
				CreateCache(cacheId, data);
			}

			string fileName = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache", cacheId + ".sqlite");
			string connectionString = "Data Source=" + fileName + ";Pooling=false;";
			string columns = string.Empty;
			string values = string.Empty;
			var parameters = new List<SqliteParameter>();
			int counter = 0;
			// For keys a and b the loop yields the column list , "a", "b" and the value list ,
			// @p0, @p1, each leading comma following cacheDate in the statement; a null value
			// binds DBNull, so the column stores NULL.
			foreach (KeyValuePair<string, string> pair in data)
			{
				string paramName = "@p" + counter++;
				columns += ", " + QuoteIdentifier(pair.Key);
				values += ", " + paramName;
				parameters.Add(new SqliteParameter(paramName, (object)pair.Value ?? DBNull.Value));
			}

			// cacheDate comes from SQLite's datetime('now'), a UTC timestamp.
			string sql = string.Format("insert into {0} (cacheDate{1}) values (datetime('now'){2})", QuoteIdentifier(cacheId), columns, values);

			using (SqliteConnection conn = new SqliteConnection(connectionString))
			{
				conn.Open();
				using (SqliteCommand command = new SqliteCommand(sql, conn))
				{
					command.Parameters.AddRange(parameters.ToArray());
					command.ExecuteNonQuery();
				}
				conn.Close();
			}
		}

		public static bool IsCached(string cacheId, Dictionary<string, string> data)
		{
			if (!CacheExists(cacheId))
			{
				return false;
			}

			string fileName = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache", cacheId + ".sqlite");
			string connectionString = "Data Source=" + fileName + ";Pooling=false;";
			string whereArguments = string.Empty;
			var parameters = new List<SqliteParameter>();
			int counter = 0;
			// Every pair must match the same row. For {a: "1", b: "2"} the clause becomes "a" =
			// @p0 and"b" = @p1 once the trailing " and" is cut, and the quote after and keeps the
			// tokens apart. A null value binds NULL, and = NULL matches no row, so such a call
			// returns false.
			foreach (KeyValuePair<string, string> pair in data)
			{
				string paramName = "@p" + counter++;
				whereArguments += QuoteIdentifier(pair.Key) + " = " + paramName + " and";
				parameters.Add(new SqliteParameter(paramName, (object)pair.Value ?? DBNull.Value));
			}

			if (whereArguments.Length > 0)
			{
				whereArguments = whereArguments.Substring(0, whereArguments.Length - " and".Length);
			}

			string sql = string.Format("select * from {0} WHERE {1}", QuoteIdentifier(cacheId), whereArguments);

			bool result = false;
			using (SqliteConnection conn = new SqliteConnection(connectionString))
			{
				conn.Open();
				using (SqliteCommand command = new SqliteCommand(sql, conn))
				{
					command.Parameters.AddRange(parameters.ToArray());
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						result = reader.HasRows;
					}
				}
				conn.Close();
			}

			return result;
		}

		public static bool CacheExists(string cacheId)
		{
			bool result = false;
			// Creates the cache folder even when only checking.
			string directory = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache");
			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}

			string fileName = Path.Combine(directory, cacheId) + ".sqlite";
			if (!File.Exists(fileName))
			{
				return false;
			}

			using (SqliteConnection connection = new SqliteConnection("Data Source=" + fileName + ";Pooling=false;"))
			{
				connection.Open();
				// The file alone is not enough: the table named after the id must also be in it.
				using (SqliteCommand command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", connection))
				{
					command.Parameters.AddWithValue("@name", cacheId);
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							result = true;
						}
					}
				}
				connection.Close();
			}

			return result;
		}

		private static void CreateCache(string cacheId, Dictionary<string, string> columns)
		{
			string directory = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache");
			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}

			string fileName = Path.Combine(directory, cacheId) + ".sqlite";
			// Opening a missing file creates it, so the first Cache call brings the file into
			// being.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + fileName + ";Pooling=false;"))
			{
				connection.Open();
				bool found = false;
				using (SqliteCommand command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", connection))
				{
					command.Parameters.AddWithValue("@name", cacheId);
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							found = true;
						}
					}
				}

				if (!found)
				{
					string sqliteColumns = string.Empty;
					foreach (KeyValuePair<string, string> pair in columns)
					{
						// SQLite does not enforce the 500 length, so longer values are kept whole.
						sqliteColumns += string.Format(", {0} nvarchar(500)", QuoteIdentifier(pair.Key));
					}

					using (SqliteCommand command = new SqliteCommand(string.Format("create table {0} (cacheDate dateTime{1})", QuoteIdentifier(cacheId), sqliteColumns), connection))
					{
						command.ExecuteNonQuery();
					}
				}

				connection.Close();
			}
		}

		/// <summary>
		/// The operators map pairs each query column (key) with a cache column (value). With {Id:
		/// ExtId} and a cache row whose ExtId is 5, the set holds "5|", so a query row with Id 5
		/// builds the same string and is left out. When there is nothing to compare, the same query
		/// object is returned rather than a copy. DBNull becomes an empty string, so null and empty
		/// values compare equal.
		/// </summary>
		public static DataTable Filter(DataTable query, DataTable cache, Dictionary<string, string> operators)
		{
			if (cache == null || cache.Rows.Count == 0 || operators.Count == 0)
				return query;

			if (query == null)
				throw new ApplicationException("Query table cannot be null");

			if (query.Rows.Count == 0)
				return query;

			DataTable filtered = query.Clone();

			HashSet<string> cacheValues = new HashSet<string>();

			foreach (DataRow cacheRow in cache.Rows)
			{
				string valuesToCompare = string.Empty;
				foreach (KeyValuePair<string, string> pair in operators)
				{
					valuesToCompare += cacheRow[pair.Value].ToString() + "|";
				}
				cacheValues.Add(valuesToCompare);
			}

			foreach (DataRow queryRow in query.Rows)
			{
				string valuesToCompare = string.Empty;
				foreach (KeyValuePair<string, string> pair in operators)
				{
					valuesToCompare += queryRow[pair.Key].ToString() + "|";
				}
				if (!cacheValues.Contains(valuesToCompare))
					filtered.ImportRow(queryRow);
			}
			return filtered;
		}

		private static string QuoteIdentifier(string identifier)
		{
			// Throws instead of escaping, so a bad cache id or key stops the statement before it
			// is built.
			if (string.IsNullOrEmpty(identifier))
			{
				throw new ArgumentException("Identifier cannot be null or empty.", "identifier");
			}
			if (!SafeIdentifierPattern.IsMatch(identifier))
			{
				throw new ArgumentException("Identifier may only contain letters, digits, underscores and hyphens.", "identifier");
			}
			return "\"" + identifier + "\"";
		}

		public static void RemoveCache(string cacheId)
		{
			// Deletes the whole file, table and rows; a missing folder or file leaves nothing to
			// do.
			string directory = Path.Combine(DirectoryHelper.GetCurrentDirectory(), "cache");
			if (Directory.Exists(directory))
			{
				string fileName = Path.Combine(directory, cacheId) + ".sqlite";
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
		}
	}
}
