using System;
using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    /// <summary>
    /// Reads form data from the API through the data services; the query text is a Bali1Query.
    /// </summary>
    class Bali1Adapter : IAdapter
    {
        private IConfigSettings _config;

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _config = config;
        }

        public DataTable Query(string queryExpression, List<string> fields, object[] dbParameters)
        {
            throw new NotImplementedException("[formdata]");
        }
    }
}
