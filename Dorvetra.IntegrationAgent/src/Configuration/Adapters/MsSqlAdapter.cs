/*
 * Runs a SQL Server query into a DataTable. Initialize stores the connection string and an
 * optional command timeout. Query opens a new connection on each call, fills the table, then drops
 * any column not listed in fields.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class MsSqlAdapter : IAdapter
    {
        #region Globals
        private string _connectionString;
        private int _commandtimeout;
        #endregion

        #region IAdapter Implementation

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _connectionString = settings["connectionstring"];

            _commandtimeout = 0;    // Default 0 sec (no time-out) command           
            // commandtimeout is optional, and only a whole number from 1 to 300 is kept. So "600"
            // or "abc" is logged and leaves 0, and a missing key leaves 0 without logging.
            if (settings.TryGetValue("commandtimeout", out string timeout))
            {
                if (int.TryParse(timeout, out int seconds))
                {
                    if (seconds >= 1 && seconds <= 300)
                    {
                        _commandtimeout = seconds;
                        return;
                    }
                    else
                        config.Log("Invalid command timeout value. It should be between 1 and 300 seconds.");
                }
                else
                    config.Log("Command timeout value is not a valid integer.");
            }
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            DataTable newTable = new DataTable();
            using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
            {
                sqlConnection.Open();
                using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(query, sqlConnection))
                {
                    // AddRange takes the objects as they are given, so each must be a
                    // SqlParameter.
                    if (dbParameters != null) { sqlAdapter.SelectCommand.Parameters.AddRange(dbParameters); }

                    // When the stored value is 0, the command keeps SqlCommand's own default
                    // timeout.
                    if (_commandtimeout != 0) { sqlAdapter.SelectCommand.CommandTimeout = _commandtimeout; }

                    sqlAdapter.Fill(newTable);
                }
                // Names are gathered first and removed afterwards because the column collection
                // cannot change while it is enumerated. The match is case-sensitive, and an empty
                // fields list removes every column.
                if (fields != null)
                {
                    // Filter table on required columns
                    List<string> removeColumns = new List<string>();
                    foreach (DataColumn col in newTable.Columns)
                    {
                        if (!fields.Contains(col.ColumnName))
                            removeColumns.Add(col.ColumnName);
                    }
                    foreach (string colName in removeColumns)
                    {
                        newTable.Columns.Remove(colName);
                    }
                }
            }
            return newTable;
        }


        #endregion
    }
}
