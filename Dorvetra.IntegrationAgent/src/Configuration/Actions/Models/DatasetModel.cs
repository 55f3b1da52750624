using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.Models
{
    /// <summary>
    /// A dataset as returned by the API: each row is the key followed by its values.
    /// </summary>
    public class DatasetModel
    {
        [JsonProperty("data")]
        public IEnumerable<string[]> Data { get; set; }
    }
}
