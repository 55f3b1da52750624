using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Response to a domain groups DELETE, with a status per requested group.
    /// </summary>
    public class DomainGroupsDeleteResult
    {
        public List<Group> Groups { get; set; }

        public class Group
        {
            public int Id { get; set; }
            public string Status { get; set; }
            public string Error { get; set; }
        }
    }
}
