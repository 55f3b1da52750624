/*
 * Sends a message to a platform application or instance over IApiConnection, with parameters built
 * from configured templates and earlier action results. ReadXml reads the target, message,
 * filtering, attachment and form-input attributes, plus `<param>` and `<attachment>` children.
 * With a QueryId, Run sends one multipart form request per row of that earlier query's table,
 * passing the row index for parameter substitution, optionally attaching the files listed in the
 * row's "attachments" column, and pausing one second after each request. Without a QueryId,
 * parameters are resolved once and sent either to an application, which returns a one-row
 * InstanceId table, or to an instance, which may first set fields on a template object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Threading;
using System.IO;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    //  SendMessageAction class
    //
    //  Represents a SendMessage action, allowing view instance parameters to be set, and a message on the instance to be sent to trigger
    //  processing.

    [XmlRoot(ElementName = "sendmessage")]
    public class SendMessageAction: IAction, IOrderedConfigItem, IXmlSerializable
    {
        /// <summary>
        /// Only groups the row loop; every row is still sent as its own request.
        /// </summary>
        private const int BATCH_SIZE = 10;

        public string Id { get; set; } = null;
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; } = null;
        /// <summary>
        /// The Id of an earlier action whose Data table decides how many messages are sent, one per
        /// row.
        /// </summary>
        public string QueryId { get; set; } = null;
        public string ApplicationId { get; set; } = null;
        public string InstanceId { get; set; } = null;
        public string MessageName { get; set; } = null;
        /// <summary>
        /// Keyed by the `&lt;param name&gt;` attribute; a repeated name keeps the last value read.
        /// </summary>
        public Dictionary<string, string> Params { get; set; } = null;
        /// <summary>
        /// Field names in declared order; GetAttachmentFields pairs them with the files by
        /// position.
        /// </summary>
        public List<string> Attachments { get; set; } = null;
        /// <summary>
        /// Passed unchanged to MultipartFormRequest; ReadXml stores an empty string, not null, when
        /// the attribute is missing.
        /// </summary>
        public string ParamFilters { get; set; } = null;
        public bool IncludeAttachments { get; set; } = false;
        /// <summary>
        /// ReadXml defaults this to true, while IncludeAttachments defaults to false.
        /// </summary>
        public bool DeleteAttachments { get; set; }

        public bool SendParametersAsFormInput { get; set; } = false;

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Params and Attachments are only created when null, so reading again on the same object
        /// adds to them.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            //  Initialize parameters and attachments
            if (Params == null)
            {
                Params = new Dictionary<string, string>();
            }
            if (Attachments == null)
            {
                Attachments = new List<string>();
            }

            //  Parse XML
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "sendmessage")
            {
                this.Id = reader.GetAttribute("id");

                //  Enabled
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    this.Enabled = true;
                }

                //  Targets and message
                if (!string.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }
                if (!string.IsNullOrEmpty(reader["applicationid"]))
                {
                    ApplicationId = reader.GetAttribute("applicationid");
                }
                if (!string.IsNullOrEmpty(reader["instanceid"]))
                {
                    InstanceId = reader.GetAttribute("instanceid");
                }
                if (!string.IsNullOrEmpty(reader["message"]))
                {
                    MessageName = reader.GetAttribute("message");
                }

                //  Parameter filters
                if (!string.IsNullOrEmpty(reader["paramfilters"]))
                {
                    ParamFilters = reader.GetAttribute("paramfilters");
                }
                else
                {
                    // An empty string rather than null when the attribute is absent.
                    ParamFilters = "";
                }

                //  Attachment handling
                if (!string.IsNullOrEmpty(reader["includeattachments"]))
                {
                    IncludeAttachments = XmlConvert.ToBoolean(reader.GetAttribute("includeattachments"));
                }
                else
                {
                    IncludeAttachments = false;
                }
                if (!string.IsNullOrEmpty(reader["deleteattachments"]))
                {
                    DeleteAttachments = XmlConvert.ToBoolean(reader.GetAttribute("deleteattachments"));
                }
                else
                {
                    // Deletion of attachment directories is on unless the attribute turns it off.
                    DeleteAttachments = true;
                }

                //  Send parameters as form input
                if (!string.IsNullOrEmpty(reader["sendparametersasforminput"]))
                {
                    SendParametersAsFormInput = XmlConvert.ToBoolean(reader.GetAttribute("sendparametersasforminput"));
                }
                else
                {
                    SendParametersAsFormInput = false;
                }

                // Steps past the `<sendmessage>` start tag to its first child.
                reader.Read();

                //  Parameters (<param>) and attachment fields (<attachment>)
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // An empty `<param/>` does not match this branch and is skipped, so it
                        // adds no entry.
                        Params[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else if (reader.LocalName.ToLower() == "attachment")
                    {
                        // Only the name attribute is used, and empty `<attachment name="x"/>`
                        // elements are accepted.
                        Attachments.Add(reader.GetAttribute("name"));
                        reader.Skip();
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

        public class ActionInstance: IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private SendMessageAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, SendMessageAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                //  If we have a QueryId use it to send data
                if (!string.IsNullOrEmpty(_action.QueryId))
                {
                    //  Check data exists from query
                    if (_taskData.ActionResults.ContainsKey(_action.QueryId))
                    {
                        // The connection is obtained before the row count check, so it is created
                        // even when there are no rows to send.
                        IApiConnection connection = _config.GetAPIConnection(true);
                        DataTable queryResultData = _taskData.ActionResults[_action.QueryId].Data;
                        // A query with no rows counts as success and makes no API call.
                        if (queryResultData.Rows.Count == 0) return new ActionResult() { Success = true, ResultText = "No data in query", Data = null };
                        int totalNumberOfItems = queryResultData.Rows.Count;
                        // For example, 23 rows with a batch size of 10 give 3 batches.
                        int totalNumberOfBatches = CalculateNumberOfBatches(totalNumberOfItems, BATCH_SIZE);

                        StringBuilder returnMessage = new StringBuilder();

                        //  Send data in batches
                        for (int i = 0; i < totalNumberOfBatches; i++)
                        {
                            for (int j = 0; j < BATCH_SIZE; j++)
                            {
                                // Ends the last, partial batch: with 23 rows, batch 2 stops at j =
                                // 3 because index 23 is past the last row.
                                if (i * BATCH_SIZE + j >= totalNumberOfItems) break;
                                int index = i * BATCH_SIZE + j;
                                // Each row gets its own parameter set; ProcessParameters is given
                                // the row index along with the configured params, variables and
                                // earlier results.
                                Dictionary<string, string> newParams = VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults, index);

                                Dictionary<string, string> attachmentFields = new Dictionary<string, string>();

                                string attachmentFilePaths = "";
                                // Attachments are only read when enabled and the query table has
                                // an "attachments" column; the value holds file paths separated by
                                // semicolons.
                                if (_action.IncludeAttachments && queryResultData.Columns.Contains("attachments"))
                                {
                                    attachmentFilePaths = queryResultData.Rows[index]["attachments"].ToString();
                                    attachmentFields = GetAttachmentFields(attachmentFilePaths, _action.Attachments);
                                }
                                
                                string response = connection.MultipartFormRequest($"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.0/apps/{VariableHelper.ProcessParameter(_action.ApplicationId, _config.Variables, _taskData.ActionResults)}?message={VariableHelper.ProcessParameter(_action.MessageName, _config.Variables, _taskData.ActionResults)}", 
                                    newParams, _action.GetType(), _action.ParamFilters, _action.IncludeAttachments, attachmentFields, connection.Ticket);
                                returnMessage.AppendLine(response);

                                // The one-second pause follows every request, including the last,
                                // so 23 rows take at least 23 seconds.
                                Thread.Sleep(1000);

                                if (_action.DeleteAttachments)
                                {
                                    // Deletes the whole directory containing each listed file,
                                    // recursively, after the request; when attachments were not
                                    // read the path list is empty and nothing is deleted.
                                    foreach (string filePath in attachmentFilePaths.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>())
                                    {
                                        FileInfo file = new FileInfo(filePath);
                                        if (file.Directory.Exists)
                                        {
                                            file.Directory.Delete(true);
                                        }
                                    }
                                }
                            }
                        }

                        // The responses are joined one per line, and this path reports success
                        // whenever no exception is thrown.
                        return new ActionResult() { Success = true, ResultText = returnMessage.ToString(), Data = null };
                    }
                    else
                    {
                        return new ActionResult() { Success = false, ResultText = $"The query \"{_action.QueryId}\" could not be found", Data = null };
                    }
                }
                else
                {
                    //  Use Params collection as defined in the <sendmessage> action
                    var processedParams = VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults);
                    string messageName = _action.MessageName;
                    // A message name containing "$" is replaced by the value of the first
                    // processed parameter whose key contains "message"; if there is none, the
                    // value is null.
                    if(!string.IsNullOrEmpty(messageName) && messageName.Contains("$")) messageName = processedParams.Where(kvp => kvp.Key.Contains("message")).FirstOrDefault().Value;

                    //  Get API connection
                    IApiConnection connection = _config.GetAPIConnection(true);
                    // When both ids are set, the application id wins and InstanceId is ignored.
                    if (!string.IsNullOrEmpty(_action.ApplicationId))
                    {
                        string appId = VariableHelper.ProcessParameter(_action.ApplicationId, _config.Variables, _taskData.ActionResults);

                        string attachmentFilePaths = "";
                        if (_action.IncludeAttachments)
                        {
                            // Scans every earlier result; the last one in enumeration order that
                            // has rows and an "attachments" column wins, and only its first row is
                            // used.
                            foreach (string key in _taskData.ActionResults.Keys)
                            {
                                DataTable resultData = _taskData.ActionResults[key].Data;
                                if (resultData != null && resultData.Rows.Count > 0 && resultData.Columns.Contains("attachments"))
                                {
                                    attachmentFilePaths = resultData.Rows[0]["attachments"].ToString();
                                }
                            }
                        }

                        return SendMessageToApplication(appId, messageName, processedParams, connection, attachmentFilePaths);
                    }
                    else if (!string.IsNullOrEmpty(_action.InstanceId))
                    {
                        string instanceId = VariableHelper.ProcessParameter(_action.InstanceId, _config.Variables, _taskData.ActionResults);
                        //Interpretted as instanceId
                        return SendMessageToInstance(instanceId, messageName, processedParams, connection);
                    }
                    else
                    {
                        // Neither target id was configured, so nothing is sent.
                        return new ActionResult() { Success = false, ResultText = $"An applicationid or instanceid must be specified" , Data = null, SleepMilliseconds = 1000 };
                    }
                }
            }

            private IActionResult SendMessageToApplication(string applicationId, string messageName, Dictionary<string, string> parameters, IApiConnection apiConnection, 
                string attachments)
            {
                // The message name is used as given, since Run has already resolved it.
                string apiUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.0/apps/{applicationId}?message={messageName}";

                string response = apiConnection.MultipartFormRequest(apiUrl, parameters, _action.GetType(), _action.ParamFilters, _action.IncludeAttachments,
                    GetAttachmentFields(attachments, _action.Attachments),
                    apiConnection.Ticket);

                // Attachment directories are deleted before the response is parsed, so they are
                // removed even if parsing then throws.
                if (_action.DeleteAttachments)
                {
                    foreach (string filePath in attachments.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>())
                    {
                        FileInfo file = new FileInfo(filePath);
                        if (file.Directory.Exists)
                        {
                            file.Directory.Delete(true);
                        }
                    }
                }

                //  Construct second DataTable ('InstanceData') to support IActionResult.InstanceData
                RestOperationResult result = JsonConvert.DeserializeObject<RestOperationResult>(response);
                // The response JSON is parsed into RestOperationResult, and its InstanceId becomes
                // a one-row, one-column table returned as Data.
                DataTable instanceTable = new DataTable();
                instanceTable.Columns.Add("InstanceId");
                DataRow row = instanceTable.NewRow();
                row["InstanceId"] = result.InstanceId;
                instanceTable.Rows.Add(row);

                return new ActionResult()
                {
                    Success = true,
                    ResultText = response,
                    Data = instanceTable,
                };
            }

            /// <summary>
            /// Pairs each existing file with a field name by position: for "a.pdf;b.pdf;c.pdf" with
            /// fields [Contract, Invoice], a gets Contract, b gets Invoice and c falls back to its
            /// file name "c.pdf".
            /// </summary>
            private Dictionary<string, string> GetAttachmentFields(string filePaths, List<string> attachmentFields)
            {
                Dictionary<string, string> returnFields = new Dictionary<string, string>();
                int fieldIndex = 0;
                foreach (string filePath in filePaths.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>())
                {
                    FileInfo file = new FileInfo(filePath);
                    // Missing files are skipped and do not use up a field name, so the next
                    // existing file takes that field.
                    if(file.Exists)
                    {
                        //If have some fields declared use them by their order to display the file next to the coresponding attachment field
                        if(attachmentFields.Count >= fieldIndex +1)
                        {
                            // Dictionary.Add throws ArgumentException if the same path is listed
                            // twice.
                            returnFields.Add(filePath, attachmentFields[fieldIndex]);
                        }
                        //If no field assigned or no more fields displayed use attachment name
                        else
                        {
                            returnFields.Add(filePath, file.Name);
                        }

                        fieldIndex++;
                    }
                }

                return returnFields;
            }

            private IActionResult SendMessageToInstance(string instanceId, string messageName, Dictionary<string, string> parameters, IApiConnection apiConnection)
            {
                //  Set parameters
                if (!_action.SendParametersAsFormInput && parameters != null && parameters.Count > 0 && parameters.ContainsKey("template"))
                {
                    string url = string.Format("/instances/{0}/objects", instanceId);
                    JsonResultEntity<ObjectEntity> jsonList = JsonConvert.DeserializeObject<JsonResultEntity<ObjectEntity>>(apiConnection.RequestAPI(url, "GET", null, _action.GetType(), "application/x-www-form-urlencoded"));

                    if (jsonList.Data.Any(o => o.DataId == parameters["template"]))
                    {
                        var templateId = jsonList.Data.First(o => o.DataId == parameters["template"]).Id;
                        apiConnection.RequestAPI(String.Format("/objects/{0}/fields", templateId), "POST", EncodeParameters(parameters), _action.GetType(), "application/x-www-form-urlencoded");
                    }
                }
                
                string responseMessage = null;
                DataTable instanceTable = new DataTable();

                // Without a message name, no message is posted and the result is a success with
                // null text and an empty table.
                if (!string.IsNullOrEmpty(messageName))
                {
                    string sendUrl = string.Format("/instances/{0}?message={1}", instanceId, messageName);

                    string parameterString = null;
                    // Parameters go with the message only in form-input mode; otherwise they were
                    // used for the template step above.
                    if (parameters != null && parameters.Count > 0 && _action.SendParametersAsFormInput)
                    {
                        parameterString = EncodeParameters(parameters);
                    }

                    responseMessage = apiConnection.RequestAPI(sendUrl, "POST", parameterString, _action.GetType(), "application/x-www-form-urlencoded");

                    RestOperationResult result = JsonConvert.DeserializeObject<RestOperationResult>(responseMessage);

                    // In form-input mode, the first created object's XML is read for the objectId
                    // attribute on its root `ro` element; any exception here is swallowed and
                    // leaves the table empty.
                    if (parameterString != null)
                    {
                        try
                        {
                            RestInstanceObjectsResult instanceResult = JsonConvert.DeserializeObject<RestInstanceObjectsResult>(responseMessage);
                            if (instanceResult.createdObjects.Count > 0)
                            {
                                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                                xml.LoadXml(instanceResult.createdObjects[0].ToString());
                                System.Xml.XmlNode objectIdNode = xml.SelectSingleNode("ro/@objectId");
                                if (objectIdNode != null)
                                {
                                    instanceTable.Columns.Add("objectId");
                                    DataRow row = instanceTable.NewRow();
                                    row["objectId"] = objectIdNode.Value;
                                    instanceTable.Rows.Add(row);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                
                return new ActionResult()
                {
                    Success = true,
                    ResultText = responseMessage,
                    Data = instanceTable,
                };
            }
            public IActionResult Result
            {
                // Always null; callers get the outcome only from the value Run returns.
                get { return null; }
            }

            /// <summary>
            /// Rounds up: 20 items in batches of 10 give 2 batches, and 21 items give 3.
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
            
            /// <summary>
            /// Values are URL-encoded and keys are appended as they are, so {a: "x y", b: "1"}
            /// becomes "a=x+y&amp;b=1".
            /// </summary>
            private string EncodeParameters(Dictionary<string, string> parameters)
            {
                StringBuilder parameterString = new StringBuilder();

                foreach (string varName in parameters.Keys)
                {
                    if (parameterString.Length > 0) parameterString.Append("&");
                    parameterString.Append(varName).Append("=").Append(System.Web.HttpUtility.UrlEncode(parameters[varName]));
                }

                return parameterString.ToString();
            }

        } 
    }
}
