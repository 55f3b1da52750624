using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Response to a domain groups POST, with one entry per posted group.
    /// </summary>
    public class DomainGroupsPostResult
    {
        public List<Group> Groups { get; set; }

        public class Group
        {
            public int Id { get; set; }
        }
    }
}
