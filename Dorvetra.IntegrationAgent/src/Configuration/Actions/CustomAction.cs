/*
 * Describes an action that is resolved by type name. ReadXml fills the id, type name, enabled flag
 * and the element's trimmed inner text from an action element. GetInstance later asks PluginHelper
 * for an IActionInstance of the named type. Disabled entries, or entries without a type, give null
 * instead of an instance, so callers must allow for a null result.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("action")]
    public class CustomAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string ActionType { get; set; }
        public string ActionConfig { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            IActionInstance actionInstance = null;
            // Both a non-empty type name and Enabled are required; if either fails, the null
            // assigned above is returned.
            if (!string.IsNullOrEmpty(ActionType) && Enabled)
            {
                actionInstance = PluginHelper.GetInstance<IActionInstance>(ActionType);
                
            }
            return actionInstance;
        }


        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "action")
            {

                Id = reader.GetAttribute("id");
                ActionType = reader.GetAttribute("type");
                Enabled = reader.GetAttributeValue("enabled", true);
                // The whole text content becomes ActionConfig; reading it moves the reader past
                // the element.
                ActionConfig = reader.ReadElementContentAsString().Trim();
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
