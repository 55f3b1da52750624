namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// One domain group as returned by the groups API.
    /// </summary>
    public class DomainGroupsGetResult
    {
        public int Id { get; set; }
        public string SecurityId { get; set; }
        public int ParentId { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string Origin { get; set; }
        public string OriginKey { get; set; }
    }
}
