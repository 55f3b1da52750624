using System;
using System.Reflection;

namespace Dorvetra.IntegrationAgent.Configuration.ApiConnection
{
    /// <summary>
    /// Builds the User-Agent header that the agent sends to the API, naming the calling action.
    /// </summary>
    public class UserAgentGenerator
    {
        public string Generate(Type typeOfAction)
        {
            var name = Assembly.GetExecutingAssembly().GetName();
            return name.Name + "/" + name.Version + (typeOfAction == null ? "" : " (" + typeOfAction.Name + ")");
        }
    }
}
