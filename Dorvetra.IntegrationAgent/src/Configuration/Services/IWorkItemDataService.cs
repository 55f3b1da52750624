using System.Data;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    /// <summary>
    /// Reads work item data from the API, stores it in the query's datasource and returns it.
    /// </summary>
    public interface IWorkItemDataService
    {
        DataTable GetWorkitemDataAndStore(Bali1Query query, IConfigSettings config, IApiConnection connection, string baseurl);
    }
}
