/*
 * Reads an agent configuration document into settings, triggers and ordered tasks; writing is not
 * supported. ReadXml takes the root's attributes, moves inside the root and hands each child
 * element to ParseXml. ParseXml picks the section by its lower-cased name, reads it to its end and
 * leaves the reader on the next sibling. Data sources, triggers and tasks are built by
 * XmlSerializer, and the actions under an error event are picked by ActionHelper from their
 * element names. Reading also sets the thread's culture when the root names one.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration.Actions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration
{
	[XmlRoot("config")]
	public class Config : IXmlSerializable
	{
		public ConfigSettings ConfigSettings { get; set; }
		public Dictionary<string, Trigger> Triggers { get; set; }
		public OrderedConfigCollection<Task> Tasks { get; set; }

		public void ReadXml(XmlReader reader)
		{
			// Collections are created only when unset, so entries already present are kept and
			// added to.
			if (this.ConfigSettings == null)
				this.ConfigSettings = new ConfigSettings();
			if (this.Triggers == null)
				this.Triggers = new Dictionary<string, Trigger>();
			if (this.Tasks == null)
				this.Tasks = new OrderedConfigCollection<Task>();

			// An empty or differently named root reads nothing, which leaves the three collections
			// empty.
			if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "config")
			{
				this.ConfigSettings.Id = reader.GetAttribute("id");
				// Enabled defaults to true, and Debug to false, when the attribute is missing or
				// empty; XmlConvert accepts only true, false, 1 and 0.
				if (!string.IsNullOrEmpty(reader["enabled"]))
				{
					this.ConfigSettings.Enabled = System.Xml.XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
				}
				else
				{
					this.ConfigSettings.Enabled = true;
				}
				if (!string.IsNullOrEmpty(reader["culture"]))
				{
					this.ConfigSettings.Culture = reader.GetAttribute("culture");
					// The culture stays set on the calling thread after reading, so later
					// culture-sensitive parsing on that thread, such as apidelay below, follows
					// it.
					System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(this.ConfigSettings.Culture);
				}

				if (!string.IsNullOrEmpty(reader["debug"]))
				{
					this.ConfigSettings.Debug = System.Xml.XmlConvert.ToBoolean(reader.GetAttribute("debug"));
				}
				else
				{
					this.ConfigSettings.Debug = false;
				}

				// ParseXml reads each section to its end, so the reader stands on the next one; the
				// loop ends at the config's end tag.
				reader.Read();
				while (reader.MoveToContent() == XmlNodeType.Element)
				{
					if (!reader.IsEmptyElement)
					{
						ParseXml(reader);
					}
					else
					{
						reader.Skip();
					}
				}
			}
		}

		private void ParseXml(XmlReader reader)
		{
			string localName = reader.LocalName.ToLower();

			// Section names match in any case, but the variable element inside variables must be
			// lower case.
			switch (localName)
			{
				case "apiurl":
					ConfigSettings.ApiUrl = reader.ReadElementContentAsString().Trim();
					break;
				case "apikey":
					ConfigSettings.ApiKey = reader.ReadElementContentAsString().Trim();
					break;
				case "apiusername":
					ConfigSettings.ApiUsername = reader.ReadElementContentAsString().Trim();
					break;
				case "apipassword":
					ConfigSettings.ApiPassword = reader.ReadElementContentAsString().Trim();
					break;
				case "signalhuburl":
					ConfigSettings.SignalHubUrl = reader.ReadElementContentAsString().Trim();
					break;
				case "apiargs":
					ConfigSettings.ApiArgs = reader.ReadElementContentAsString().Trim();
					break;
				case "apidelay":
					string val = reader.ReadElementContentAsString().Trim();
					int delay = 0;
					// TryParse leaves 0 on failure, so a value like abc gives a delay of 0.
					int.TryParse(val, out delay);
					ConfigSettings.ApiDelay = delay;
					break;
				case "version":
					ConfigSettings.Version = reader.ReadElementContentAsString().Trim();
					break;
				case "variables":
					reader.ReadToDescendant("variable");
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement && reader.LocalName == "variable")
						{
							// A repeated name overwrites the earlier value; a missing name
							// attribute throws, since null cannot be a dictionary key.
							// ReadElementContentAsString moves past the element, onto the next
							// sibling or the end tag, where the loop stops.
							ConfigSettings.Variables[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
						}
						else
						{
							reader.ReadToNextSibling("variable");
						}
					}
					// Consumes the section's end tag so the caller's loop sees the next section.
					reader.ReadEndElement();
					break;
				case "datasources":
					reader.ReadToDescendant("datasource");
					var dataSourceSerializer = new XmlSerializer(typeof(DataSource));
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							// The index is evaluated before the value, so the id attribute is read
							// while the reader still stands on the start tag, before Deserialize
							// moves past the element.
							ConfigSettings.DataSources[reader.GetAttribute("id")] = dataSourceSerializer.Deserialize(reader) as DataSource;
							reader.ReadToNextSibling("datasource");
						}
						else
						{
							reader.ReadToNextSibling("datasource");
						}
					}
					reader.ReadEndElement();
					break;
				case "triggers":
					reader.ReadToDescendant("trigger");
					var triggerSerializer = new XmlSerializer(typeof(Trigger));

					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						// A self-closing trigger is read for its attributes too.
						Triggers[reader.GetAttribute("id")] = triggerSerializer.Deserialize(reader) as Trigger;
						reader.ReadToNextSibling("trigger");
					}
					reader.ReadEndElement();
					break;
				case "tasks":
					reader.ReadToDescendant("task");
					var taskSerializer = new XmlSerializer(typeof(Task));
					// Order counts only the tasks that are kept: with an empty task between two
					// others, those two get 0 and 1.
					var currentTaskOrder = 0;
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							var task = taskSerializer.Deserialize(reader) as Task;
							if (task != null)
							{
								task.Order = currentTaskOrder++;
								Tasks.Add(task);
							}
							reader.ReadToNextSibling("task");
						}
						else
						{
							reader.ReadToNextSibling("task");
						}
					}
					reader.ReadEndElement();
					break;
				case "on":
					if (reader.HasAttributes)
					{
						if (reader.GetAttribute("event")?.ToLower() == "error")
						{
							ConfigSettings.AfterTaskActions = new List<IAction>();
							// Descendants goes to any depth, so nested elements known to
							// ActionHelper also become actions, in document order; a later error
							// block replaces the list built from an earlier one.
							var root = System.Xml.Linq.XElement.Load(reader.ReadSubtree());
							int actionOrder = 0;
							foreach (var element in root.Descendants())
							{
								var elementType = ActionHelper.GetActionType(element.Name.LocalName);
								if (elementType != null)
								{
									var elementSerializer = new XmlSerializer(elementType);
									var action = elementSerializer.Deserialize(element.CreateReader()) as IAction;
									action.Order = actionOrder++;
									ConfigSettings.AfterTaskActions.Add(action);
								}
							}
							reader.ReadEndElement();
							break;
						}
					}
					// An on element without an error event falls through to be skipped.
					goto default;
				default:
					// Elements that are not read above are skipped with their content.
					reader.Skip();
					break;
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			// Only reading is supported, so serializing a Config throws.
			throw new System.NotSupportedException();
		}

		public XmlSchema GetSchema()
		{
			return null;
		}
	}
}
