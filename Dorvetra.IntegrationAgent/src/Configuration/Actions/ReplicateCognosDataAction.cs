/*
 * Copies the rows of an earlier query result into a SQL Server table. Run looks up the DataTable
 * stored under QueryId in the task's action results. It loads the current contents of the target
 * table over the connection string of the named data source, merges the query rows into that copy,
 * and writes the changes back through a SqlDataAdapter whose commands come from a
 * SqlCommandBuilder. ReadXml supplies the query id, table name and data source from a
 * replicatecognosdata element.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Helpers.RestApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Concurrent;
using System.Data.SqlClient;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("replicatecognosdata")]
    public class ReplicateCognosDataAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string QueryId { get; set; }        
        public string DomainObjectId { get; set; }
        public string DataSource { get; set; }
        public string TableName { get; set; }
        public Dictionary<string, string> Fields { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }




        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private ReplicateCognosDataAction _action;


            public ActionInstance(IConfigSettings config, ITaskData taskData, ReplicateCognosDataAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #region IActionInstance Members

            public IActionResult Run()
            {
                // All three settings must be present; if any is missing, nothing is written and a
                // failed result is returned.
                if (_taskData.ActionResults.ContainsKey(_action.QueryId) && !string.IsNullOrEmpty(_action.TableName) && !string.IsNullOrEmpty(_action.DataSource))
                {
                    DataTable results = _taskData.ActionResults[_action.QueryId].Data;
                    // Setting the name and making the first column the primary key changes the
                    // stored result table itself, so later readers of the same QueryId see these
                    // changes. If that column holds duplicate values, the primary key assignment
                    // throws.
                    results.TableName = _action.TableName;
                    results.PrimaryKey = new DataColumn[] { results.Columns[0] };

                    string connectionString = _config.DataSources[_action.DataSource].Settings["connectionstring"];


                    DataTable existingData = new DataTable();

                    using (var connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        // Each dot-separated part is trimmed, stripped of surrounding brackets and
                        // quoted on its own, so "dbo.[Sales Data]" becomes "[dbo].[Sales Data]".
                        string quotedTableName = string.Join(".", _action.TableName.Split('.').Select(part => new SqlCommandBuilder().QuoteIdentifier(part.Trim().Trim('[', ']'))));
                        // The command builder derives its insert and update statements from this
                        // SELECT of every column, so the target table needs a primary key or
                        // unique column for those statements to be generated.
                        SqlDataAdapter adapter = new SqlDataAdapter($"SELECT * FROM {quotedTableName}", connection);

                        // download existing data
                        adapter.Fill(existingData);

                        //merge with current results
                        existingData.Merge(results);

                        // Creating the builder on the adapter lets it supply insert commands when
                        // Update runs; only the update command is set explicitly.
                        SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);

                        // generatte update command (inserts new rows and updates old ones)
                        adapter.UpdateCommand = commandBuilder.GetUpdateCommand(true); // true uses column names for parameter names

                        // apply all updates
                        adapter.Update(existingData);
                    }
                    

                    return new ActionResult() { Success = true, ResultText = "hell yeah!", Data = null};
                }
                else
                {
                    return new ActionResult() { Success = false, ResultText = string.Format("The query \"{0}\" could not be found", _action.QueryId), Data = null };
                }
            }

            private void OnRowUpdated(object sender, SqlRowUpdatedEventArgs args)
            {
                if (args.Status == UpdateStatus.ErrorsOccurred)
                {
                    args.Row.RowError = args.Errors.Message;
                    args.Status = UpdateStatus.SkipCurrentRow;
                }
            }






            public IActionResult Result
            {
                get { return null; }
            }

            #endregion
        }



        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            if (this.Fields == null)
            {
                this.Fields = new Dictionary<string, string>();
            }
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "replicatecognosdata")
            {

                Id = reader.GetAttribute("id");
                // A missing or empty enabled attribute turns the action on. The other attributes
                // are copied only when non-empty; otherwise any earlier value is kept.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }
                
                if (!string.IsNullOrEmpty(reader["domainobjectid"]))
                {
                    DomainObjectId = reader.GetAttribute("domainobjectid");
                }

                if (!string.IsNullOrEmpty(reader["tablename"]))
                {
                    TableName = reader.GetAttribute("tablename");
                }

                if (!string.IsNullOrEmpty(reader["datasource"]))
                {
                    DataSource = reader.GetAttribute("datasource");
                }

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

    }

}
