/*
 * Record made only of strings. The JsonProperty attribute maps the JSON key "Id" onto InstanceId,
 * while every other property is matched by its own name in Json.NET.
 */
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class InstanceResult
    {
        [JsonProperty(PropertyName = "Id")]
        public string InstanceId { get; set; }
        public string ParentInstanceId { get; set; }
        public string ReferenceId { get; set; }
        public string Name { get; set; }
        public string ParentInstanceName { get; set; }
        public string Status { get; set; }
        public string StartDate { get; set; }
        public string StartedBy { get; set; }
        public string CompletedDate { get; set; }
    }
}
