/*
 * JSON body whose keys queueName and take are mapped by JsonProperty onto QueueName and Take.
 */
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters.Models
{
    public class ApplicationMessageBody
    {
        [JsonProperty(PropertyName = "queueName")]
        public string QueueName { get; set; }

        [JsonProperty(PropertyName = "take")]
        public int Take { get; set; }
    }
}
