/*
 * Merges the rows of two earlier action results, found by QueryId1 and QueryId2, into one
 * DataTable named after Id. ReadXml fills the settings from a "union" element, and GetInstance
 * hands them to an ActionInstance. Run builds a schema covering the columns of both results, trims
 * it to Fields, then copies each result's rows into its own table with that schema by column name.
 * The two tables are then joined, with duplicate rows removed by value when Distinct is set, and
 * only a successful join is stored in Result.
 */
using System;
using System.Collections.Generic;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Xml.Schema;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Action that merges the rows of two earlier query results into one table named after Id.
    /// </summary>
    [XmlRoot("union")]
    public class UnionAction : IAction
    {
        public string Id { get; set; }
        public Int32 Order { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// ReadXml never fills this collection, so it stays null unless set elsewhere.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string QueryId1 { get; set; }
        public string QueryId2 { get; set; }
        public bool Distinct { get; set; }
        /// <summary>
        /// Null means every column is kept; when set, it comes from the comma-separated "fields"
        /// attribute.
        /// </summary>
        public List<string> Fields { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // A different root sets nothing, so Enabled and Distinct keep the bool default false
            // and are not given their usual true defaults.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "union")
            {
                Id = reader.GetAttribute("id");

                // An absent or empty "enabled" counts as true; XmlConvert.ToBoolean accepts only
                // "true", "false", "1" or "0" and throws on anything else.
                if (!String.IsNullOrEmpty(reader["enabled"]))
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                else
                    Enabled = true;

                // An absent or empty attribute leaves the query id null.
                if (!String.IsNullOrEmpty(reader["queryid1"]))
                    QueryId1 = reader.GetAttribute("queryid1");

                if (!String.IsNullOrEmpty(reader["queryid2"]))
                    QueryId2 = reader.GetAttribute("queryid2");

                if (!String.IsNullOrEmpty(reader["fields"]))
                    Fields = reader.GetAttribute("fields").Split(',').ToList();

                // Same rule as "enabled": an absent or empty "distinct" means duplicates are
                // removed.
                if (!String.IsNullOrEmpty(reader["distinct"]))
                    Distinct = XmlConvert.ToBoolean(reader.GetAttribute("distinct"));
                else
                    Distinct = true;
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


        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private UnionAction _action;
            /// <summary>
            /// Assigned only on the success path of Run; both failure returns leave it unchanged.
            /// </summary>
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, UnionAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // Checked first because the merged table takes its name from Id.
                if (String.IsNullOrEmpty(_action.Id))
                    return new ActionResult { Success = false, ResultText = "Id is required on the union action" };

                if (_taskData.ActionResults.ContainsKey(_action.QueryId1) && _taskData.ActionResults.ContainsKey(_action.QueryId2))
                {
                    // Clone copies only the columns of the first result; columns found only in the
                    // second result are added, so the merged schema covers both.
                    var resultTable = _taskData.ActionResults[_action.QueryId1].Data.Clone();

                    // Only names are compared, so a column found in both results keeps the first
                    // result's data type.
                    foreach (DataColumn column in _taskData.ActionResults[_action.QueryId2].Data.Columns)
                        if (!resultTable.Columns.Contains(column.ColumnName))
                            resultTable.Columns.Add(column.ColumnName, column.DataType);

                    // Fields is a keep-list, compared case-insensitively; it is split on commas
                    // without trimming, so " b" never matches "b".
                    if (_action.Fields != null)
                        RemoveFieldsFromDataTable(resultTable, _action.Fields);

                    // Cloned after the column pruning so both tables share one schema, which the
                    // row comparison needs.
                    var resultTable2 = resultTable.Clone();

                    // Example: the first result has A,B, the second has B,C, and Fields is "a,c".
                    // The schema is A,C, so first-result rows get C as DBNull and second-result
                    // rows get A as DBNull.
                    FillDataTable(_taskData.ActionResults[_action.QueryId1].Data, resultTable);
                    FillDataTable(_taskData.ActionResults[_action.QueryId2].Data, resultTable2);

                    DataTable unionTable;

                    // CopyToDataTable throws when there are no rows, so an empty schema copy is
                    // used instead.
                    if (resultTable.Rows.Count == 0 && resultTable2.Rows.Count == 0)
                    {
                        unionTable = resultTable.Clone();
                    }
                    else if (_action.Distinct)
                    {
                        // DataRowComparer compares every column value, so duplicates inside one
                        // result are also removed. For example, rows (1,x),(1,x) plus (1,x) give
                        // one row here and three in the branch below. Rows from the first result
                        // come first.
                        unionTable = resultTable.AsEnumerable().Union(resultTable2.AsEnumerable()).Distinct(DataRowComparer.Default).CopyToDataTable();
                    }
                    else
                    {
                        // Enumerable.Union compares DataRow objects by reference, so this branch
                        // keeps every row, duplicates included.
                        unionTable = resultTable.AsEnumerable().Union(resultTable2.AsEnumerable()).CopyToDataTable();
                    }

                    // Later actions look up this table by the union's Id.
                    unionTable.TableName = _action.Id;

                    _result = new ActionResult
                    {
                        Success = true,
                        ResultText = String.Format("Created a union of the queries {0} and {1} successfully with {2} rows.", _action.QueryId1, _action.QueryId2, unionTable.Rows.Count),
                        Data = unionTable
                    };

                    return _result;
                }

                // Also returned when a query id was set but its result is missing; this failure is
                // not stored in Result.
                return new ActionResult
                {
                    Success = false,
                    ResultText = "Both queryid1 and queryid2 must be specified on the union action."
                };
            }

            private void FillDataTable(DataTable dtSource, DataTable dtDestination)
            {
                foreach (DataRow row in dtSource.Rows)
                {
                    var destinationRow = dtDestination.NewRow();

                    foreach (DataColumn column in dtSource.Columns)
                    {
                        // Source columns absent from the pruned schema are dropped, and missing
                        // columns stay DBNull.
                        if (dtDestination.Columns.Contains(column.ColumnName))
                            destinationRow[column.ColumnName] = row[column.ColumnName];
                    }

                    dtDestination.Rows.Add(destinationRow);
                }
            }

            /// <summary>
            /// The names are collected first, because removing a column while enumerating Columns
            /// would throw.
            /// </summary>
            private static void RemoveFieldsFromDataTable(DataTable dataTable, List<string> fields)
            {
                var columnsToRemove = new List<string>();

                foreach (DataColumn column in dataTable.Columns)
                {
                    // If no name in Fields matches, every column is removed and the union has no
                    // columns.
                    var removeColumn = !fields.Contains(column.ColumnName, StringComparer.InvariantCultureIgnoreCase);

                    if (removeColumn)
                        columnsToRemove.Add(column.ColumnName);
                }

                foreach (var col in columnsToRemove)
                {
                    dataTable.Columns.Remove(col);
                }
            }

            /// <summary>
            /// Null until Run succeeds; it is not reset by a later failing run.
            /// </summary>
            public IActionResult Result
            {
                get { return _result; }
            }
        }
    }
}
