/*
 * Fetches application messages from an HTTP API and flattens them into a DataTable. Initialize
 * resolves the url, credentials, method and request body from the adapter settings, falling back
 * to the agent configuration. It also creates an API connection unless one was passed to the
 * constructor. Query sends the configured body with its Take set to PAGE_SIZE and reads each
 * response as a JSON array whose "message" column holds another JSON table. It copies the inner
 * values into one result table and repeats the request while a page comes back full.
 */
using Dorvetra.IntegrationAgent.Configuration.Adapters.Models;
using Dorvetra.IntegrationAgent.Extensibility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    public class ApplicationMessageAdapter : IAdapter
    {
        private string _url { get; set; }
        private string _queryurl { get; set; }
        private string _method { get; set; }
        private string _apikey { get; set; }
        private string _username { get; set; }
        private string _password { get; set; }
        /// <summary>
        /// Set either by the constructor that takes a connection or in Initialize; a non-null value
        /// here makes Initialize keep it as it is.
        /// </summary>
        private IApiConnection _connection { get; set; }
        /// <summary>
        /// JSON text turned into an ApplicationMessageBody for every request; only its Take is
        /// changed before sending.
        /// </summary>
        private string _body { get; set; }
        private const string MESSAGE_COLUMN = "message";
        /// <summary>
        /// Rows requested per call; a response with exactly this many outer rows makes Query send
        /// another request.
        /// </summary>
        private const int PAGE_SIZE = 100;

        public ApplicationMessageAdapter() { }

        public ApplicationMessageAdapter(IApiConnection connection)
        {
            _connection = connection;
        }

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            // Each setting key overrides the matching configuration value, and url and queryurl
            // both fall back to ApiUrl. url only initializes the connection; queryurl is the
            // address every request goes to.
            _url = settings.ContainsKey("url") ? settings["url"] : config.ApiUrl;
            _queryurl = settings.ContainsKey("queryurl") ? settings["queryurl"] : config.ApiUrl;

            _username = settings.ContainsKey("username") ? settings["username"] : config.ApiUsername;
            _password = settings.ContainsKey("password") ? settings["password"] : config.ApiPassword;
            _apikey = settings.ContainsKey("apikey") ? settings["apikey"] : config.ApiKey;

            _method = settings.ContainsKey("method") ? settings["method"] : "GET";

            _body = settings.ContainsKey("body") ? settings["body"] : string.Empty;

            // A connection injected through the constructor is used without being initialized
            // here.
            if(_connection != null)
                return;

            _connection = new ApiConnection.ApiConnection(new ApiConnection.UserAgentGenerator());
            _connection.Initialize(_url, _apikey, _username, _password, config.Id, "", true);
        }

        public DataTable Query(string queryExpression, List<string> fields, object[] dbParameters)
        {
            DataTable results = new DataTable();

            // With no connection, or a failed connection check, the caller gets an empty table
            // with no columns rather than an exception.
            if (!EnsureConnected())
                return results;

            string jsonResponse = FetchApplicationMessages();
            int numberOfRecordsInResponse = HandleJsonResponse(ref results, jsonResponse, fields);

            // With PAGE_SIZE 100, a response of 100 rows sends the same request again. A response
            // of 37 rows, or an empty or null response (counted as 0), ends the loop.
            while(numberOfRecordsInResponse == PAGE_SIZE)
            {
                jsonResponse = FetchApplicationMessages();
                numberOfRecordsInResponse = HandleJsonResponse(ref results, jsonResponse, fields);
            }

            return results;
        }

        private bool EnsureConnected()
        {
            if (_connection != null && _connection.EnsureConnection())
                return true;

            return false;
        }

        private string FetchApplicationMessages()
        {
            string requestBody = AddTakeToRequestBody();
            return _connection.Request(_queryurl, "application/json", _method, requestBody, null, null);
        }

        private string AddTakeToRequestBody()
        {
            ApplicationMessageBody body = JsonConvert.DeserializeObject<ApplicationMessageBody>(_body);

            // Whatever Take the configured body holds is replaced, so every request asks for
            // PAGE_SIZE records.
            body.Take = PAGE_SIZE;
            return JsonConvert.SerializeObject(body);
        }

        private int HandleJsonResponse(ref DataTable createdTable, string jsonResponse, List<string> fields)
        {
            if (string.IsNullOrEmpty(jsonResponse))
                return 0;

            // Each object of the JSON array becomes one row of this outer table.
            DataTable tableReturnedFromApi = JsonConvert.DeserializeObject<DataTable>(jsonResponse);

            if (tableReturnedFromApi.Rows.Count == 0)
                return 0;

            PopulateTableData(ref createdTable, tableReturnedFromApi, fields);

            // Counts outer rows, not inner message rows; this count drives the paging loop in
            // Query.
            return tableReturnedFromApi.Rows.Count;
        }

        private void PopulateTableData(ref DataTable createdTable, DataTable retrievedDataTable, List<string> fields)
        {
            // The column set comes from the message of the first row only, so columns that appear
            // only in later rows' messages are not added.
            DataTable innerDataFormat = GetInnerTable(retrievedDataTable.Rows[0], MESSAGE_COLUMN);

            AddColumns(ref createdTable, innerDataFormat, fields);
            AddInnerData(ref createdTable, retrievedDataTable);
        }

        private DataTable GetInnerTable(DataRow sourceRow, string columnName)
        {
            return JsonConvert.DeserializeObject<DataTable>(sourceRow[columnName].ToString());
        }

        /// <summary>
        /// A null or empty fields list takes every inner column; otherwise only the named columns
        /// found in the inner data are added. Columns already in the result, for example from an
        /// earlier page, are not added twice.
        /// </summary>
        private void AddColumns(ref DataTable createdTable, DataTable innerRetrievedTable, List<string> fields)
        {
            foreach (DataColumn column in innerRetrievedTable.Columns)
            {
                if (fields == null || fields.Count == 0)
                {
                    if (!createdTable.Columns.Contains(column.ColumnName))
                        createdTable.Columns.Add(column.ColumnName);
                }
                else if (fields.Contains(column.ColumnName) && !createdTable.Columns.Contains(column.ColumnName))
                    createdTable.Columns.Add(column.ColumnName);
            }
        }

        private void AddInnerData(ref DataTable createdTable, DataTable retrievedDataTable)
        {
            foreach(DataRow row in retrievedDataTable.Rows)
            {
                DataRow newRow = createdTable.NewRow();

                // Each outer row's "message" is parsed again. Only its first inner row is copied,
                // and result columns the inner table lacks stay empty.
                DataTable innerTable = GetInnerTable(row, MESSAGE_COLUMN);
                foreach (DataColumn column in createdTable.Columns)
                {
                    string columnName = column.ColumnName;
                    if (innerTable.Columns.Contains(columnName))
                        newRow[columnName] = innerTable.Rows[0][columnName];
                }

                createdTable.Rows.Add(newRow);
            }
        }
    }
}
