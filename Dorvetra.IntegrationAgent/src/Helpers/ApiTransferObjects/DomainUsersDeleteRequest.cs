namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Request body for disabling domain users of one origin.
    /// </summary>
    public class DomainUsersDeleteRequest
    {
        public string Origin { get; set; }
        public DomainUser[] Users { get; set; }

        public class DomainUser
        {
            public int UserId { get; set; }
        }
    }
}
