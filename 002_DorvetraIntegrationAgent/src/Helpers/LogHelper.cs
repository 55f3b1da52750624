using System;
using System.IO;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class LogHelper
    {
        /// <summary>
        /// Writes to the console and to log.txt beside the agent, in the format of the agent's
        /// own log; write failures are swallowed.
        /// </summary>
        public static void Log(string text)
        {
            string format = string.Format("[{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss}] {1}", DateTime.Now, text);
            Console.WriteLine(format);

            try
            {
                using (var logWriter = new StreamWriter(DirectoryHelper.GetCurrentDirectory() + @"\log.txt", true))
                {
                    logWriter.WriteLine(format);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
