/*
 * Configures and runs an action that always fails with a configured message. ReadXml takes id and
 * enabled from an error element and uses its trimmed text content as ResultText. The
 * ActionInstance made by GetInstance logs that text through the config settings and returns it in
 * an unsuccessful result, so any sequence that stops on failure stops here.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("error")]
    public class ErrorAction : IAction, IXmlSerializable
    {
        #region Properties

        public string Id
        {
            get;
            set;
        }

        public int Order
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public OrderedConfigCollection<IAction> Actions
        {
            get;
            set;
        }

        public string ResultText
        {
            get;
            set;
        }

        #endregion Properties

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion IAction Members

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // IsEmptyElement is tested before MoveToContent, on the node the reader is on when
            // called. An empty element such as <error/> is not read at all, leaving Enabled false
            // and ResultText null.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "error")
            {
                Id = reader.GetAttribute("id");

                // An absent or empty enabled attribute means enabled; a present one must be an XML
                // boolean or XmlConvert throws a FormatException.
                if (!String.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                // ReadElementContentAsString moves the reader past the end tag and throws an
                // XmlException if the element holds child elements. Trimming drops whitespace that
                // comes from the XML layout around the message.
                ResultText = reader.ReadElementContentAsString().Trim();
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

        #endregion IXmlSerializable Members

        #region ActionInstance - Inner Class

        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private ErrorAction _action;

            #endregion Fields

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, ErrorAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion Constructors

            #region IActionInstance Members

            /// <summary>
            /// The message is logged before returning. Nothing is stored, so Result stays null even
            /// after a run, and callers must use the returned result, whose Data is never set.
            /// </summary>
            public IActionResult Run()
            {
                _config.Log(_action.ResultText);
                return new ActionResult { Success = false, ResultText = _action.ResultText };
            }

            public IActionResult Result
            {
                get
                {
                    return null;
                }
            }

            #endregion IActionInstance Members
        }

        #endregion ActionInstance - Inner Class
    }
}
