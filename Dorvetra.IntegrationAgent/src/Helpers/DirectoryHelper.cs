using System;
using System.IO;
using System.Reflection;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// The folder of the agent's assembly, where its cache, SQLite and log files live.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            // CodeBase is a file URI, so its path is unescaped before taking the directory,
            // turning "%20" back into a space.
            var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
        }
    }
}
