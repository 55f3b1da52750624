using System;
using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Configuration.Services;
using Dorvetra.IntegrationAgent.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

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

        /// <summary>
        /// Type picks the service (formfielddata, instancedata, workitemdata or formfieldchanges,
        /// in any case), which stores its rows in the datasource the query names and returns them.
        /// </summary>
        public DataTable Query(string queryExpression, List<string> fields, object[] dbParameters)
        {
            var query = JsonConvert.DeserializeObject<Bali1Query>(queryExpression);
            var connection = _config.GetAPIConnection(true);
            // The services add paths such as /api/v1.0/instances to the API address's scheme and authority.
            var baseurl = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority);
            var services = ServiceProviderFactory.ServiceProvider;

            switch (query.Type?.ToLower())
            {
                case "formfielddata": return services.GetService<IFormFieldDataService>().GetFormFieldDataAndStore(query, _config, connection, baseurl);
                case "instancedata": return services.GetService<IInstanceDataService>().GetInstanceDataAndStore(query, _config, connection, baseurl);
                case "workitemdata": return services.GetService<IWorkItemDataService>().GetWorkitemDataAndStore(query, _config, connection, baseurl);
                case "formfieldchanges": return services.GetService<IFormFieldChangesService>().GetFormFieldChangesAndStore(query, _config, connection, baseurl);
                default: throw new ArgumentException("Unknown bali1 query type: " + query.Type);
            }
        }
    }
}
