/*
 * Holds the settings for one ActiveMQ message and sends it with Apache NMS. The settings come
 * either from a config XDocument, whose elements under root are matched by name in ParseXml, or
 * from direct assignment, as AMQSendMessageAction does. The property values {guid} and {date} are
 * replaced through SharedValues, so each placeholder yields one value per instance. SendMessage
 * opens a connection, sends one text message with the properties and returns its message id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Dorvetra.IntegrationAgent.Helpers
{
	public class AMQConfig
	{
		public string Uri { get; set; }
		public string Queue { get; set; }
		public string Topic { get; set; }
		public string Text { get; set; }
		public string ReplyTo { get; set; }
		public Dictionary<string,string> Properties { get; set; }
		public Dictionary<string, string> SharedValues { get; set; }

		public AMQConfig(XDocument xdoc)
		{
			// Both dictionaries start empty even when xdoc is null, so Properties can be
			// enumerated without a check.
			if (Properties == null)
				Properties = new Dictionary<string, string>();
			if (SharedValues == null)
				SharedValues = new Dictionary<string, string>();
			
			if (xdoc == null)
				return;

			// Every element nested under a root element is visited, so the children of properties
			// also reach ParseXml on their own.
			var descendants = xdoc.Descendants("root").Descendants();

			foreach (var element in descendants)
			{
				ParseXml(element);
			}
		}

		public AMQConfig(XDocument config, string message)
			: this(config)
		{
			Text = message;
		}

		public void ParseXml(XElement element)
		{
			var localname = element.Name.LocalName;
			switch (localname)
			{
				case "uri":
					Uri = element.Value;
					break;
				case "queue":
					Queue = element.Value;
					break;
				case "topic":
					Topic = element.Value;
					break;
				case "replyto":
					ReplyTo = element.Value;
					break;
				case "message":
					Text = element.Value;
					break;
				case "properties":
					var properties = element.Descendants();
					foreach (var prop in properties)
					{
						var propName = prop.Attribute("name").Value;
						// A property whose name attribute is empty is skipped; a repeated name
						// keeps the last value.
						if (!string.IsNullOrEmpty(propName))
						{
							Properties[propName] = GetPlaceholderValue(prop.Value);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Example: two properties with value {guid} get the same GUID within one instance; {date}
		/// uses the current culture's short date, and any other string is returned unchanged.
		/// </summary>
		public string GetPlaceholderValue(string placeholder)
		{
			switch (placeholder)
			{
				case "{guid}":
					if (!SharedValues.ContainsKey(placeholder))
					{
						SharedValues.Add(placeholder, Guid.NewGuid().ToString());
					}
					return SharedValues[placeholder];
				case "{date}":
					if (!SharedValues.ContainsKey(placeholder))
					{
						SharedValues.Add(placeholder, DateTime.Now.ToShortDateString());
					}
					return SharedValues[placeholder];
			}

			return placeholder;
		}

		public string SendMessage(AMQConfig config)
		{
			// The connection, session, consumer and producer are all disposed when the method
			// returns.
			var factory = new Apache.NMS.ActiveMQ.ConnectionFactory(config.Uri);
			using (Apache.NMS.IConnection connection = factory.CreateConnection())
			using (Apache.NMS.ISession session = connection.CreateSession())
			{
				var dest = Apache.NMS.Util.SessionUtil.GetDestination(session, config.Queue);
				using (Apache.NMS.IMessageConsumer consumer = session.CreateConsumer(dest))
				using (Apache.NMS.IMessageProducer producer = session.CreateProducer(dest))
				{
					// Started before the send, after the consumer and producer exist.
					connection.Start();

					Apache.NMS.ITextMessage message = session.CreateTextMessage(config.Text);
					foreach (KeyValuePair<string, string> kvp in config.Properties)
					{
						message.Properties[kvp.Key] = kvp.Value;
					}
					producer.Send(message);

					// The id NMS assigned to the message when it was sent.
					return message.NMSMessageId;
				}
			}
		}
	}
}
