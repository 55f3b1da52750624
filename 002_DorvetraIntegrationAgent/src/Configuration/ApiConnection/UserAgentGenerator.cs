using System.Reflection;

namespace Dorvetra.IntegrationAgent.Configuration.ApiConnection
{
    /// <summary>
    /// Builds the User-Agent header that the agent sends to the API.
    /// </summary>
    public class UserAgentGenerator
    {
        public string Generate()
        {
            var name = Assembly.GetExecutingAssembly().GetName();
            return name.Name + "/" + name.Version;
        }
    }
}
