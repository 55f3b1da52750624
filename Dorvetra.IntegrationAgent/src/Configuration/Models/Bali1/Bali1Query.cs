/*
 * Plain holder of a type string, a LocalDatasource and an untyped Query object.
 */
namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class Bali1Query
    {
        public string Type { get; set; }
        public LocalDatasource Datasource { get; set; }
        public object Query { get; set; }
    }
}
