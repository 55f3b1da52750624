using System.Data;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    /// <summary>
    /// Reads form field changes from the API, stores it in the query's datasource and returns it.
    /// </summary>
    public interface IFormFieldChangesService
    {
        DataTable GetFormFieldChangesAndStore(Bali1Query query, IConfigSettings config, IApiConnection connection, string baseurl);
    }
}
