/*
 * Reads an agent element into a Version string and a dictionary of Config objects keyed by each
 * child config element's id attribute, deserializing every non-empty config with one XmlSerializer
 * built for Config. Only reading is implemented: WriteXml throws NotSupportedException and
 * GetSchema returns null.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;


using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration
{
  [XmlRoot("agent")]
  public class AgentConfig : IXmlSerializable
  {
    public string Version { get; set; }

    public Dictionary<string, Config> Configs { get; set; }

    public void ReadXml(XmlReader reader)
    {
      // The dictionary is created before any check, so even rejected input leaves Configs
      // non-null.
      if (Configs == null)
        Configs = new Dictionary<string, Config>();

      // An empty element or a root not named agent (compared case-insensitively) returns with
      // Version unset and Configs empty.
      if (reader.IsEmptyElement ||
        reader.MoveToContent() != XmlNodeType.Element ||
        reader.LocalName.ToLower() != "agent")
      {
          return;
      }

      this.Version = reader.GetAttribute("version");

      XmlSerializer serializer = new XmlSerializer(typeof(Config));

      reader.ReadToDescendant("config");

      while (reader.MoveToContent() == XmlNodeType.Element)
      {
        if (!reader.IsEmptyElement)
        {
          // Deserialize reads up to the config's end tag, from where ReadToNextSibling moves on.
          // A repeated id overwrites the earlier config.
          Configs[reader.GetAttribute("id")] = serializer.Deserialize(reader) as Config;

          reader.ReadToNextSibling("config");
        }
        else
        {
          // Self-closing config elements are skipped and add no entry.
          reader.ReadToNextSibling("config");
        }
      }
    }

    public void WriteXml(XmlWriter writer)
    {
      throw new NotSupportedException();
    }

    public System.Xml.Schema.XmlSchema GetSchema()
    {
      return null;
    }
  }
}
