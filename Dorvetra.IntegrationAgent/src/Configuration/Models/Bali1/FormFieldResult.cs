/*
 * Flat record of string properties. With no JsonProperty attributes, Json.NET matches each one by
 * its own name.
 */
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class FormFieldResult
    {
        public string InstanceId { get; set; }
        public string DataId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string FieldType { get; set; }
        public string Value { get; set; }
        public string FieldTypeNamespace { get; set; }
    }
}
