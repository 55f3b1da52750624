using Dorvetra.IntegrationAgent.Configuration;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class LogHelper
    {
        /// <summary>
        /// Writes to the console and to log.txt beside the agent, through the agent's own log.
        /// </summary>
        public static void Log(string text)
        {
            new ConfigSettings { ApplicationPath = DirectoryHelper.GetCurrentDirectory(), ConsoleMode = true }.Log(text);
        }
    }
}
