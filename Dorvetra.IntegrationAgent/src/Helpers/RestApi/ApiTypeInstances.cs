namespace Dorvetra.IntegrationAgent.Helpers.RestApi
{
    /// <summary>
    /// One type instance as returned by the type instances API.
    /// </summary>
    public class ApiTypeInstances
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
