/*
 * Two string properties, Source and ObjectName. Bali1Query holds one as its Datasource.
 */
namespace Dorvetra.IntegrationAgent.Configuration.Models
{
    public class LocalDatasource
    {
        public string Source { get; set; }
        public string ObjectName { get; set; }
    }
}
