using System;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using CsvHelper;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Schema;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("dumpquery")]
    public class DumpQueryAction : IAction
    {
        #region Properties

        /// <summary>
        /// Gets a unique identifier for this action
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets an integer representing the order this action should be run
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets a boolean flag for enabling/disabling the action
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets a list of child actions for the DumpQueryAction action
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; }

        /// <summary>
        /// Gets and sets the id of the query result to dump
        /// </summary>
        public string QueryId { get; set; }

        /// <summary>
        /// Gets and sets the format the QueryId query is saved as
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Gets and sets the data source id to use for querying
        /// </summary>
        public string DataSource { get; set; }

        public bool Append { get; set; }

        public string Fields { get; set; }

        #endregion

        /// <summary>
        /// Gets a working instance of this action
        /// </summary>
        /// <param name="configSettings">ConfigSettings used for setting values post query</param>
        /// <param name="taskData">Data storage including query information and current state</param>
        /// <returns>Instance of IActionInstance</returns>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Deserializes data from XML
        /// </summary>
        /// <param name="reader">XmlReader to get data from</param>
        public void ReadXml(XmlReader reader)
        {
            // A differently named element leaves every property unset, so Format stays null and
            // Run would fail on ToLower.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "dumpquery")
            {
                Id = reader.GetAttributeValue<string>("id");
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                QueryId = reader.GetAttributeValue<string>("queryid");
                // Format defaults to xml, which is also the branch taken for any unrecognised
                // value.
                Format = reader.GetAttributeValue<string>("format", "xml");
                DataSource = reader.GetAttributeValue<string>("datasource");

                // Append is passed only to the SQLite fill; the MSSQL, CSV and XML outputs do not
                // use it.
                Append = reader.GetAttributeValue<bool>("append", false);
                Fields = reader.GetAttributeValue<string>("fields", "");


            }
        }

        /// <summary>
        /// Serializes data to XML
        /// </summary>
        /// <param name="writer">XmlWriter to write data to</param>
        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #region ActionInstance

        /// <summary>
        /// A working instance of a DumpQuery action
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private DumpQueryAction _action;
            private IActionResult _result;

            #endregion

            #region Properties

            /// <summary>
            /// Gets final result of running action
            /// </summary>
            public IActionResult Result => this._result;

            #endregion

            #region Construction

            /// <summary>
            /// Creates new instance of the DumpQuery action instance
            /// </summary>
            /// <param name="config">ConfigSettings used for setting values post query</param>
            /// <param name="taskData">Data storage including query information and current state</param>
            /// <param name="action">Outer DumpQuery action data</param>
            public ActionInstance(IConfigSettings config, ITaskData taskData, DumpQueryAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion

            #region Methods

            /// <summary>
            /// Runs action of dumping the query results
            /// </summary>
            /// <returns>Result of success or fail with string results</returns>
            public IActionResult Run()
            {
                // A missing or empty QueryId returns a failure without assigning _result, so
                // Result keeps its earlier value.
                if (!string.IsNullOrEmpty(_action.QueryId))
                {

                    // The indexer is used directly, so a QueryId with no stored result fails with
                    // the dictionary's own exception rather than a failed result.
                    DataTable result = _taskData.ActionResults[_action.QueryId].Data;
                    

                    // Format is compared case-insensitively; anything other than sqlite, mssql or
                    // csv falls through to the XML file.
                    if (_action.Format.ToLower() == "sqlite")
                    {
                        FillSqliteTable(result);
                    }
                    else
                        if (_action.Format.ToLower() == "mssql")
                        {
                            FillMssqlTable(result);
                        }
                        else
                            if (_action.Format.ToLower() == "csv")
                            {
                                CreateCsvFile(result);
                            }
                            else
                            {
                                // The file name is the lower-cased action Id, so two dump actions
                                // whose Ids differ only by case write the same file.
                                result.WriteXml(Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".xml"));
                            }




                    _result = new ActionResult
                    { Success = true, ResultText = $"Dumped query \"{_action.QueryId}\" successfully in format \"{ _action.Format}\".", Data = null };
                }
                else
                {
                    return new ActionResult
                    { Success = false, ResultText = $"The dumpquery action requires a valid queryid", Data = null };
                }
                return _result;
            }

            #endregion

            #region SQLite
            private void FillSqliteTable(DataTable queryData)
            {
                // A result with no columns writes nothing but Run still reports success.
                if (queryData.Columns.Count == 0)
                    return;

                // Get the destination datasource from the config:
                IDataSource dataSource = _config.DataSources[_action.DataSource];

                // See if the table exists, if not create it:
                SQLiteHelper.CreateTableIfNotExists(dataSource, queryData, _action.Id);

                // Fill the table with the data of the query:
                SQLiteHelper.FillTable(dataSource, queryData, _action.Id, _action.Append);
            }
            #endregion

            #region MSSQL
            private void FillMssqlTable(DataTable queryData)
            {
                if (queryData.Columns.Count == 0)
                    return;

                // Get the destination datasource from the config:
                IDataSource dataSource = _config.DataSources[_action.DataSource];

                // Fill the table with the data of the query:
                SQLHelper.FillTable(_config, dataSource, queryData, _action.Id);
            }
            #endregion

            #region Csv
            private void CreateCsvFile(DataTable dt)
            {
                // append is false, so each run overwrites the previous CSV rather than adding to
                // it.
                using (TextWriter writer = new StreamWriter(Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".csv"), false, Encoding.UTF8))
                {
                    // CurrentCulture sets the delimiter and number formats, so the same data can
                    // produce different files on machines with different regional settings.
                    using (var csvWriter = new CsvWriter(writer, CultureInfo.CurrentCulture, leaveOpen: false))
                    {
                        // Write columns
                        foreach (DataColumn column in dt.Columns)
                        {
                            csvWriter.WriteField(column.ColumnName);
                        }
                        // The header row is always written, so a result with no rows still yields
                        // a file with column names.
                        csvWriter.NextRecord();

                        // Write row values
                        foreach (DataRow row in dt.Rows)
                        {
                            foreach (DataColumn column in dt.Columns)
                            {
                                csvWriter.WriteField(row[column]);
                            }
                            csvWriter.NextRecord();
                        }
                    }
                }
            }

            #endregion
        }
        #endregion
    }
}
