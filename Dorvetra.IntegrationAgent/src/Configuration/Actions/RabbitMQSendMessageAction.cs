/*
 * Publishes the action's parameters as a JSON message to a RabbitMQ broker as one configured step.
 * ReadXml fills in the connection uri, the message and domain object names, a TTL, a request-reply
 * flag and the param children. Run resolves the params through VariableHelper against config
 * variables and earlier action results, then opens a connection. It declares a durable direct
 * exchange named SignalHub and a durable queue bound under the same key, and publishes one
 * persistent message. Broker failures surface as exceptions from Run, not as a failed result.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("rmqsendmessage")]
    public class RabbitMQSendMessageAction : IAction
    {
        /// <summary>
        /// Result always returns null; the outcome is available only from Run's return value.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            RabbitMQSendMessageAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, RabbitMQSendMessageAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {

                // Parameters are resolved and serialized before connecting, so a resolution error
                // stops the run without contacting the broker.
                var paramsJson = JsonConvert.SerializeObject(VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults));


                // new Uri throws for a missing or malformed uri attribute.
                var factory = new ConnectionFactory()
                {
                    Uri = new Uri(_action.Uri)
                };

                // A connection and channel are opened for each run and disposed when the block
                // ends.
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    // The routing key also serves as the queue name. Example: domain object 42 and
                    // message OrderCreated give "42:OrderCreated".
                    string routingKey = GetQueueName(_action.DomainObjectId, _action.MessageName);

                    // RabbitMQ accepts a repeated declaration only when its type and flags match
                    // the existing exchange; otherwise the channel is closed with an error.
                    channel.ExchangeDeclare("SignalHub", type: ExchangeType.Direct, durable: true,autoDelete: false, null);

                    var arguments = new Dictionary<string, object>();

                    // x-message-ttl is added only for a positive TTL, in milliseconds. A queue
                    // already declared with different arguments makes QueueDeclare fail, so the
                    // ttl must stay consistent across runs for the same queue.
                    if (_action.TTL > 0)
                    {
                        arguments.Add("x-message-ttl", _action.TTL);
                    }

                    channel.QueueDeclare(routingKey, durable: true, exclusive: false, autoDelete: false, arguments);
                    // Binding with the queue name as the routing key makes the direct exchange
                    // route this message to this queue.
                    channel.QueueBind(routingKey, "SignalHub", routingKey);

                    var properties = channel.CreateBasicProperties();
                   
                    // Persistent delivery combined with the durable queue lets the message survive
                    // a broker restart.
                    properties.Persistent = true;
                    if(_action.RequestReply)
                    {
                        // Replies are expected on the routing key plus ":REPLY" and are matched by
                        // a fresh correlation id. Run neither waits for nor reads a reply.
                        properties.ReplyTo = routingKey + ":REPLY";
                        properties.CorrelationId = Guid.NewGuid().ToString();
                    }
                    byte[] body = Encoding.UTF8.GetBytes(paramsJson);

                    channel.BasicPublish("SignalHub", routingKey, basicProperties: properties, body: body);
                }

                return new ActionResult
                {
                    Success = true,
                    ResultText = String.Format("The message \"{0}\" was sent successfully", _action.MessageName),
                    Data = null
                };
            }

            private string GetQueueName(string domainObjectId, string messageName)
            {
                return string.Format("{0}:{1}", domainObjectId, messageName);
            }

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
        public string DomainObjectId { get; set; }
        public string Uri { get; set; }
        public int TTL { get; set; }
        public bool RequestReply { get; set; }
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

            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "rmqsendmessage")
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

                if (!string.IsNullOrEmpty(reader["domainobjectid"]))
                {
                    DomainObjectId = reader.GetAttribute("domainobjectid");
                }

                if (!string.IsNullOrEmpty(reader["uri"]))
                {
                    Uri = reader.GetAttribute("uri");
                }

                if (!string.IsNullOrEmpty(reader["ttl"]))
                {
                    // int.Parse throws on a non-numeric ttl. A missing ttl gives 0, meaning no
                    // queue TTL argument.
                    TTL = int.Parse(reader.GetAttribute("ttl"));
                }
                else
                {
                    TTL = 0;
                }

                // Without a requestreply attribute, RequestReply keeps its current value, which is
                // false on a new instance.
                if (!string.IsNullOrEmpty(reader["requestreply"]))
                {
                    RequestReply = XmlConvert.ToBoolean(reader.GetAttribute("requestreply"));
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
