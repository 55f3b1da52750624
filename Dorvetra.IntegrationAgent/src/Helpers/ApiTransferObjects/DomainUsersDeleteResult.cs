namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Response to a domain users disable request.
    /// </summary>
    public class DomainUsersDeleteResult
    {
        public int Deleted { get; set; }
    }
}
