/*
 * Reads an email action's id, enabled flag and SMTP server from its XML element. When run, it
 * passes the subject and message through VariableHelper.ProcessVariables with the task's earlier
 * action results, then reports success. GetInstance binds the configured action to one task's
 * settings and data. The instance's Result stays null until Run has been called, and afterwards
 * holds the object Run returned.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Mail;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Action that resolves variables in the subject and message but sends nothing; SMTP and
    /// recipient settings are declared but never used.
    /// </summary>
    [XmlRoot("email")]
    public class EmailAction : IAction
    {
        /// <summary>
        /// The instance keeps a reference to its action, so Run reads Subject and Message as they
        /// are when it is called, not when the instance was created.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            EmailAction _action;
            IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, EmailAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // The return value is discarded and strings are immutable, so Subject and Message
                // stay as configured.
                VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Subject);
                VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Message);
                // The result is always successful with empty text; only an exception thrown by
                // ProcessVariables keeps this result from being built.
                _result = new ActionResult
                {
                    Success = true,
                    ResultText = "",
                    Data = null
                };
                return _result;
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }


        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion

        public string SmtpServer { get; set; }
        public string SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpDomain { get; set; }

        public MailAddress Sender { get; set; }
        public List<string> Recipients { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Each call creates a new instance, so different tasks never share the stored _result.
        /// </summary>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Afterwards the reader is left on the email start tag, because no Read or Skip follows
        /// the attribute reads.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Only id, enabled and smtpserver are read; subject, message, sender and recipients
            // stay at their defaults.
            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "email")
            // Read the element and then move foward
            {
                Id = reader.GetAttribute("id");
                // An absent or empty enabled attribute means enabled; a value XmlConvert.ToBoolean
                // cannot parse, such as "yes", throws.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                // An empty smtpserver attribute leaves SmtpServer unchanged instead of setting it
                // to an empty string.
                if (!string.IsNullOrEmpty(reader["smtpserver"]))
                {
                    SmtpServer = reader.GetAttribute("smtpserver");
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
