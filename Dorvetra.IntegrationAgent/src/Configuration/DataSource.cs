/*
 * Wraps one configured data source. ReadXml fills the id, the adapter name and the settings from a
 * datasource element. On the first Query, GetAdapter turns the adapter name into an adapter
 * instance, initializes it with the config and the settings, and caches it. That query and every
 * later one are forwarded to the cached adapter. The class only reads XML; writing it is not
 * supported.
 */
using Dorvetra.IntegrationAgent.Configuration.Adapters;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration
{
    [XmlRoot("datasource")]
    public class DataSource : IXmlSerializable, IDataSource
    {
        public string Id { get; set; }                              // ID attribute
        public string Adapter { get; set; }                               // Adapter attribute        
        /// <summary>
        /// ReadXml fills this: each key is a child element's lowercased name and each value is that
        /// element's trimmed text. It is passed as a whole to the adapter's Initialize.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }    // Element list
        /// <summary>
        /// Set on the first successful resolution and reused from then on, so Initialize runs at
        /// most once per instance.
        /// </summary>
        IAdapter _adapter;


        /// <summary>
        /// The config argument only takes effect on the call that creates the adapter; later calls
        /// reuse the adapter already initialized with the first config.
        /// </summary>
        public DataTable Query(IConfigSettings config, string queryText, List<string> fields, params object[] dbParameters)
        {
            return this.GetAdapter(config).Query(queryText, fields, dbParameters);
        }

        private IAdapter GetAdapter(IConfigSettings config)
        {
            if (this._adapter == null && !string.IsNullOrEmpty(this.Adapter))
            {
                // The name is matched case-insensitively, so "MsSql" and "MSSQL" both give
                // MsSqlAdapter. Any name not listed goes to the plugin lookup.
                switch (this.Adapter.ToLower())
                {
                    case "bali1": this._adapter = new Bali1Adapter(); break;
                    case "mssql": this._adapter = new MsSqlAdapter(); break;
                    case "sqlite": this._adapter = new SQLiteAdapter(); break;
                    case "xml": this._adapter = new XmlAdapter(); break;
                    case "ldap": this._adapter = new LdapAdapter(); break;
                    case "excel": this._adapter = new ExcelAdapter(); break;
                    case "rest": this._adapter = new RestAdapter(); break;
                    case "restobjects": this._adapter = new RestObjectsAdapter(); break;
                    case "imap": this._adapter = new ImapAdapter(); break;
                    case "applicationmessage": this._adapter = new ApplicationMessageAdapter(); break;
                    case "folder": this._adapter = new FolderAdapter(); break;
                    // The plugin lookup receives the name as written, not lowercased.
                    default: this._adapter = PluginHelper.GetInstance<IAdapter>(this.Adapter); break;
                }

                // If no instance was produced, nothing is cached, so the next call tries to
                // resolve the name again.
                if (this._adapter != null)
                    this._adapter.Initialize(config, this.Settings);
            }

            return this._adapter;
        }


        #region IXmlSerializable

        /// <summary>
        /// Reads the id and adapter attributes, then each non-empty child element as a lowercased
        /// setting; an empty child element is skipped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (this.Settings == null)
                this.Settings = new Dictionary<string, string>();

            // A self-closing datasource element fails this check, so its id and adapter attributes
            // are not read either and only Settings is initialized.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "datasource")
            {
                this.Id = reader.GetAttribute("id");
                this.Adapter = reader.GetAttribute("adapter");

                // Moves past the start tag so the loop below sees the first child element.
                reader.Read();

                // The loop stops at the first non-element content, normally the closing datasource
                // tag. A repeated element name overwrites the earlier value.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        // For example, <Path> data.csv </Path> stores Settings["path"] =
                        // "data.csv"; ReadElementContentAsString also advances past the element.
                        this.Settings[reader.LocalName.ToLower()] = reader.ReadElementContentAsString().Trim();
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
            // Configuration is only deserialized; serializing throws.
            throw new System.NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            // IXmlSerializable allows null here when no schema is supplied.
            return null;
        }

        #endregion
    }
}
