/*
 * Reads the attributes of a pivotdataform configuration element and turns them into a runnable
 * PivotDataFormActionInstance. ReadXml has to run before GetInstance, since GetInstance copies
 * only QueryId and Id into the instance settings. Enabled and Order are kept on this object and
 * are not passed on. The key, value and segmentation column names keep the defaults from
 * Settings.Default.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotDataFormAction
{
    [XmlRoot("pivotdataform")]
    public class PivotDataFormAction : IAction, IOrderedConfigItem, IXmlSerializable
    {
        public const string XML_NODE_NAME = "pivotdataform";

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public string QueryId { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            // Starting from Default means the source table must use the default column names
            // dataIdFieldId, value and instanceId, because nothing here overrides them.
            var settings = PivotDataFormActionInstance.Settings.Default();
            settings.QueryId = QueryId;
            settings.Id = Id;

            return new PivotDataFormActionInstance(configSettings, taskData, settings);
        }

        public void ReadXml(XmlReader reader)
        {
            // An element with a different name leaves every property at its default without
            // error.
            if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName.ToLower() != XML_NODE_NAME)
            {
                return;
            }

            Id = reader.GetAttributeValue("id", (string) null);
            Enabled = reader.GetAttributeValue("enabled", true);
            // This is read last, so when queryid is absent Id and Enabled have already been
            // assigned before the exception leaves ReadXml.
            QueryId = GetMandatoryField(reader, "queryid");
        }

        /// <summary>
        /// The XmlReader indexer returns null for an absent attribute. Null, "" and "   " are all
        /// logged and then thrown with the same text, for example "pivotdataform - Missing
        /// attribute queryid".
        /// </summary>
        private string GetMandatoryField(XmlReader reader, string fieldName)
        {
            string field = reader[fieldName];

            if (string.IsNullOrWhiteSpace(field))
            {
                LogHelper.Log(XML_NODE_NAME + " - Missing attribute " + fieldName);
                throw new MissingActionAttributeException(XML_NODE_NAME + " - Missing attribute " + fieldName);
            }

            return field;
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new System.NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
    }
}
