/*
 * Holds an instance id, a download-files flag and form queries, and the form list starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class InstanceQuery
    {
        public InstanceQuery()
        {
            Forms = new List<FormQuery>();
        }

        public string InstanceId { get; set; }
        public bool DownloadFiles { get; set; }
        public List<FormQuery> Forms { get; set; }
    }
}
