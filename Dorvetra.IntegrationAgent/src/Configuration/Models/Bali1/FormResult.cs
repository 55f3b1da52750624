/*
 * Four string properties describing one item: id, name, type and data id.
 */
namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class FormResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string DataId { get; set; }
    }
}
