/*
 * Loads the settings of a spreadsheet export step from a createexcel XML element, and GetInstance
 * passes those settings to CreateExcelActionInstance, which builds the workbook. The class
 * implements IXmlSerializable reading only, so a configuration can be loaded but not written back.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Settings for a spreadsheet export step. This class only reads its attributes; the work is
    /// done by CreateExcelActionInstance.
    /// </summary>
    [XmlRoot(XML_NODE_NAME)]
    public class CreateExcelAction : IAction
    {
        public const string XML_NODE_NAME = "createexcel";

        public bool Enabled { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// These setters are private, so ReadXml is the only place that fills QueryId, Template,
        /// FileName and OutputFolder.
        /// </summary>
        public string QueryId { get; private set; }
        public string Template { get; private set; }
        public string FileName { get; private set; }
        public string OutputFolder { get; private set; }

        /// <summary>
        /// Starts empty, and ReadXml never adds to it.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; private set; } = new OrderedConfigCollection<IAction>();

        public int Order { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new CreateExcelActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Matches the element name in any letter case; on any other node the properties keep
            // their current values.
            if (reader.MoveToContent() == XmlNodeType.Element &&
                reader.LocalName.ToLower() == XML_NODE_NAME
            )
            {
                Id = reader.GetAttributeValue<string>("id");
                Enabled = reader.GetAttributeValue("enabled", true);
                QueryId = reader.GetAttributeValue<string>("queryid");
                Template = reader.GetAttributeValue<string>("template");
                FileName = reader.GetAttributeValue<string>("filename");
                OutputFolder = reader.GetAttributeValue<string>("outputfolder");
            }
        }

        /// <summary>
        /// Returns null, as IXmlSerializable implementations usually do.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            // Saving this configuration throws, so these settings can only be read.
            throw new System.NotImplementedException("XML Serialization of CreateExcelAction (createexcel) is not supported.");
        }
    }
}
