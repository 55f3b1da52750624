/*
 * Loads agent.xml from the entry assembly's folder once, into a single shared instance exposed by
 * Current; a missing or invalid file fails the type's initialization.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration
{
	internal sealed class ConfigurationManager
	{
		private static readonly ConfigurationManager instance = new ConfigurationManager();

		public AgentConfig AgentConfig { get; set; }

		private ConfigurationManager()
		{
			if (this.AgentConfig == null)
			{
				var serializer = new XmlSerializer(typeof(AgentConfig));

				var reader = System.Xml.XmlReader.Create(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "agent.xml"));

				this.AgentConfig = serializer.Deserialize(reader) as AgentConfig;
			}
		}

		/// <summary>
		/// The explicit static constructor makes the instance be created at first use of the type,
		/// not earlier.
		/// </summary>
		static ConfigurationManager()
		{

		}

		public static ConfigurationManager Current
		{
			get
			{
				return ConfigurationManager.instance;
			}
		}
	}
}
