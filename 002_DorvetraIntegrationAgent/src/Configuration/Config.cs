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

		/// <summary>
		/// Hand-written reader; WriteXml is unsupported, so this type can only be read, never
		/// saved.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			if (this.ConfigSettings == null)
				this.ConfigSettings = new ConfigSettings();
			if (this.Triggers == null)
				this.Triggers = new Dictionary<string, Trigger>();
			if (this.Tasks == null)
				this.Tasks = new OrderedConfigCollection<Task>();

			// Attribute defaults: Enabled true, Debug false, Culture unchanged when the attribute
			// is absent.
			if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "config")
			{
				this.ConfigSettings.Id = reader.GetAttribute("id");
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
					// Sets the culture of the reading thread for all later formatting and parsing
					// on it, not only for this config.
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

				// Each Read moves past the node that ParseXml just handled. The list readers end
				// on the end tag, so Read moves on to the next section.
				while (reader.Read())
				{
					if (!reader.IsEmptyElement && reader.NodeType != XmlNodeType.Whitespace)
					{
						ParseXml(reader);
					}
				}
			}
		}

		private void ParseXml(XmlReader reader)
		{
			string localName = reader.LocalName.ToLower();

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
					// A value that does not parse leaves the delay at 0 rather than failing the
					// load.
					int.TryParse(val, out delay);
					ConfigSettings.ApiDelay = delay;
					break;
				case "version":
					ConfigSettings.Version = reader.ReadElementContentAsString().Trim();
					break;
				case "variables":
					if (!reader.ReadToFollowing("variable"))
						break;
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							// A repeated name overwrites the earlier value; a missing name
							// attribute throws, since null cannot be a dictionary key.
							ConfigSettings.Variables[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
							// ReadElementContentAsString already moves past the element, so this
							// moves to the next sibling or to the end tag, where the loop stops.
							reader.ReadToNextSibling("variable");
						}
						else
						{
							reader.ReadToNextSibling("variable");
						}
					}
					reader.ReadEndElement();
					break;
				case "datasources":
					if (!reader.ReadToFollowing("datasource"))
						break;
					var dataSourceSerializer = new XmlSerializer(typeof(DataSource));
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							// A repeated id replaces the earlier data source; empty elements are
							// skipped.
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
					if (!reader.ReadToFollowing("trigger"))
						break;
					var triggerSerializer = new XmlSerializer(typeof(Trigger));

					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							Triggers[reader.GetAttribute("id")] = triggerSerializer.Deserialize(reader) as Trigger;
							reader.ReadToNextSibling("trigger");
						}
						else
						{
							reader.ReadToNextSibling("trigger");
						}
					}
					reader.ReadEndElement();
					break;
				case "tasks":
					if (!reader.ReadToFollowing("task"))
						break;
					var taskSerializer = new XmlSerializer(typeof(Task));
					var currentTaskOrder = 0;
					while (reader.MoveToContent() == XmlNodeType.Element)
					{
						if (!reader.IsEmptyElement)
						{
							var task = taskSerializer.Deserialize(reader) as Task;
							if (task != null)
							{
								// Order follows document position among deserialized tasks,
								// starting at 0 with no gaps for skipped ones.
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
						// Only event="error" is handled; other "on" elements are ignored. A later
						// error block replaces the list instead of appending to it.
						if (reader.GetAttribute("event")?.ToLower() == "error")
						{
							ConfigSettings.AfterTaskActions = new List<IAction>();
							var root = System.Xml.Linq.XElement.Load(reader.ReadSubtree());
							int actionOrder = 0;
							// Descendants includes nested elements, so children of an action that
							// share a registered action name are also added as actions.
							foreach (var element in root.Descendants())
							{
								var elementType = ActionHelper.GetActionType(element.Name.LocalName);
								if (elementType != null)
								{
									var elementSerializer = new XmlSerializer(elementType);
									var action = elementSerializer.Deserialize(element.CreateReader()) as IAction;
									// A type that deserializes to something other than IAction
									// gives null here and throws.
									action.Order = actionOrder++;
									ConfigSettings.AfterTaskActions.Add(action);
								}
							}
							reader.ReadEndElement();
						}
					}
					break;
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			throw new System.NotSupportedException();
		}

		public XmlSchema GetSchema()
		{
			return null;
		}
	}
}
