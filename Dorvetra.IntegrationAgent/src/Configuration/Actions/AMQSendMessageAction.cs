/*
 * Reads an amqsendmessage configuration element into properties and, when run, sends one text
 * message to an ActiveMQ queue through AMQConfig. ReadXml copies the attributes and collects param
 * and body children. GetInstance wraps the action, the config settings and the task data in an
 * ActionInstance. Its Run expands Params and the body against earlier action results, builds the
 * queue name from DomainObjectId and MessageName, and returns success or the exception text as an
 * ActionResult. ReadXml has to run before Run, because Run reads only what ReadXml stored; writing
 * the action back to XML throws.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("amqsendmessage")]
    public class AMQSendMessageAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string MessageName { get; set; }
        public string DomainObjectId { get; set; }
        public string Uri { get; set; }
        public int TTL { get; set; }
        public bool RequestReply { get; set; }
        /// <summary>
        /// Trimmed inner XML of the body element; Run sends it after an XML declaration when it is
        /// not empty.
        /// </summary>
        public string MessageBody { get; set; }
        /// <summary>
        /// Message properties keyed by each param element's name attribute; a repeated name keeps
        /// the last value read.
        /// </summary>
        public Dictionary<string, string> Params { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            // Each call makes a new instance that holds a reference to this action, so Run sees
            // the properties as they are when it executes.
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// The element name is compared in lower case, so amqsendmessage and AMQSendMessage are
        /// both accepted.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // An existing dictionary is kept, so a second read adds to or overwrites the entries
            // already there.
            if(Params == null)
                Params = new Dictionary<string, string>();
            
            // An element with another name leaves every property at its default, including
            // Enabled as false.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "amqsendmessage")
            {
                this.Id = reader.GetAttribute("id");

                // A missing or empty enabled attribute means enabled; any other value goes through
                // XmlConvert.ToBoolean, which accepts true, false, 1 or 0 and throws
                // FormatException otherwise.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    this.Enabled = true;
                }

                // message, domainobjectid and uri are copied only when present and non-empty;
                // otherwise the property keeps its current value.
                if (!string.IsNullOrEmpty(reader["message"]))
                {
                    this.MessageName = reader.GetAttribute("message");
                }

                if (!string.IsNullOrEmpty(reader["domainobjectid"]))
                {
                    this.DomainObjectId = reader.GetAttribute("domainobjectid");
                }

                if (!string.IsNullOrEmpty(reader["uri"]))
                {
                    this.Uri = reader.GetAttribute("uri");
                }

                if (!string.IsNullOrEmpty(reader["ttl"]))
                {
                    // int.Parse throws FormatException on a non-numeric value: ttl="30" gives 30,
                    // while ttl="5s" stops the read.
                    this.TTL = int.Parse(reader.GetAttribute("ttl"));
                }
                else
                {
                    this.TTL = 0;
                }

                // An absent requestreply leaves RequestReply unchanged, which is false on a new
                // instance.
                if (!string.IsNullOrEmpty(reader["requestreply"]))
                {
                    this.RequestReply = XmlConvert.ToBoolean(reader.GetAttribute("requestreply"));
                }

                // Steps off the start tag so the loop starts at the first child; MoveToContent
                // skips whitespace and comments, and the loop ends at the closing tag.
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Both reads move past the child element; an empty or unrecognised one is
                    // skipped.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // ReadElementContentAsString returns text only and throws if the param
                        // holds child elements; without a name attribute the key is null and the
                        // dictionary throws ArgumentNullException.
                        Params[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "body")
                    {
                        // ReadInnerXml keeps child markup, so the body can be an XML fragment; a
                        // later body element replaces an earlier one.
                        MessageBody = reader.ReadInnerXml().Trim();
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
            // The action can only be read from configuration; serializing it throws.
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// One run of the action, bound to the settings and task data it was created with.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private Extensibility.IConfigSettings _config;
            private Extensibility.ITaskData _taskData;
            private AMQSendMessageAction _action;

            public ActionInstance(Extensibility.IConfigSettings config, Extensibility.ITaskData taskData, AMQSendMessageAction action)
            {
                this._config = config;
                this._taskData = taskData;
                this._action = action;
            }

            public IActionResult Run()
            {
                // With a null XDocument the config starts with empty Properties and SharedValues
                // and no other fields set, so everything sent comes from the lines below.
                Helpers.AMQConfig amqConfig = new Helpers.AMQConfig(null);

                // Param values get the configured variables and earlier action results
                // substituted; VariableHelper returns the expanded copy.
                Dictionary<string, string> newParams = Helpers.VariableHelper.ProcessParameters(this._action.Params, this._config.Variables, this._taskData.ActionResults);
                amqConfig.Uri = this._action.Uri;
                // Example: DomainObjectId 42 and MessageName orderCreated give
                // space.42.orderCreated; a null part becomes an empty segment, as in
                // space..orderCreated.
                amqConfig.Queue = string.Format("space.{0}.{1}", this._action.DomainObjectId, this._action.MessageName);
                // Without expanded params, the empty Properties dictionary from the constructor
                // stays, and the message carries no custom properties.
                if (newParams != null && newParams.Count > 0)
                {
                    amqConfig.Properties = newParams;
                }
                
                // With no body, Text stays null and is passed to CreateTextMessage unchanged.
                if (!string.IsNullOrEmpty(this._action.MessageBody))
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                    // Only the earlier action results are passed here, while the params above also
                    // receive the configured variables.
                    sb.Append(Helpers.VariableHelper.ProcessVariables(this._taskData.ActionResults, this._action.MessageBody));
                    amqConfig.Text = sb.ToString();
                }

                string messageId = null;

                try
                {
                    // SendMessage opens and disposes its own connection, so each run uses exactly
                    // one connection.
                    messageId = amqConfig.SendMessage(amqConfig);
                }
                catch (Exception ex)
                {
                    // Any exception from sending becomes a failed result carrying its message; it
                    // is written to the log only in debug mode.
                    if (this._config.Debug)
                    {
                        this._config.Log(ex.Message);
                    }
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = ex.Message
                    };
                }

                // Logged on every successful send, whatever the Debug setting.
                this._config.Log(string.Format("Sent message {0} and got messageid {1}", this._action.MessageName, messageId));

                return new ActionResult()
                {
                    Success = true,
                    ResultText = string.Format(@"The message ""{0}"" was sent successfully", this._action.MessageName),
                    Data = null
                };
            }

            public IActionResult Result
            {
                // Always null; the outcome exists only as Run's return value.
                get { return null; }
            }
        }
    }
}
