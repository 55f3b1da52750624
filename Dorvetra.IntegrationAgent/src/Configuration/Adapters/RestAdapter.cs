/*
 * Fetches data from an HTTP API into a DataTable. Initialize takes the URL, credentials, API key
 * and method from the settings, falling back to the config's API values, and prepares an
 * ApiConnection. Query splits its text at '|' into a sub-URL and a parameter string and picks one
 * of four paths. The /lists/ and GET paths page through GetResponse, build columns from the first
 * page and copy rows with AddData. A /file sub-URL saves a download to disk, and any other method
 * sends one form request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorvetra.IntegrationAgent.Configuration.ApiConnection;
using Dorvetra.IntegrationAgent.Extensibility;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class RestAdapter : IAdapter
    {

        #region Properties

        private string _url { get; set; }
        private string _method { get; set; }
        private string _apikey { get; set; }
        private string _username { get; set; }
        private string _password { get; set; }
        private ApiConnection.ApiConnection _connection { get; set; }
        #endregion

        #region Implementation of IAdapter

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _url = settings.ContainsKey("url") ? settings["url"] : config.ApiUrl;
            _username = settings.ContainsKey("username") ? settings["username"] : config.ApiUsername;
            _password = settings.ContainsKey("password") ? settings["password"] : config.ApiPassword;
            _apikey = settings.ContainsKey("apikey") ? settings["apikey"] : config.ApiKey;
            _method = settings.ContainsKey("method") ? settings["method"] : "GET";

            _connection = new ApiConnection.ApiConnection(new UserAgentGenerator());
            _connection.Initialize(_url, _apikey, _username, _password, config.Id, "", true);
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            var newTable = new DataTable();

            try
            {
                // Text before the first '|' is the sub-URL and text after it is the parameters. A
                // third part is ignored, and a null query ends in the ApplicationException below.
                var queryParts = query.Split("|".ToCharArray());
                var subUrl = queryParts[0];
                var parameters = queryParts.Length > 1 ? queryParts[1] : string.Empty;

                // A connection that cannot be established yields an empty table instead of an
                // error.
                if (_connection == null || _connection.EnsureConnection() == false)
                {
                    return newTable;
                }

                // The prefix test is case-insensitive, and pages of 50 rows are fetched until one
                // comes back shorter. 120 rows take requests at 0, 50 and 100, while exactly 100
                // rows take a fourth request that returns none.
                if (subUrl.ToLower().StartsWith("/lists/"))
                {
                    int start = 0;
                    int batchSize = 50;

                    var jsonresult = GetListJsonData(subUrl, start, batchSize, parameters);
                    AddColumns(newTable, jsonresult, fields);
                    AddData(newTable, jsonresult);

                    while(jsonresult.Rows.Count == batchSize)
                    {
                        start += batchSize;
                        jsonresult = GetListJsonData(subUrl, start, batchSize, parameters);
                        AddData(newTable, jsonresult);
                    }
                }
                else if (subUrl.ToLower().EndsWith("/file"))
                {
                    // The parameter part is the destination file path. File.Create overwrites an
                    // existing file, and the returned table stays empty.
                    using (var stream = GetApiStream(subUrl))
                    {
                        using (var destinationStream = System.IO.File.Create(parameters))
                        {
                            stream.CopyTo(destinationStream);
                        }
                    }
                }
                else if (_method.ToLower() == "get")
                {
                    int start = 0;
                    int batchSize = 1000;

                    // The first page asks for 1000 rows. If it returns neither TotalCount rows nor
                    // 1000 rows, that count becomes the page size. With a server cap of 200 and
                    // 450 records, pages start at 0, 200 and 400, and the last page, with 50 rows,
                    // ends the loop. A first page holding all rows, such as 30 of 30, keeps 1000
                    // and stops at once.
                    var jsonresult = GetJsonData(subUrl, start, batchSize, parameters);
                    AddColumns(newTable, jsonresult.Data, fields);
                    AddData(newTable, jsonresult.Data);

                    //Paging
                    if (jsonresult.Data.Rows.Count != jsonresult.TotalCount)
                    {
                        //Set the batchSize equal to the amount of records returned(when there is no totalcount (?dataformid=), the default 1000 as take sets wrong rowcount)
                        if (jsonresult.Data.Rows.Count != batchSize)
                        {
                            batchSize = jsonresult.Data.Rows.Count;
                        }
                    }

                    while (jsonresult.Data.Rows.Count == batchSize)
                    {
                        start += batchSize;
                        jsonresult = GetJsonData(subUrl, start, batchSize, parameters);
                        AddData(newTable, jsonresult.Data);
                    }
                }
                else
                {
                    // Any other method sends the parameter string as a form body and only checks
                    // the success flag of the reply. Nothing is added to the table.
                    var jsonresult =
                                Newtonsoft.Json.JsonConvert.DeserializeObject<RestOperationResult>(
                                    _connection.Request(_url + subUrl, "application/x-www-form-urlencoded", _method, parameters));

                    if (jsonresult.success.ToString().ToLower() == "false")
                    {
                        throw new ApplicationException(string.Format("Could not perform POST '{0}'", _url + query));
                    }
                }
            }
            catch (Exception)
            {
                // Every exception from the try block, including the one for a failed request, is
                // replaced by this one naming the query, without the original as its inner
                // exception.
                throw new ApplicationException("Could not get data for query '" + query + "'");
            }

            return newTable;
        }


        private DataTable GetListJsonData(string queryExpression, int start, int batchSize, string parameters)
        {
            var response = GetResponse(queryExpression, start, batchSize, parameters);

            return JsonConvert.DeserializeObject<DataTable>(response);
        }

        private JsonResultDataTableEntity GetJsonData(string queryExpression, int start, int batchSize, string parameters)
        {
            var response = GetResponse(queryExpression, start, batchSize, parameters);

            return JsonConvert.DeserializeObject<JsonResultDataTableEntity>(response);
        }

        /// <summary>
        /// The /lists/ path pages with skip and take, and others page with start and max. Extra
        /// parameters go after the paging pair: "/items?type=a" with start 1000, size 1000 and
        /// "sort=name" becomes "/items?type=a&amp;start=1000&amp;max=1000&amp;sort=name". The
        /// configured method is sent with an empty body.
        /// </summary>
        private string GetResponse(string queryExpression, int start, int batchSize, string parameters)
        {
            var startParameter = "start";
            var takeParameter = "max";

            if (UseSkipTakeAsPage(queryExpression))
            {
                startParameter = "skip";
                takeParameter = "take";
            }

            var queryChar = queryExpression.Contains('?') ? "&" : "?";
            parameters = (parameters.Length > 0 && !parameters.StartsWith("&") ? "&" : "") + parameters;

            // Ensure start and take is last in querystring
            var queryString = $"{queryExpression}{queryChar}{startParameter}={start}&{takeParameter}={batchSize}{parameters}";

            return _connection.Request(_url + queryString, "application/x-www-form-urlencoded", _method, "");
        }

        private bool UseSkipTakeAsPage(string queryExpression)
        {
            if (queryExpression.ToLower().StartsWith("/lists/"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Columns come from the first page only and are added as string columns in the response's
        /// order. When fields is given, a listed field that is absent from the response gets no
        /// column.
        /// </summary>
        private void AddColumns(DataTable newTable, DataTable jsonresult, List<string> fields)
        {
            foreach (DataColumn column in jsonresult.Columns)
            {
                if (fields == null)
                {
                    newTable.Columns.Add(column.ColumnName);
                }
                else
                {
                    if (fields.Contains(column.ColumnName))
                    {
                        newTable.Columns.Add(column.ColumnName);
                    }
                }
            }
        }

        /// <summary>
        /// Values are copied by column name. A column missing from a later page leaves those cells
        /// DBNull, and response columns not in the table are dropped.
        /// </summary>
        private void AddData(DataTable existingTable, DataTable jsonresult)
        {
            foreach (DataRow jsonRow in jsonresult.Rows)
            {
                var row = existingTable.NewRow();

                foreach (DataColumn column in existingTable.Columns)
                {
                    var columnName = column.ColumnName;

                    if (jsonresult.Columns.Contains(columnName))
                    {
                        row[columnName] = jsonRow[columnName];
                    }
                }

                existingTable.Rows.Add(row);
            }
        }

        /// <summary>
        /// A plain HttpWebRequest always uses GET and sends the connection's Ticket as a header.
        /// The caller must dispose the returned stream.
        /// </summary>
        private System.IO.Stream GetApiStream(string subUrl)
        {
            System.Net.HttpWebRequest request = System.Net.WebRequest.Create(_url + subUrl) as System.Net.HttpWebRequest;
            request.Method = "GET";
            request.Headers.Add("Ticket", _connection.Ticket);

            return request.GetResponse().GetResponseStream();
        }

        #endregion
    }

}
