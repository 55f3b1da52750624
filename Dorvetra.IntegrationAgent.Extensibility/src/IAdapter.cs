/*
 * A pluggable data back end: it is configured once, then queried into a DataTable.
 */
using System.Collections.Generic;
using System.Data;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IAdapter
    {
        /// <summary>
        /// Gets both the shared config and this source's own key/value settings.
        /// </summary>
        void Initialize(IConfigSettings config, IDictionary<string, string> settings);

        DataTable Query(string queryExpression, List<string> fields, object[] dbParameters);
    }
}
