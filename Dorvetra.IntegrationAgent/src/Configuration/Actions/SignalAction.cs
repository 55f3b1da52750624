/*
 * Sends a message through the signal hub connection obtained from the config settings, as one
 * configured step. ReadXml reads the message name, a TTL and the param children. Run resolves the
 * params with VariableHelper against config variables and earlier action results, serializes them
 * to JSON, and invokes SendMessage with the API credentials, message name, JSON and TTL. The
 * boolean the hub returns becomes the result's Success.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("signal")]
    public class SignalAction : IAction
    {
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            SignalAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, SignalAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                string paramsJson = JsonConvert.SerializeObject(VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults));

                // Argument order must match the hub's SendMessage parameters: key, username,
                // password, message name, JSON, TTL.
                bool result = _config.GetSignalHubConnection().Invoke("SendMessage",
                    _config.ApiKey, _config.ApiUsername, _config.ApiPassword, _action.MessageName, paramsJson, _action.TTL);
               
                return new ActionResult
                {
                    Success = result,
                    ResultText = String.Format("The signal \"{0}\" was sent successfully", _action.MessageName),
                    Data = null
                };
            }

            /// <summary>
            /// Always null; the outcome is returned only from Run.
            /// </summary>
            public IActionResult Result
            {
                get { return null; }
            }
        }


        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion

        
        public string MessageName { get; set; }
        public int TTL { get; set; }
        public Dictionary<string, string> Params { get; set; }
        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            if (Params == null)
            {
                Params = new Dictionary<string, string>();
            }

            // Only a signal element, in any case, is read. Otherwise Enabled stays false and
            // nothing else is set.
            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "signal")
            // Read the element and then move foward
            {

                Id = reader.GetAttribute("id");

                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["message"]))
                {
                    MessageName = reader.GetAttribute("message");
                }

                if (!string.IsNullOrEmpty(reader["ttl"]))
                {
                    // int.Parse throws on a non-numeric ttl. A missing ttl becomes 0 here, whereas
                    // signalreply defaults to 1000.
                    TTL = int.Parse(reader.GetAttribute("ttl"));
                }
                else
                {
                    TTL = 0;
                }
                reader.Read();

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // Params are keyed by the name attribute. A repeated name keeps the last
                        // trimmed value.
                        Params[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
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
            throw new NotImplementedException();
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
