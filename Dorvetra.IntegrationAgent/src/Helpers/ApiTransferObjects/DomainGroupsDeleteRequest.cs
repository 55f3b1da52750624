using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Request body for deleting domain groups of one origin.
    /// </summary>
    public class DomainGroupsDeleteRequest
    {
        public string Origin { get; set; }
        public List<Group> Groups { get; set; }

        public class Group
        {
            public int Id { get; set; }
        }
    }
}
