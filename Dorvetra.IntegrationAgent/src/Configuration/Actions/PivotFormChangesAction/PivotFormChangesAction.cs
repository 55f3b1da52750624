/*
 * Reads a pivotformchanges element into settings for a PivotFormChangesActionInstance: a target
 * table name, a query id, two flags and a JSON body. ReadXml has to run before GetInstance. Each
 * call to GetInstance deserializes the stored body again and hands the instance the task data
 * only, not the config settings.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction
{
    [XmlRoot("pivotformchanges")]
    public class PivotFormChangesAction : IAction, IOrderedConfigItem, IXmlSerializable
    {
        public const string XML_NODE_NAME = "pivotformchanges";
        private const string ID_ATTRIBUTE = "id";
        private const string TARGET_TABLE_NAME_ATTRIBUTE = "targettablename";
        private const string ENABLED_ATTRIBUTE = "enabled";
        private const string IGNORE_APPLICATION_ID_ATTRIBUTE = "ignoreapplicationid";
        private const string QUERY_ID_ATTRIBUTE = "queryid";

        public string Id { get; set; }
        public string TargetTableName { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public bool IgnoreApplicationId { get; set; }
        public string QueryId { get; set; }
        public string ConfigText { get; set; }

        public PivotFormChangesConfig PivotFormChangesConfig { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            var settings = ConfigureActionInstanceSettings();
            return new PivotFormChangesActionInstance(taskData, settings);
        }

        private PivotFormChangesActionInstance.Settings ConfigureActionInstanceSettings()
        {
            var settings = PivotFormChangesActionInstance.Settings.Default();

            settings.QueryId = QueryId;
            settings.TargetTableName = TargetTableName;

            // If the body is empty, the config from Default is kept. Invalid JSON throws from
            // JsonConvert during GetInstance, not during ReadXml.
            if (!string.IsNullOrEmpty(ConfigText))
            {
                settings.PivotFormChangesConfig = JsonConvert.DeserializeObject<PivotFormChangesConfig>(ConfigText);
            }

            // This only switches the flag on; when the attribute is false, the value from Default
            // stays.
            if (IgnoreApplicationId)
            {
                settings.IgnoreApplicationId = true;
            }

            return settings;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName.ToLower() != XML_NODE_NAME)
            {
                return;
            }

            Id = reader.GetAttributeValue(ID_ATTRIBUTE, (string)null);
            // This is checked before queryid, so when both attributes are missing the exception
            // names targettablename.
            TargetTableName = GetMandatoryField(reader, TARGET_TABLE_NAME_ATTRIBUTE);
            Enabled = reader.GetAttributeValue(ENABLED_ATTRIBUTE, true);
            IgnoreApplicationId = reader.GetAttributeValue(IGNORE_APPLICATION_ID_ATTRIBUTE, false);
            QueryId = GetMandatoryField(reader, QUERY_ID_ATTRIBUTE);
            // This must come after the attribute reads, because it moves the reader past the end
            // of the element. It throws XmlException if the element has child elements.
            ConfigText = reader.ReadElementContentAsString().Trim();
        }

        /// <summary>
        /// An absent, empty or whitespace-only attribute is logged and then thrown as
        /// MissingActionAttributeException, with the node name and attribute name in the message.
        /// </summary>
        private string GetMandatoryField(XmlReader reader, string fieldName)
        {
            var attributeValue = reader[fieldName];

            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                LogHelper.Log(XML_NODE_NAME + " - Missing attribute " + fieldName);
                throw new MissingActionAttributeException(XML_NODE_NAME + " - Missing attribute " + fieldName);
            }

            return attributeValue;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new System.NotImplementedException();
        }
    }
}
