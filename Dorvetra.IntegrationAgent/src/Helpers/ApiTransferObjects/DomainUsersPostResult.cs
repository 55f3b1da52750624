using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Response to a domain users POST, with one status entry per posted user.
    /// </summary>
    public class DomainUsersPostResult
    {
        public int Updated { get; set; }
        public List<DomainUser> Users { get; set; }

        public class DomainUser
        {
            public string Key { get; set; }
            public string Status { get; set; }
            public string Error { get; set; }
        }
    }
}
