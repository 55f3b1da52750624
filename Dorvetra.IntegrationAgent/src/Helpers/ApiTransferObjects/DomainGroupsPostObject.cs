namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Request body for adding or updating domain groups of one origin.
    /// </summary>
    public class DomainGroupsPostObject
    {
        public string Origin { get; set; }
        public Group[] Groups { get; set; }

        public class Group
        {
            public int Id { get; set; }
            public string Key { get; set; }
            public string Name { get; set; }
            public string ParentId { get; set; }
            public string Origin { get; set; }
            public string OriginKey { get; set; }
        }
    }
}
