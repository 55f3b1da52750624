using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.Models
{
    /// <summary>
    /// One dataset PATCH operation: an operation name, a target path and values.
    /// </summary>
    public class PatchOperation
    {
        [JsonProperty("opt")]
        public string Opt { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("values")]
        public IEnumerable<string> Values { get; set; }
    }
}
