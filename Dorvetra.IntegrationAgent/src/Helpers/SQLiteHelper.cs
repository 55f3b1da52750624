using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;
using Microsoft.Data.Sqlite;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public class SQLiteHelper
    {
        /// <summary>
        /// Replaces every row of this instance: rows whose InstanceId matches are deleted first,
        /// then the whole DataTable is appended, so the table must carry an InstanceId column for
        /// later calls to find these rows again.
        /// </summary>
        public static void SaveDataToTable(IDataSource dataSource, string tableName, DataTable table, InstanceQuery instanceQuery)
        {
            // The table name is pasted into the SQL text inside brackets, so it must pass this
            // check before any string is built.
            RegexHelper.ThrowOnInvalidDatasourceTableName(tableName);
            var query =
                "DELETE FROM [" + tableName + "] WHERE InstanceId = @InstanceId";

            var parameters = new SqliteParameter[1];
            parameters[0] = new SqliteParameter("@InstanceId",
                instanceQuery.InstanceId);

            Query(dataSource, query, parameters);
            // Always appends, because the delete above has already cleared this instance's rows;
            // other instances' rows stay untouched.
            FillTable(dataSource, table, tableName, true);
        }

        /// <summary>
        /// Run query against SQLite database, returning table result
        /// </summary>
        /// <param name="dataSource">DataSource settings information</param>
        public static DataTable Query(IDataSource dataSource, string query)
        {
            // The database name comes from the "datasource" setting and the folder from
            // "folderpath", where an empty folder means the default SQLite folder.
            string dataSourceDatabase = GetDataSourceDatabase(dataSource);
            string folderPath = GetFolderPath(dataSource);
            return Query(dataSourceDatabase, query, folderPath);
        }

        /// <summary>
        /// Run query against SQLite database, returning table result
        /// </summary>
        /// <param name="dataSourceDatabase">Name of the database file</param>
        public static DataTable Query(string dataSourceDatabase, string query, string folderPath)
        {
            DataTable result = new DataTable();
            using (var conn = CreateSQLiteConnection(dataSourceDatabase, folderPath))
            {
                conn.Open();
                using (var command = new SqliteCommand(query, conn))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // DataTable.Load reads the whole result set before the reader and
                        // connection are disposed, so callers never hold an open connection.
                        result.Load(reader);
                    }
                }
                conn.Close();
            }

            return result;
        }

        /// <summary>
        /// Run query against SQLite database, returning table result
        /// </summary>
        /// <param name="dataSource">DataSource settings information</param>
        public static DataTable Query(IDataSource dataSource, string query, SqliteParameter[] sqliteParameters)
        {
            string dataSourceDatabase = GetDataSourceDatabase(dataSource);
            string folderPath = GetFolderPath(dataSource);
            DataTable result = new DataTable();
            using (var conn = CreateSQLiteConnection(dataSourceDatabase, folderPath))
            {
                conn.Open();
                using (var command = new SqliteCommand(query, conn))
                {
                    // Parameters are bound by name, so each one must match an @name in the query
                    // text; a parameter object generally cannot belong to two commands at once.
                    command.Parameters.AddRange(sqliteParameters);
                    using (var reader = command.ExecuteReader())
                    {
                        result.Load(reader);
                    }
                }
                conn.Close();
            }

            return result;
        }

        /// <summary>
        /// Run query against SQLite database, returning table result
        /// </summary>
        /// <param name="dataSourceDatabase">Name of the database file</param>
        public static DataTable Query(string dataSourceDatabase, string query, string folderPath, SqliteParameter[] sqliteParameters)
        {
            DataTable result = new DataTable();
            using (var conn = CreateSQLiteConnection(dataSourceDatabase, folderPath))
            {
                conn.Open();
                using (var command = new SqliteCommand(query, conn))
                {
                    command.Parameters.AddRange(sqliteParameters);
                    using (var reader = command.ExecuteReader())
                    {
                        result.Load(reader);
                    }
                }
                conn.Close();
            }

            return result;
        }

        public static SqliteConnection CreateSQLiteConnection(string dataSourceDatabase, string folderPath)
        {
            // Must run before the first connection is built, because the native provider can only
            // be chosen once per process.
            SqliteProviderInitializer.EnsureInitialized();
            // The database name becomes part of a file path, so it goes through the same name
            // check as table names.
            RegexHelper.ThrowOnInvalidDatasourceTableName(dataSourceDatabase);
            if (string.IsNullOrEmpty(folderPath))
            {
                folderPath = Path.Combine(DirectoryHelper.GetCurrentDirectory(),
                                            "SQLite");
            }

            if (!Directory.Exists(folderPath))
            {
                // Creating the folder lets the first query make the database file; SQLite creates
                // a missing file on open but not a missing folder.
                Directory.CreateDirectory(folderPath);
            }

            // A database name of "orders" with no folder gives "<current
            // directory>\SQLite\orders.sqlite".
            dataSourceDatabase = Path.Combine(folderPath, dataSourceDatabase + ".sqlite");

            // Pooling is off, so every query opens and closes the file itself and no handle stays
            // open between calls.
            return new SqliteConnection("Data Source=" + dataSourceDatabase + ";Pooling=false;");
        }

        /// <summary>
        /// Create table if it does not exist with columns based on the datatable columns.  
        /// All columns will be free form text
        /// </summary>
        public static void CreateTableIfNotExists(IDataSource datasource, DataTable dt, string tableName)
        {
            RegexHelper.ThrowOnInvalidDatasourceTableName(tableName);
            string createQuery;
            List<string> columnsDeclaration = new List<string>();
            foreach (var column in dt.Columns)
            {
                // Square brackets would end the quoted identifier early, so each one becomes an
                // underscore; "a[1]" is stored as column "a_1_". FillTable uses the same mapping
                // so inserted names match.
                var columnName = column.ToString().Replace("[", "_").Replace("]", "_");
                // Every column is declared as text whatever its DataTable type.
                columnsDeclaration.Add("[" + columnName + "] text"); //build a comma delimited field declaration
            }

            createQuery = "create table if not exists " + tableName + " (" + string.Join(", ", columnsDeclaration.ToArray()) + ");";
            Query(GetDataSourceDatabase(datasource), createQuery, GetFolderPath(datasource));
        }

        /// <summary>
        /// Fill SQLite table with data from the DataTable
        /// </summary>
        /// <param name="dataSource">DataSource settings information</param>
        /// <param name="appendData">if appendData= false then an existing table holding rows is dropped and recreated</param>
        public static void FillTable(IDataSource dataSource, DataTable dt, string tableName, bool appendData)
        {
            RegexHelper.ThrowOnInvalidDatasourceTableName(tableName);
            string dataSourceDatabase = GetDataSourceDatabase(dataSource);
            string folderPath = GetFolderPath(dataSource);
            string query;

            // Only a table that already holds rows is dropped and recreated with the DataTable's
            // columns; an empty table keeps its existing columns. The count query throws when the
            // table does not exist.
            if (appendData == false)
            {
                query = "select count(*) num from " + tableName;
                DataTable result = Query(dataSourceDatabase, query, folderPath);
                if (int.Parse(result.Rows[0][0].ToString()) > 0)
                {
                    query = "drop table if exists " + tableName + ";";
                    Query(dataSourceDatabase, query, folderPath);
                    CreateTableIfNotExists(dataSource, dt, tableName);
                }
            }

            //if no rows in the datatable, there is nothing to insert
            if (dt.Rows.Count == 0)
            {
                // Returning here avoids running an INSERT with an empty VALUES list, which would
                // be invalid SQL.
                return;
            }

            List<string> columnsDeclaration = new List<string>();
            //iterate over the columns to build a set of fields to insert a comma delimited field declaration
            foreach (var column in dt.Columns)
            {
                var columnName = column.ToString().Replace("[", "_").Replace("]", "_");
                columnsDeclaration.Add("[" + columnName + "]");
            }

            //now build the insert statement.  We'll do them in batches since there can be thousands
            //of rows to insert

            query = "INSERT into " + tableName + " (" + string.Join(", ", columnsDeclaration.ToArray()) + ") VALUES ";

            List<string> items = new List<string>();
            var rowcounter = 0;
            foreach (DataRow r in dt.Rows)
            {
                List<object> values = new List<object>();
                foreach (DataColumn column in dt.Columns)
                {
                    // Bool values are written unquoted, as the text True or False, and a DBNull
                    // bool as NULL; every other value is written as a quoted string literal.
                    if (column.DataType == typeof(bool))
                    {
                        values.Add(r[column.ToString()] is DBNull ? "NULL" : r[column.ToString()]);
                    }
                    else
                    {
                        // Single quotes are doubled so the value cannot end the SQL literal;
                        // "O'Brien" becomes 'O''Brien'. A DBNull value becomes the empty string
                        // ''.
                        values.Add("'" + r[column.ToString()].ToString().Replace("'", "''") + "'");
                    }
                }
                items.Add("(" + string.Join(", ", values.ToArray()) + ")");
                rowcounter++;
                // Rows are sent in batches of 10,000 per INSERT statement, so 25,000 rows make
                // three statements of 10,000, 10,000 and 5,000 rows. Each batch is its own
                // statement, so a failure leaves the earlier batches stored.
                if (rowcounter == 10000)
                {
                    Query(
                        dataSourceDatabase,
                        query + string.Join("," + Environment.NewLine, items.ToArray()),
                        folderPath
                    );
                    items = new List<string>();
                    rowcounter = 0;
                }
            }

            //finish off last run
            if (items.Count > 0)
            {
                Query(
                    dataSourceDatabase,
                    query + string.Join("," + Environment.NewLine, items.ToArray()),
                    folderPath
                );
            }
        }

        public static string GetDataSourceDatabase(IDataSource dataSource)
        {
            // Throws when the "datasource" setting is missing, since the indexer is used without a
            // check.
            return dataSource.Settings["datasource"];
        }

        public static string GetFolderPath(IDataSource datasource)
        {
            return datasource.Settings.ContainsKey("folderpath") ? datasource.Settings["folderpath"] : "";
        }
    }

    /// <summary>
    /// Selects the native SQLite provider used by SQLitePCLRaw: the system's libsqlite3. The
    /// choice is made once and frozen.
    /// </summary>
    public static class SqliteProviderInitializer
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static string SelectedProviderName { get; private set; }
        public static string SelectedVersion { get; private set; }

        public static void EnsureInitialized()
        {
            // Double-checked lock: this unlocked check keeps later calls cheap, and the second
            // check inside the lock stops two threads that race past the first one from both
            // setting the provider.
            if (_initialized)
            {
                return;
            }

            lock (Sync)
            {
                if (_initialized)
                {
                    return;
                }

                // The system's libsqlite3 is the provider that loads under Mono on Linux.
                SQLitePCL.ISQLite3Provider chosen = new SQLitePCL.SQLite3Provider_sqlite3();
                string chosenName = "sqlite3";

                SQLitePCL.raw.SetProvider(chosen);
                // Freezing stops any later SetProvider call from swapping the native library under
                // connections that are already open.
                SQLitePCL.raw.FreezeProvider(true);
                SelectedProviderName = chosenName;
                SelectedVersion = FormatSqliteVersionNumber(chosen.sqlite3_libversion_number());
                // Set only after the provider is frozen, so a thread that sees true also sees a
                // provider in place. A throw before this line leaves the flag false, and the next
                // call tries again.
                _initialized = true;

                try
                {
                    LogHelper.Log("SQLite provider: " + SelectedProviderName + " (version " + SelectedVersion + ")");
                }
                catch
                {
                    // Logging failures must not break provider initialization.
                }
            }
        }

        /// <summary>
        /// Decide whether to prefer the OS-installed winsqlite3 over the agent-bundled
        /// e_sqlite3. The bundled e_sqlite3 wins ties; winsqlite3 only wins when it has a
        /// strictly higher version number.
        /// </summary>
        public static bool PreferWinsqlite(int winsqliteVersionNumber, int bundledVersionNumber)
        {
            return winsqliteVersionNumber > bundledVersionNumber;
        }

        public static string FormatSqliteVersionNumber(int versionNumber)
        {
            // SQLite packs the version as major*1000000 + minor*1000 + patch, so 3045001 formats
            // as "3.45.1".
            int major = versionNumber / 1000000;
            int minor = (versionNumber / 1000) % 1000;
            int patch = versionNumber % 1000;
            return string.Format("{0}.{1}.{2}", major, minor, patch);
        }
    }
}
