/*
 * A named data source that stores the name of its adapter and its own settings, runs queries into
 * a DataTable, and reads and writes itself as XML.
 */
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Xml.Schema;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IDataSource
    {
        #region Properties

        /// <summary>
        /// A string name, not an IAdapter object.
        /// </summary>
        string Adapter { get; set; }

        #endregion

        #region Methods

        XmlSchema GetSchema();
        string Id { get; set; }
        /// <summary>
        /// The fields list is optional, and dbParameters can be left empty.
        /// </summary>
        DataTable Query(IConfigSettings config, string queryText, List<string> fields = null, params object[] dbParameters);
        void ReadXml(XmlReader reader);
        Dictionary<string, string> Settings { get; set; }
        void WriteXml(XmlWriter writer);

        #endregion
    }
}
