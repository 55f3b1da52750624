/*
 * Runs a query against an SQLite database through SQLiteHelper.Query, using the datasource and the
 * optional folderpath stored by Initialize, then drops columns not named in fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Microsoft.Data.Sqlite;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class SQLiteAdapter : IAdapter
    {
        #region Globals

        private string _dataSource;
        private string _folderpath;
        #endregion

        #region IAdapter Implementation

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            // datasource must be present, and folderpath defaults to an empty string.
            _dataSource = settings["datasource"];
            _folderpath = settings.ContainsKey("folderpath") ? settings["folderpath"] : string.Empty;
        }

        /// <summary>
        /// Each parameter object is cast to SqliteParameter, so any other type throws
        /// InvalidCastException, and null parameters become an empty array. Column names are
        /// collected before removal because the collection cannot change while it is enumerated.
        /// Matching is case-sensitive, and an empty fields list leaves no columns.
        /// </summary>
        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            // Need to convert object[] parameters into DbParameter list
            SqliteParameter[] sqlDbParameters = (dbParameters != null ? Array.ConvertAll<object, SqliteParameter>(dbParameters, parameter => (SqliteParameter)parameter) : new SqliteParameter[0]);

            // Check if we have sqlite db file in the appdata folder
            var dataTable = SQLiteHelper.Query(_dataSource, query, _folderpath, sqlDbParameters);

            // Filter table on required columns
            if (fields != null)
            {
                List<string> removeColumns = new List<string>();
                foreach (DataColumn col in dataTable.Columns)
                {
                    if (!fields.Contains(col.ColumnName))
                        removeColumns.Add(col.ColumnName);
                }
                foreach (string colName in removeColumns)
                {
                    dataTable.Columns.Remove(colName);
                }
            }

            return dataTable;
        }
        #endregion
    }
}
