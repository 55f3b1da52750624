/*
 * Sends one HTTP request to the configured API as a task step. ReadXml takes the method, content
 * type, path and body from an invokerestapi element. GetInstance wraps the action in an
 * ActionInstance. Its Run fills in defaults, substitutes variables from the task's action results
 * into the path and body, and returns the response text as a successful result.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("invokerestapi")]
    public class InvokeRestAPIAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string HttpMethod { get; set; }
        public string ContentType { get; set; }
        public string PathAndQuery { get; set; }
        public string RequestBody { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
             return new ActionInstance(configSettings, taskData, this);
        }



        public class ActionInstance : IActionInstance
        {

            private IConfigSettings _config;
            private ITaskData _taskData;
            private InvokeRestAPIAction _action;


           


            public ActionInstance(IConfigSettings config, ITaskData taskData, InvokeRestAPIAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }



            #region IActionInstance Members

            public IActionResult Run()
            {

                // Defaults are written back onto the shared action object, not into locals, so
                // after the first run the configuration itself holds GET and the form content
                // type.
                if (string.IsNullOrEmpty(_action.HttpMethod))
                {
                    _action.HttpMethod = "GET";
                }
                if (string.IsNullOrEmpty(_action.ContentType))
                {
                    _action.ContentType = "application/x-www-form-urlencoded";
                }

                string pathAndQuery = _action.PathAndQuery;

                // A missing path stops the run with an exception rather than a failed result;
                // otherwise a leading slash is added, e.g. "orders?id=5" becomes "/orders?id=5".
                if (string.IsNullOrEmpty(pathAndQuery))
                {
                    throw new ApplicationException("PathAndQuery must not be null or empty");
                }
                else if (!pathAndQuery.StartsWith("/"))
                {
                    pathAndQuery = "/" + pathAndQuery;
                }

                // Substitution runs after the slash is added and draws on the results collected in
                // the task data.
                pathAndQuery = VariableHelper.ProcessVariables(_taskData.ActionResults, pathAndQuery);


                string requestBody = _action.RequestBody;
                requestBody = VariableHelper.ProcessVariables(_taskData.ActionResults, requestBody);

                // Any failure in the request surfaces as an exception, because Run only ever
                // builds a result marked successful.
                var api = _config.GetAPIConnection(true);

                var result = api.RequestAPI(pathAndQuery, _action.HttpMethod, requestBody,_action.GetType(),_action.ContentType);
                return new ActionResult() { Success = true, ResultText = result};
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
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "invokerestapi")
            {

                Id = reader.GetAttribute("id");
                // Without an enabled attribute the action is on. XmlConvert accepts only true,
                // false, 1 or 0, so a value such as "True" throws a FormatException.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }
                // Absent or empty attributes leave the property unset, so Run's defaults apply to
                // method and content type.
                if (!string.IsNullOrEmpty(reader["httpmethod"]))
                {
                    HttpMethod = reader.GetAttribute("httpmethod");
                }
                if (!string.IsNullOrEmpty(reader["contenttype"]))
                {
                    ContentType = reader.GetAttribute("contenttype");
                }
                if (!string.IsNullOrEmpty(reader["pathandquery"]))
                {
                    PathAndQuery = reader.GetAttribute("pathandquery");
                }
                // The element's trimmed text is the request body; reading it also moves the reader
                // past the element.
                RequestBody = reader.ReadElementContentAsString().Trim();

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
