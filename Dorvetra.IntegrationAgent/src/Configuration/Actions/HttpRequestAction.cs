/*
 * Sends one HTTP request configured by an <httprequest> element and turns the reply into an action
 * result. ReadXml takes URL, method, content type, accept, comma-separated headers and timeout
 * from attributes, and the body from the element text. Run fills in GET and a 60000 ms timeout
 * when unset, expands variables in URL and body when they contain '$', and sends the request
 * through HttpWebRequest. It returns the trimmed response text, and when Accept is exactly
 * "application/json" it also parses the reply into a one-row DataTable. Request errors are not
 * caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Net;
using System.Text;
using System.Xml;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Xml.Serialization;
using System.Xml.Schema;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions {

    [XmlRoot("httprequest")]
    public class HttpRequestAction : IAction {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; } = true;
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string Url { get; set; }
        public string HttpMethod { get; set; }
        public string ContentType { get; set; }
        public string Accept { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public int? Timeout { get; set; }
        public string Body { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData) {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader) {
            if (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName.ToLower() == "httprequest") {
                Id = reader.GetAttribute("id");
                // XmlConvert.ToBoolean accepts "true", "false", "1" or "0" and throws on anything
                // else; a missing or empty attribute means enabled.
                if (!string.IsNullOrEmpty(reader["enabled"])) { Enabled = System.Xml.XmlConvert.ToBoolean(reader.GetAttribute("enabled")); } else { Enabled = true; }
                if (!string.IsNullOrEmpty(reader["url"])) { Url = reader.GetAttribute("url"); }
                if (!string.IsNullOrEmpty(reader["method"])) { HttpMethod = reader.GetAttribute("method"); }
                if (!string.IsNullOrEmpty(reader["contenttype"])) { ContentType = reader.GetAttribute("contenttype"); }
                // When both spellings are present, "content-type" wins because it is read last.
                if (!string.IsNullOrEmpty(reader["content-type"])) { ContentType = reader.GetAttribute("content-type"); }
                if (!string.IsNullOrEmpty(reader["accept"])) { Accept = reader.GetAttribute("accept"); }
                // Pairs are name=value separated by commas, e.g. "X-A=1,X-B=a=b" gives X-A "1" and
                // X-B "a=b", since only the first '=' splits. A pair with no '=' throws
                // IndexOutOfRangeException, a repeated name makes Dictionary.Add throw
                // ArgumentException, and values cannot contain commas.
                if (!string.IsNullOrEmpty(reader["headers"])) {
                    Headers = new Dictionary<string, string>();
                    foreach (var header in reader.GetAttribute("headers").Split(',').ToList()) {
                        var kvPair = header.Split(new[] { '=' }, 2);
                        Headers.Add(kvPair[0], kvPair[1]);
                    }
                }
                // int.Parse throws on non-numeric text; the number is in milliseconds, the unit
                // HttpWebRequest.Timeout uses.
                if (!string.IsNullOrEmpty(reader["timeout"])) { Timeout = int.Parse(reader.GetAttribute("timeout")); }
                // Reads the element's text as the body and moves the reader past the closing tag;
                // child elements inside <httprequest> make this call throw.
                Body = reader.ReadElementContentAsString().Trim();
            }
        }

        public void WriteXml(XmlWriter writer) {
            throw new System.NotSupportedException();
        }

        public XmlSchema GetSchema() {
            return null;
        }

        public class ActionInstance : IActionInstance {

            private IConfigSettings _config;
            private ITaskData _taskData;
            private HttpRequestAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, HttpRequestAction action) {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run() {
                // These defaults are written onto the configuration object itself, so they stay
                // set for later instances.
                if (string.IsNullOrEmpty(_action.HttpMethod)) { _action.HttpMethod = "GET"; }
                if (!_action.Timeout.HasValue) { _action.Timeout = 60000; }
                if (string.IsNullOrEmpty(_action.Url)) { return new ActionResult { Success = false, ResultText = "Url is required", Data = null }; }

                // Only strings containing '$' go through variable expansion; for the body the
                // content type is passed in lower case, or "" when none is set.
                string url = _action.Url.Contains('$') ? VariableHelper.ProcessVariables(_taskData, _action.Url, _config, "") : _action.Url;
                string body = (_action.Body != null && _action.Body.Contains('$')) ? VariableHelper.ProcessVariables(_taskData, _action.Body, _config, (_action.ContentType ?? "").ToLower()) : _action.Body;

                // There is no try/catch here, so a WebException from a failed or non-success
                // response propagates out of Run.
                string result = this.HttpRequest(url, _action.HttpMethod, _action.ContentType, _action.Accept, _action.Headers, _action.Timeout.Value, body);

                // The comparison is exact and case-sensitive; any other Accept value returns the
                // raw text with no data table.
                if (_action.Accept == "application/json") {
                    // Expects a flat JSON object, e.g. {"status":"ok","ref":"A1"} gives columns
                    // status and ref and one row holding "ok" and "A1".
                    var resultAsTable = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                    var tbl = new DataTable();
                    foreach (var item in resultAsTable.Keys) {
                        tbl.Columns.Add(item);
                    }
                    var row = tbl.NewRow();
                    foreach (var item in resultAsTable.Keys) {
                        row[item] = resultAsTable[item];
                    }
                    tbl.Rows.Add(row);
                    // Without an id the table keeps DataTable's default empty name.
                    if (!string.IsNullOrEmpty(_action.Id)) { tbl.TableName = _action.Id; }
                    return new ActionResult { Success = true, ResultText = result, Data = tbl };
                } else {
                    return new ActionResult { Success = true, ResultText = result };
                }
            }

            public IActionResult Result {
                get {
                    return null;
                }
            }

            private string HttpRequest(string url, string method = "GET", string contentType = null, string accept = null, Dictionary<string, string> headers = null, int timeout = 60000, string body = null) {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = timeout;
                // Sends the body at once instead of waiting for a 100-Continue reply from the
                // server.
                request.ServicePoint.Expect100Continue = false;
                // Content-Type and Accept go through their own properties because HttpWebRequest
                // treats them as restricted headers that Headers.Add rejects.
                if (contentType != null) { request.ContentType = contentType; }
                if (accept != null) { request.Accept = accept; }
                HttpWebResponse response = null;
                if (headers != null) {
                    foreach (var header in headers) { request.Headers.Add(header.Key, header.Value); }
                }
                // Case-sensitive: only these upper-case methods send a body, so "post" sends none.
                // A null body becomes empty, giving a Content-Length of 0.
                if (method == "POST" || method == "PUT" || method == "DELETE") {
                    if (body == null) { body = ""; }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    Stream requestStream = null;
                    try {
                        // ContentLength has to be set before the request stream is opened.
                        request.ContentLength = data.Length;
                        requestStream = request.GetRequestStream();
                        requestStream.Write(data, 0, data.Length);
                    } finally {
                        if (requestStream != null) {
                            // Closing the request stream completes the upload before GetResponse
                            // is called.
                            requestStream.Close();
                        }
                    }
                }
                response = (HttpWebResponse)request.GetResponse();
                if (response == null) { return null; }
                using (response) {
                    // The whole response is read as text and trimmed of surrounding whitespace
                    // before it is returned.
                    string responseFromServer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    return responseFromServer.Trim();
                }
            }
        }
    }
}
