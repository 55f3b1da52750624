/*
 * Defines an action, read from XML attributes, that writes the rows of an earlier query result
 * into a SQL Server table, adding or updating them by instanceId. Run requires a query id; when
 * the data has rows and columns and the data source adapter is "mssql", AddOrUpdateRowMSSQL does
 * the work. It fetches only the database rows whose instanceId appears in the input and builds
 * parameterized INSERT and UPDATE commands from the database table's columns. It merges each input
 * row into the fetched table as an update or a new row, then SqlDataAdapter sends the changes in
 * batches. The target table is named by the input DataTable's TableName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot(XML_NODE_NAME)]
    public class DumpFormChangesAction : IAction
    {
        /// <summary>
        /// Only string and Guid columns are mapped; a database column of any other type makes the
        /// lookup throw KeyNotFoundException while the commands are built.
        /// </summary>
        private static readonly Dictionary<Type, SqlDbType> _sqlDbTypeMapping = new Dictionary<Type, SqlDbType>
        {
            { typeof(string), SqlDbType.NVarChar },
            { typeof(Guid), SqlDbType.UniqueIdentifier }
        };

        public const string XML_NODE_NAME = "dumpformchanges";
        #region IAction Properties

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion

        #region DumpFormChangesAction members
        public string QueryId { get; set; }
        public string DataSource { get; set; }
        public string Fields { get; set; }
        #endregion

        #region IAction

        /// <summary>
        /// Each call makes a new instance bound to this configuration and the given task data.
        /// </summary>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Reads attributes only from an element with a matching name, compared
            // case-insensitively. Fields is never read here.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == XML_NODE_NAME.ToLower())
            {
                Id = reader.GetAttributeValue("id", (string)null);
                Enabled = reader.GetAttributeValue("enabled", true);
                QueryId = reader.GetAttributeValue("queryid", (string)null);
                DataSource = reader.GetAttributeValue("datasource", (string)null);
            }
        }
        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

        public class ActionInstance : IActionInstance
        {
            private readonly IConfigSettings _config;
            private readonly ITaskData _taskData;
            private readonly DumpFormChangesAction _action;


            #region IActionInstance Properties

            public IActionResult Result { get; private set; }

            #endregion
            public ActionInstance(IConfigSettings config, ITaskData taskData, DumpFormChangesAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            /// <summary>
            /// Empty data, with no columns or no rows, writes nothing and still reports success,
            /// whatever the adapter. With data, only the "mssql" adapter, in any letter case, is
            /// accepted.
            /// </summary>
            public IActionResult Run()
            {

                if (!string.IsNullOrWhiteSpace(_action.QueryId))
                {
                    var queryData = _taskData.ActionResults[_action.QueryId].Data;
                    var dataSource = _config.DataSources[_action.DataSource];
                    if (queryData.Columns.Count > 0 && queryData.Rows.Count > 0)
                    {
                        if (dataSource.Adapter.ToLower() == "mssql")
                        {
                            FillMssqlTable(queryData);
                        }
                        else
                        {
                            throw new NotImplementedException(_action.QueryId + " - Unknown data adapter: " + dataSource.Adapter);
                        }
                    }

                    Result = new ActionResult()
                    {
                        Success = true,
                        ResultText = "Dumped query \"" + _action.QueryId + "\" successfully in format \"" + dataSource.Adapter + "\".",
                        Data = null
                    };

                }
                else
                {
                    Result = new ActionResult()
                    {
                        Success = false,
                        ResultText = "The dumpquery action requires a valid queryid",
                        Data = null
                    };
                }


                return Result;
            }

            private void FillMssqlTable(DataTable queryData)
            {

                AddOrUpdateRowMSSQL(_config.DataSources[_action.DataSource], queryData);

            }

            private static void AddOrUpdateRowMSSQL(IDataSource datasource, DataTable inputDataTable)
            {
                var tableName = inputDataTable.TableName;

                // The connection string comes from the data source's "connectionstring" setting.
                using (var connection = new SqlConnection(datasource.Settings["connectionstring"]))
                {
                    // The SELECT returns only existing rows whose instanceId is in the input.
                    // UpdateBatchSize groups the generated commands 100 at a time, and Fill opens
                    // and closes the closed connection by itself.
                    var adapter = new SqlDataAdapter(CreateQueryGetRelatedInstances(inputDataTable, tableName), connection)
                    {
                        UpdateBatchSize = 100,
                        FillLoadOption = LoadOption.OverwriteChanges
                    };
                    var fullDbData = new DataTable();
                    adapter.Fill(fullDbData);

                    // Both commands are built from the database table's columns, not the input's,
                    // so input columns missing from the database are ignored after the warning.
                    // The parameter names @p0, @p1 and so on depend on the columns being listed in
                    // the same order here and in SqlCommandFromString.
                    var insertCommandString = CreateQueryInsertCommand(fullDbData, tableName);
                    adapter.InsertCommand = SqlCommandFromString(fullDbData, connection, insertCommandString);

                    var updateCommandString = CreateQueryUpdateCommand(fullDbData, tableName);
                    adapter.UpdateCommand = SqlCommandFromString(fullDbData, connection, updateCommandString);
                    // Binding @instanceId to the original row version makes the WHERE clause match
                    // the row as it was fetched, even when the input overwrote instanceId with a
                    // value differing only in letter case.
                    adapter.UpdateCommand.Parameters.Add("@instanceId", _sqlDbTypeMapping[fullDbData.Columns["instanceId"].DataType], -1, "instanceId").SourceVersion = DataRowVersion.Original;

                    // The merge must happen before Update, because the adapter only sends rows
                    // marked as added or modified.
                    UpdateOrAddRowsToDbData(inputDataTable, fullDbData);

                    connection.Open();
                    adapter.Update(fullDbData);
                    connection.Close();
                }
            }

            private static string CreateQueryInsertCommand(DataTable dataTable, string tableName)
            {
                var columnNames = GetDataTableColumnNames(dataTable);
                var columnNamesFormatted = string.Join(", ", columnNames.Select(c => $"[{c}]"));


                var paramStringList = string.Join(", ", columnNames.Select((column, index) => $"@p{index}"));
                var commandString = $"INSERT INTO [{EscapeIdentifier(tableName)}] ({columnNamesFormatted}) VALUES ({paramStringList})";


                return commandString;

            }

            /// <summary>
            /// Every column, instanceId included, is set; the row is found by the original
            /// instanceId.
            /// </summary>
            private static string CreateQueryUpdateCommand(DataTable dataTable, string tableName)
            {

                var columnNames = GetDataTableColumnNames(dataTable);
                var setList = columnNames.Select((col, index) => $"[{col}] = @p{index}");
                var setListStr = string.Join(", ", setList);

                string commandString =
                    $@"UPDATE [{EscapeIdentifier(tableName)}]
                          SET {setListStr} 
                          WHERE [instanceId] = @instanceId";
                return commandString;
            }

            /// <summary>
            /// One parameter per column, in column order, each reading the row's current value of
            /// that column. UpdateRowSource.None means nothing is read back into the rows after a
            /// command runs.
            /// </summary>
            private static SqlCommand SqlCommandFromString(DataTable dataTable, SqlConnection connection, string commandString)
            {
                var command = new SqlCommand(commandString)
                {
                    UpdatedRowSource = UpdateRowSource.None,
                    Connection = connection
                };
                int pCounter = 0;
                foreach (DataColumn column in dataTable.Columns)
                {
                    command.Parameters.Add($"@p{pCounter++}", _sqlDbTypeMapping[column.DataType], -1, column.ColumnName);
                }

                return command;
            }

            private static void UpdateOrAddRowsToDbData(DataTable dataTable, DataTable targetTable)
            {
                WarnIfDataContainsColumnsNotInDatabase(dataTable, targetTable);

                foreach (DataRow formInstance in dataTable.Rows)
                {
                    var dbForm = GetDbRowForThisInstance(targetTable, formInstance);

                    if (dbForm != null)
                    {
                        UpdateExistingRow(formInstance, dbForm);
                    }
                    else
                    {
                        AddNewRow(dataTable, targetTable, formInstance);
                    }
                }
            }

            /// <summary>
            /// Only prints to the console; the extra columns are skipped and the run goes on.
            /// </summary>
            private static void WarnIfDataContainsColumnsNotInDatabase(DataTable dataTable, DataTable targetTable)
            {
                var columnsInSourceNotInDb = GetDataTableColumnNames(dataTable).Except(GetDataTableColumnNames(targetTable));

                if (columnsInSourceNotInDb.Any())
                {
                    Console.WriteLine("--- WARNING: The following columns are specified in config, but not included in database:");
                    foreach (var column in columnsInSourceNotInDb)
                    {
                        Console.WriteLine(" - '" + column + "'");
                    }
                }
            }

            private static DataRow GetDbRowForThisInstance(DataTable targetTable, DataRow currentRow)
            {
                // The id is lowercased and single quotes are doubled for the filter expression.
                // DataTable string comparisons ignore case by default, so stored ids in any case
                // still match.
                var instanceId = currentRow["instanceId"].ToString().ToLower();
                var dbForms = targetTable.Select($"instanceId = '{instanceId.Replace("'", "''")}'");
                // More than one database row with the same id aborts the whole dump with a
                // DataException.
                if (dbForms.Count() > 1)
                {
                    throw new DataException("InstanceId " + instanceId + " exists more than once in database");
                }

                return dbForms.SingleOrDefault();
            }

            /// <summary>
            /// The IN list is never empty here, because Run calls this only when the input has
            /// rows.
            /// </summary>
            private static string CreateQueryGetRelatedInstances(DataTable dataTable, string tableName)
            {

                var instanceIdsGrouped = GetAllInstanceIdsStringFromDataRows(dataTable);
                var commandString = $"select * from [{EscapeIdentifier(tableName)}] where instanceId IN ({instanceIdsGrouped})";

                return commandString;
            }

            /// <summary>
            /// Columns with no input value keep the new row's default, usually DBNull.
            /// </summary>
            private static void AddNewRow(DataTable dataTable, DataTable targetTable, DataRow sourceRow)
            {
                // New row
                var newRow = targetTable.NewRow();
                UpdateExistingRow(sourceRow, newRow);
                targetTable.Rows.Add(newRow);
            }

            /// <summary>
            /// Null input values never overwrite stored values, and columns the input lacks are
            /// left alone. A row whose name is null keeps the database's existing name, so input
            /// cannot clear a column.
            /// </summary>
            private static void UpdateExistingRow(DataRow sourceRow, DataRow targetRow)
            {
                foreach (DataColumn col in targetRow.Table.Columns)
                {
                    // Only update if source has the column, and the value is not null
                    if (sourceRow.Table.Columns.Contains(col.ColumnName)
                        && !sourceRow.IsNull(col.ColumnName))
                    {
                        targetRow[col.ColumnName] = sourceRow[col.ColumnName];
                    }
                }
            }

            private static string GetAllInstanceIdsStringFromDataRows(DataTable dataTable)
            {
                var instanceIds = new List<string>();

                foreach (DataRow row in dataTable.Rows)
                {
                    // Ids are lowercased before the duplicate check, so "ABC" and "abc" count as
                    // the same id and cause a DataException.
                    instanceIds.Add(row["instanceId"].ToString().ToLower());
                }
                var duplicates = instanceIds.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key);
                if (duplicates.Any())
                {
                    throw new DataException("The following ids exists more than once in data: " + string.Join(", ", duplicates));
                }
                // Each id is quoted with single quotes doubled: o'k becomes 'o''k'.
                string instanceIdsGrouped = string.Join(", ", instanceIds.Select(instanceId => "'" + instanceId.Replace("'", "''") + "'"));

                return instanceIdsGrouped;
            }

            private static string EscapeIdentifier(string identifier)
            {
                // Doubles each closing bracket so the name stays inside its [ ] delimiters: a]b
                // becomes a]]b. A null name stays null.
                return identifier?.Replace("]", "]]");
            }

            private static List<string> GetDataTableColumnNames(DataTable dataTable)
            {

                var columns = new List<string>();

                foreach (DataColumn column in dataTable.Columns)
                {
                    columns.Add(column.ColumnName);
                }
                return columns;
            }
        }
    }

}
