/*
 * Creates an invoice in an external web service from rows of two earlier query results and reports
 * the outcome back to a process instance. Run waits first, then resolves the instance id. It
 * builds an Invoice from the query rows that match that id, serializes it to XML, POSTs it to
 * WsUrl and reads the order number from the reply. On success or on a handled failure, fields on a
 * form object of the instance are written through the platform API with retries, and a message is
 * posted to the instance. The outer class only holds attributes read by ReadXml. ActionInstance
 * does the work and keeps its outcome in _result.
 */
using Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.ONE.Model;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.ONE
{
    /// <summary>
    /// The root name equals the lowercase element name ReadXml checks for; an element with another
    /// name leaves the action at its defaults, with Enabled false.
    /// </summary>
    [XmlRoot("createesabinvoice")]
    public class CreateBelromexInvoiceAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public string QueryId_1 { get; set; }
        public string QueryId_2 { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        /// <summary>
        /// Expression resolved against earlier action results in Run to give the process instance
        /// id that query rows are matched on.
        /// </summary>
        public string InstanceId { get; set; }
        public string WsUrl { get; set; }
        /// <summary>
        /// DataId of the instance object whose fields are updated; the first object in the instance
        /// with this DataId is the one written to.
        /// </summary>
        public string FormDataId { get; set; }
        /// <summary>
        /// Field ids on that object that receive the status text, the returned order number and the
        /// error message.
        /// </summary>
        public string StatusFieldId { get; set; }
        public string InvoicePrelimianryFieldId { get; set; }
        public string ErrorFieldId { get; set; }
        public string Message { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Attributes are read only when the current node is the expected element, also a
            // self-closing one. Otherwise every property keeps its default, including Enabled,
            // which then stays false.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "createesabinvoice")
            {
                Id = reader.GetAttributeValue<string>("id");
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                WsUrl = reader.GetAttributeValue<string>("wsurl");
                FormDataId = reader.GetAttributeValue<string>("formdataid");
                StatusFieldId = reader.GetAttributeValue<string>("statusfieldid");
                InvoicePrelimianryFieldId = reader.GetAttributeValue<string>("invoiceprelimianryfieldid");
                ErrorFieldId = reader.GetAttributeValue<string>("errorfieldid");
                Message = reader.GetAttributeValue<string>("message");
                QueryId_1 = reader.GetAttributeValue<string>("queryid_1");
                QueryId_2 = reader.GetAttributeValue<string>("queryid_2");
                InstanceId = reader.GetAttributeValue<string>("instanceid");
                // Moves past the start tag so the caller's reader continues after this element;
                // Order and Actions are not set by this method.
                reader.Read();
            }
        }

        /// <summary>
        /// Configuration can only be loaded from XML, not written back.
        /// </summary>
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
            /// <summary>
            /// Milliseconds Run sleeps before resolving the instance id, so each run that passes
            /// the queryid check takes at least 15 seconds.
            /// </summary>
            private const int JOB_UPSTART_SLEEP_TIME = 15000;
            /// <summary>
            /// Values written to StatusFieldId on failure and on success.
            /// </summary>
            private const string STATUS_ERROR = "FEL";
            private const string STATUS_CREATED = "SKAPAD";
            /// <summary>
            /// Message names posted to the instance after its form fields are updated.
            /// </summary>
            private const string MESSAGE_CREATED = "invoiceCreated";
            private const string MESSAGE_FAILED = "invoiceFailed";
            private IConfigSettings _config;
            private ITaskData _taskData;
            private CreateBelromexInvoiceAction _action;
            /// <summary>
            /// Null until a step in Run sets it; Run also uses null to tell that no earlier step
            /// has recorded an outcome.
            /// </summary>
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, CreateBelromexInvoiceAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            /// <summary>
            /// A missing query id or an empty instance id gives a failed result without contacting
            /// the web service. A creation failure whose form updates all go through writes the
            /// error status, posts the failure message and gives a result with Success true. Any
            /// other exception gives a failed result. Otherwise the result says the invoice was
            /// created.
            /// </summary>
            public IActionResult Run()
            {
                if (string.IsNullOrEmpty(_action.QueryId_1) || string.IsNullOrEmpty(_action.QueryId_2))
                {
                    SetActionResult($"The Belromex invoice \"{_action.Id}\" requires a valid queryid");
                    return _result;
                }

                Thread.Sleep(JOB_UPSTART_SLEEP_TIME);

                // Retrieve the instanceId from the signal form
                var instanceId = VariableHelper.ProcessVariables(_taskData.ActionResults, _action.InstanceId);
                // An empty resolved id ends the run with a failed result before any query data is
                // read.
                if (string.IsNullOrEmpty(instanceId))
                {
                    SetActionResult($"The Belromex invoice \"{_action.Id}\" requires an instanceId from signal");
                    return _result;
                }

                try
                {
                    // These lookups sit inside the outer try, so an exception from them ends in
                    // the generic error result rather than escaping Run.
                    var queryData_1 = _taskData.ActionResults[_action.QueryId_1].Data;
                    var queryData_2 = _taskData.ActionResults[_action.QueryId_2].Data;

                    // Create the data from the query
                    var invoice = CreateInvoiceData(instanceId, queryData_1, queryData_2);

                    // Try to create the invoice
                    var belromexInvoiceNumber = string.Empty;
                    // Set only after the web service call and the order number parsing both
                    // succeed, so the success branch below never runs after the catch.
                    var belromexInvoiceCreated = false;
                    try
                    {
                        // Covers serialization, the POST and parsing; a WebException for an error
                        // status, a reply that is not XML or a missing OrderNumber node all land
                        // in the catch below.
                        belromexInvoiceNumber = CreateInvoiceInBelromex(invoice);
                        belromexInvoiceCreated = true;
                    }
                    catch (Exception exc)
                    {
                        Log("BELROMEX ERROR! Could not create Belromex invoice for instance '" + instanceId + "' Moving to manual handling of instance. Exception: " + exc.Message);
                        // These calls run inside the catch; if a form update exhausts its retries,
                        // its ApplicationException reaches the outer catch and that catch sets a
                        // failed result instead.
                        UpdateFormData(instanceId, _action.StatusFieldId, STATUS_ERROR);
                        UpdateFormData(instanceId, _action.ErrorFieldId, exc.Message);
                        SendMessageToInstance(instanceId, MESSAGE_FAILED);

                        // Recorded with Success true; because _result is then not null, the
                        // success text at the end is not set. The text interpolates
                        // InnerException, so it is empty after "Error:" when the exception has no
                        // inner one.
                        SetActionResult(
                            $"Could not create Belromex invoice in task \"{_action.Id}\". Error: {exc.InnerException}",
                            true);
                    }

                    // Update the signal form
                    if (belromexInvoiceCreated)
                    {
                        // Both fields are written, each with its own retries, before the created
                        // message is posted; a failed update throws to the outer catch and the
                        // message is not sent.
                        UpdateFormData(instanceId, _action.StatusFieldId, STATUS_CREATED);
                        UpdateFormData(instanceId, _action.InvoicePrelimianryFieldId, belromexInvoiceNumber);
                        SendMessageToInstance(instanceId, MESSAGE_CREATED);
                    }
                }
                catch (Exception exc)
                {
                    Log("ERROR! Unhandled error for instance '" + instanceId + "'. Exception: " + exc.Message);
                    // Also reached when a form update in either branch gives up; the result is
                    // then failed even though the invoice may already exist in the web service.
                    SetActionResult($"Error in task \"{_action.Id}\" when handling an invoice. Error: {exc.InnerException}");
                }

                // Still null only on the path where the invoice was created and all form updates
                // and the message went through.
                if (_result == null)
                    SetActionResult($"The Belromex invoice \"{_action.Id}\" was created successfully", true);

                return _result;
            }

            private Invoice CreateInvoiceData(string instanceId, DataTable queryData_1, DataTable queryData_2)
            {
                Invoice invoice = null;

                foreach (DataRow listRow in queryData_1.Rows)
                {
                    // DBNull converts to an empty string, and instanceId is never empty here, so a
                    // row with a null id never matches.
                    if (instanceId == listRow["Instance_ObjectID"].ToString())
                    {
                        invoice = new Invoice
                        {
                            BusinessId = listRow["fakturaunderlag.aonr_affarsid"].ToString(),
                            OrderBy = listRow["fakturaunderlag.aonr_kundref"].ToString(),
                            YourReference = listRow["fakturaunderlag.aonr_kundrefnr"].ToString(),
                            InvoiceText = listRow["fakturaunderlag.aonr_omfattning"].ToString(),
                        };

                        // Fill the InvoiceLines
                        for (int i = 1; i < 16; i++)
                        {
                            // Indexes 1 to 15 become the column suffixes GetInvoiceLine reads.
                            var invoiceLine = GetInvoiceLine(listRow, i);
                            if (invoiceLine == null)
                                return invoice;

                            invoice.InvoiceLines.Add(invoiceLine);
                        }
                    }
                }

                // Reached only when the first table gave all 15 lines or had no matching row.
                foreach (DataRow listRow_2 in queryData_2.Rows)
                {
                    if (instanceId == listRow_2["Instance_ObjectID"].ToString())
                    {
                        // Fill the InvoiceLines
                        for (int i = 16; i < 21; i++)
                        {
                            // Columns with suffixes 16 to 20 must exist in the second table; a
                            // missing one throws from the DataRow indexer.
                            var invoiceLine = GetInvoiceLine(listRow_2, i);
                            if (invoiceLine == null)
                                return invoice;

                            invoice.InvoiceLines.Add(invoiceLine);
                        }
                    }
                }

                return invoice;
            }

            /// <summary>
            /// Reads the five columns with suffix i, for example fakturaunderlag.AO3 for i = 3; a
            /// missing column throws ArgumentException. A line is produced only when AO number,
            /// quantity and price are all non-empty, while VAT id and description may be empty.
            /// Commas become dots in VAT id, quantity and price, so "12,5" is sent as "12.5".
            /// </summary>
            private InvoiceLine GetInvoiceLine(DataRow listRow, int i)
            {
                InvoiceLine invoiceLine = null;

                var vatId = listRow["fakturaunderlag.momskod" + i].ToString().Replace(',', '.');
                var aoNumber = listRow["fakturaunderlag.AO" + i].ToString();
                var antal = listRow["fakturaunderlag.antal" + i].ToString().Replace(',', '.');
                var aPris = listRow["fakturaunderlag.apris" + i].ToString().Replace(',', '.');
                var description = listRow["fakturaunderlag.Spec" + i].ToString();

                if (!String.IsNullOrEmpty(aoNumber) && !String.IsNullOrEmpty(antal) && !String.IsNullOrEmpty(aPris))
                {
                    invoiceLine = new InvoiceLine
                    {
                        AONumber = aoNumber,
                        Quantity = antal,
                        Price = aPris,
                        Description = description,
                        VatId = vatId
                    };
                }
                return invoiceLine;
            }

            /// <summary>
            /// Each call replaces the previous result; there is no merging of texts.
            /// </summary>
            private void SetActionResult(string resultText, bool success = false)
            {
                _result = new ActionResult()
                {
                    Success = success,
                    ResultText = resultText,
                    Data = null
                };
            }

            /// <summary>
            /// Any exception from serializing, posting or parsing propagates to the inner catch in
            /// Run.
            /// </summary>
            private string CreateInvoiceInBelromex(Invoice invoice)
            {
                var invoiceString = Serialize(invoice);
                var result = MakeWebRequest(invoiceString);
                return ParseOrderNumber(result);
            }

            private string ParseOrderNumber(string str)
            {
                // The reply must be XML with root Invoice and child OrderNumber; when the node is
                // missing, SelectSingleNode returns null and reading InnerText throws, which Run
                // treats as a failed creation.
                var xDoc = new XmlDocument();
                xDoc.LoadXml(str);
                var orderNumberNode = xDoc.SelectSingleNode("Invoice/OrderNumber");
                return orderNumberNode.InnerText;
            }

            private static string Serialize<T>(T dataToSerialize)
            {
                var xsSubmit = new XmlSerializer(typeof(T));
                // With OmitXmlDeclaration no XML declaration is written, so nothing in the text
                // names an encoding that differs from the UTF-8 bytes MakeWebRequest sends.
                var xmlWriterSettings = new XmlWriterSettings { Encoding = new UnicodeEncoding(false, false), Indent = true, OmitXmlDeclaration = true };

                using (var textWriter = new StringWriter())
                {
                    using (var xmlWriter = XmlWriter.Create(textWriter, xmlWriterSettings))
                    {
                        // Disposing the XmlWriter before reading the StringWriter flushes all
                        // written text into it.
                        xsSubmit.Serialize(xmlWriter, dataToSerialize);
                    }
                    return textWriter.ToString();
                }
            }

            private string MakeWebRequest(string body)
            {
                var request = (HttpWebRequest)WebRequest.Create(_action.WsUrl);
                // The body is encoded as UTF-8, the charset the content type names.
                var data = Encoding.UTF8.GetBytes(body);

                request.Method = "POST";
                request.Headers.Add("Consumer", "DORVETRA");
                request.ContentType = "application/xml; charset=utf-8";
                // Must be set before GetRequestStream and counts bytes, not characters, because
                // characters outside ASCII take more than one byte in UTF-8.
                request.ContentLength = data.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // GetResponse throws a WebException on an error status. The response is disposed,
                // or later requests to the same host wait for a free connection.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // The reader decodes as UTF-8 unless a byte order mark says otherwise; the
                    // response's charset header is not consulted.
                    var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    return responseString.Trim();
                }
            }

            /// <summary>
            /// Tries up to 30 times and sleeps 500 ms after each false result, so giving up costs
            /// about 15 seconds of sleep plus the API calls. Only a false return is retried; an
            /// exception from an attempt propagates at once. After the last failure it logs and
            /// throws ApplicationException, which the outer catch in Run turns into a failed
            /// result.
            /// </summary>
            private void UpdateFormData(string instanceId, string fieldId, string fieldValue)
            {
                var success = false;

                for (int i = 0; i < 30; i++)
                {
                    if (UpdateFormDataWithRetrials(instanceId, fieldId, fieldValue))
                    {
                        success = true;
                        break;
                    }
                    // retry after 0.5 sec
                    Thread.Sleep(500);
                }

                if (!success)
                {
                    Log($"ERROR! Could not update form {_action.FormDataId}.{fieldId} to value '{fieldValue}' for instance '{instanceId}'");
                    throw new ApplicationException($"Could not update form {_action.FormDataId}.{fieldId} to value '{fieldValue}' for instance '{instanceId}'");
                }
            }

            /// <summary>
            /// Each attempt fetches the instance's object list again, so an object that appears
            /// between attempts is found. The field is posted as one form-encoded pair, for example
            /// the value "A &amp; B" is sent as A+%26+B. True is returned once the POST call
            /// returns, without inspecting its reply; otherwise the objects present are logged and
            /// false is returned.
            /// </summary>
            private bool UpdateFormDataWithRetrials(string instanceId, string fieldId, string fieldValue)
            {
                var api = _config.GetAPIConnection(true);
                var url = String.Format("/instances/{0}/objects", instanceId);

                var res = api.RequestAPI(url, "GET", null, _action.GetType(), "application/x-www-form-urlencoded");

                var instanceObjs = JsonConvert.DeserializeObject<JsonResultEntity<ObjectEntity>>(res);

                // any obj with dataid right in instanceObjs
                if (instanceObjs.Data.Any(o => o.DataId == _action.FormDataId))
                {
                    var firstObj = instanceObjs.Data.First(o => o.DataId == _action.FormDataId);
                    var objectId = firstObj.Id;

                    var fieldUrl = String.Format("/objects/{0}/fields", objectId);
                    var data = $"{fieldId}={HttpUtility.UrlEncode(fieldValue)}";

                    api.RequestAPI(fieldUrl, "POST", data, _action.GetType(), "application/x-www-form-urlencoded");
                    return true;
                }
                Log($"WARNING. Could not update form field '{_action.FormDataId}.{fieldId}' to value '{fieldValue}' for instance '{instanceId}'. Number of instance objects: {instanceObjs.TotalCount}");
                if (instanceObjs.TotalCount > 0)
                {
                    foreach (var o in instanceObjs.Data)
                    {
                        Log($"   Id: {o.Id}, ObjectClass: {o.ObjectClass}, DataId: {o.DataId}");
                    }
                }
                return false;
            }

            private void Log(string text)
            {
                // Lines carry the local time; the file is created if missing, appended to, and
                // opened and closed for each line.
                var dtText = string.Format("[{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss}] {1}", DateTime.Now, text);
                using (StreamWriter w = new StreamWriter(Path.Combine(_config.ApplicationPath, "CreateBelromexInvoiceAction_LOG.txt"), true))
                {
                    w.WriteLine(dtText);
                    w.Flush();
                }
            }

            private void SendMessageToInstance(string instanceId, string message)
            {
                var api = _config.GetAPIConnection(true);
                // The message name goes into the query string unencoded; both constants passed in
                // contain only letters.
                var url = string.Format("/instances/{0}?message={1}", instanceId, message);
                api.RequestAPI(url, "POST", null, _action.GetType(), "application/x-www-form-urlencoded");
            }

            /// <summary>
            /// Null until Run has set an outcome.
            /// </summary>
            public IActionResult Result { get { return _result; } }
        }
    }
}
