/*
 * Reads a sendxmlmessage element into an address and an XML body and, at Run, posts that body
 * through the configured API connection. Both the body and the address have variables resolved
 * against earlier action results just before sending. The response text becomes the result text,
 * and Success is true whenever the post returns; an exception from PostXml propagates to the
 * caller rather than becoming a failed result.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Step that posts the XML it holds to an API address, with variables resolved from earlier
    /// step results.
    /// </summary>
    [XmlRoot("sendxmlmessage")]
    public class SendXmlMessageAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string Url { get; set; }
        public string Xml { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // A self-closing element is skipped before any attribute is read, so Id, Url and Xml
            // stay null.
            if (!reader.IsEmptyElement &&
                reader.MoveToContent() == XmlNodeType.Element &&
                reader.LocalName.ToLower() == "sendxmlmessage")
            {
                Id = reader.GetAttribute("id");
                Enabled = reader.GetAttributeValue("enabled", true);
                Url = reader.GetAttribute("url");
                // ReadInnerXml keeps child markup as text, so the body can be a whole XML
                // document; it also moves past the element, which is why the attributes are read
                // first.
                Xml = reader.ReadInnerXml().Trim();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new System.NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private SendXmlMessageAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, SendXmlMessageAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                var api = _config.GetAPIConnection(true);
                var xml = VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Xml);
                var result = api.PostXml(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Url), xml, api.Ticket);
                return new ActionResult { Success = true, ResultText = result };
            }

            public IActionResult Result
            {
                get { return null; }
            }
        }
    }
}
