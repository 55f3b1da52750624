/*
 * Reads a replicateusers element that names an earlier query and maps field names to constants or
 * column templates. When run, it pushes the query's rows to the API as users in batches and then
 * sends the collected origin keys. Run finds the query's DataTable in the task's action results
 * and builds a User table whose columns are the configured fields. It fills that table ten rows at
 * a time and posts each batch as XML with its schema in sync mode. Last, it posts every OriginKey
 * value, comma-separated, in disable mode. A query with no rows or more than 10000 rows fails
 * before any request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Dorvetra.IntegrationAgent.Configuration;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("replicateusers")]
    public class ReplicateUsersAction : IAction
    {
        /// <summary>
        /// Upper limit on query rows; more rows end the run before any request is made.
        /// </summary>
        private const int MAX_AMOUNT = 10000;
        /// <summary>
        /// Rows per sync request: 25 rows make three requests of 10, 10 and 5.
        /// </summary>
        private const int BATCH_SIZE = 10;

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string QueryId { get; set; }
        public string DomainObjectId { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// Column name to value: a value with fewer than two $ signs is a constant for every row,
        /// and one with two or more is a template whose text between the first and last $ names a
        /// query column.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // An existing dictionary is kept, so repeated reads add to or overwrite its entries.
            if (Fields == null)
                Fields = new Dictionary<string, string>();

            // Unlike the message action, a self-closing replicateusers element is rejected here,
            // leaving every property at its default, Enabled as false included; the name check
            // ignores case.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "replicateusers")
            {
                this.Id = reader.GetAttribute("id");

                // A missing or empty enabled attribute means enabled; other values must be
                // accepted by XmlConvert.ToBoolean.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    this.Enabled = true;
                }

                // queryid, domainobjectid and origin are copied only when non-empty; otherwise the
                // property keeps its current value.
                if (!string.IsNullOrEmpty(reader["queryid"]))
                {
                    this.QueryId = reader.GetAttribute("queryid");
                }

                if (!string.IsNullOrEmpty(reader["domainobjectid"]))
                {
                    this.DomainObjectId = reader.GetAttribute("domainobjectid");
                }

                if (!string.IsNullOrEmpty(reader["origin"]))
                {
                    this.Origin = reader.GetAttribute("origin");
                }

                // Moves onto the children; the loop stops at the closing tag.
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "field")
                    {
                        // Text-only content, trimmed; a repeated field name keeps the last value,
                        // and a missing name attribute makes the key null, which the dictionary
                        // rejects with ArgumentNullException.
                        Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private Extensibility.IConfigSettings _config;
            private Extensibility.ITaskData _taskData;
            private ReplicateUsersAction _action;

            public ActionInstance(Extensibility.IConfigSettings config, Extensibility.ITaskData taskData, ReplicateUsersAction action)
            {
                this._config = config;
                this._taskData = taskData;
                this._action = action;
            }

            public IActionResult Run()
            {
                // The referenced query must have produced a result earlier in the same task;
                // otherwise the run fails with a not-found result.
                if (this._taskData.ActionResults.ContainsKey(this._action.QueryId))
                {
                    StringBuilder originKeys = new StringBuilder();

                    DataTable dt = new DataTable();
                    dt.TableName = "User";

                    // Template fields are filled row by row below, while constant fields get their
                    // value from the column default.
                    List<string> advancedFields = new List<string>();

                    foreach (var fieldName in this._action.Fields.Keys)
                    {
                        DataColumn col = new DataColumn(fieldName);
                        // Example: "staff" and "a$b" are constants, "$Email$" and "u_$Login$" are
                        // templates.
                        if (this._action.Fields[fieldName].Count(c => c == '$') < 2)
                        {
                            // NewRow applies DefaultValue when it creates a row, so every row gets
                            // the constant without further code.
                            col.DefaultValue = this._action.Fields[fieldName];
                        }
                        else
                        {
                            advancedFields.Add(fieldName);
                        }
                        dt.Columns.Add(col);
                    }

                    // Make sure max number of users does not exceed the maximum amount
                    DataTable queryData = this._taskData.ActionResults[this._action.QueryId].Data;
                    int totalNumberOfUsers = queryData.Rows.Count;
                    if (totalNumberOfUsers > MAX_AMOUNT)
                    {
                        return new ActionResult()
                        {
                            Success = false,
                            ResultText = string.Format(@"The user replication could be performed because the number of items in query ""{0}"" exceeded the maximum allowed amount ({1}).", this._action.QueryId, MAX_AMOUNT),
                            Data = null
                        };
                    }
                    int numberOfBatches = CalculateNumberOfBatches(totalNumberOfUsers, BATCH_SIZE);

                    // Only a query with no rows produces zero batches.
                    if (numberOfBatches == 0)
                    {
                        return new ActionResult()
                        {
                            Success = false,
                            ResultText = string.Format(@"No replication could be performed because the query ""{0}"" returned 0 items.", this._action.QueryId),
                            Data = null
                        };
                    }

                    // One connection serves every batch request and the final disable request.
                    Extensibility.IApiConnection apiConnection = this._config.GetAPIConnection(true);

                    for (int numBatch = 0; numBatch < numberOfBatches; numBatch++)
                    {
                        // The same table and columns serve every batch; clearing the rows keeps
                        // each request to at most BATCH_SIZE rows.
                        dt.Rows.Clear();

                        // The second condition ends the last partial batch: with 25 rows, batch 2
                        // runs i from 0 to 4, covering rows 20 to 24.
                        for (int i = 0; i < BATCH_SIZE && numBatch * BATCH_SIZE + i < totalNumberOfUsers; i++)
                        {
                            int rowIndex = numBatch * BATCH_SIZE + i;

                            DataRow newRow = dt.NewRow();

                            foreach (var advancedField in advancedFields)
                            {
                                string advancedFieldValue = this._action.Fields[advancedField];

                                // Example: "u_$Login$@x" gives start 3 and end 8, so colName is
                                // Login and row value jdoe yields u_jdoe@x. Text between the first
                                // and last $ is taken whole, so "$a$b$" names column a$b.
                                int colNameStart = advancedFieldValue.IndexOf("$") + 1;
                                int colNameEnd = advancedFieldValue.LastIndexOf("$");

                                string colName = advancedFieldValue.Substring(colNameStart, colNameEnd - colNameStart);
                                // The query value is concatenated as a string, so DBNull becomes
                                // an empty string; a column missing from the query throws
                                // ArgumentException.
                                string newValue = advancedFieldValue.Substring(0, colNameStart - 1) + queryData.Rows[rowIndex][colName] + ((advancedFieldValue.Length > colNameEnd) ? advancedFieldValue.Substring(colNameEnd + 1) : "");

                                newRow[advancedField] = newValue;
                            }

                            dt.Rows.Add(newRow);

                            // A comma precedes every key except row 0's, so keys from all batches
                            // form one list such as k1,k2,k3.
                            if (rowIndex > 0)
                            {
                                originKeys.Append(",");
                            }
                            // A field named OriginKey must be configured, or reading this column
                            // throws ArgumentException.
                            originKeys.Append((string)newRow["OriginKey"]);
                        }

                        string dtStr = null;
                        using (var writer = new StringWriter())
                        {
                            // WriteSchema places the column definitions in the document ahead of
                            // the rows.
                            dt.WriteXml(writer, XmlWriteMode.WriteSchema);
                            dtStr = writer.ToString();
                        }

                        apiConnection.Request(new Uri(this._config.ApiUrl).GetLeftPart(UriPartial.Authority) + string.Format("/API/ReplicateUsers.aspx?domainobjectid={0}&origin={1}&mode=sync", this._action.DomainObjectId, this._action.Origin), "text/xml", "POST", dtStr, this._action.GetType(), apiConnection.Ticket);
                    }

                    dt.Dispose();
                    dt = null;

                    // Sent once after every sync batch, with the keys of all replicated rows as
                    // the request body.
                    apiConnection.Request(new Uri(this._config.ApiUrl).GetLeftPart(UriPartial.Authority) + string.Format("/API/ReplicateUsers.aspx?domainobjectid={0}&origin={1}&mode=disable", this._action.DomainObjectId, this._action.Origin), "text/xml", "POST", originKeys.ToString(), this._action.GetType(), apiConnection.Ticket);

                    return new ActionResult()
                    {
                        Success = true,
                        ResultText = string.Format(@"Successfully replicated users to domain ""{0}""", this._action.DomainObjectId),
                        Data = null
                    };
                }
                else
                {
                    return new ActionResult()
                    {
                        Success = false,
                        ResultText = string.Format(@"The query ""{0}"" could not be found", this._action.QueryId),
                        Data = null
                    };
                }
            }

            public IActionResult Result
            {
                // Always null; the outcome exists only as Run's return value.
                get { return null; }
            }

            /// <summary>
            /// Ceiling division: 25 items with size 10 give 2 remainder 5, so 3; 20 give exactly 2;
            /// 0 give 0.
            /// </summary>
            private int CalculateNumberOfBatches(int totalNumberOfItems, int batchSize)
            {
                if (totalNumberOfItems % batchSize == 0)
                {
                    return totalNumberOfItems / batchSize;
                }
                else
                {
                    return (totalNumberOfItems / batchSize) + 1;
                }
            }
        }
    }
}
