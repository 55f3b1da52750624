using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace JalneRex.Tests
{
    /// <summary>
    /// Runs JalneRex.exe under mono the way a user does: from a folder of its own that holds the
    /// program, the test's agent.xml and the files the test writes there.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        public string Folder { get; }
        private Process _process;

        public AgentRun(string agentXml)
        {
            Folder = Path.Combine(Path.GetTempPath(), "jalnerex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                var ext = Path.GetExtension(file);
                if (ext == ".dll" || ext == ".exe" || ext == ".config")
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            if (agentXml != null)
                WriteConfig(agentXml);
        }

        /// <summary>
        /// Writes agent.xml indented, as people write it: the reader relies on the whitespace
        /// between elements.
        /// </summary>
        public void WriteConfig(string agentXml)
        {
            File.WriteAllText(PathOf("agent.xml"), XDocument.Parse(agentXml).ToString());
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public string Log => File.Exists(PathOf("log.txt")) ? File.ReadAllText(PathOf("log.txt")) : "";

        /// <summary>
        /// Starts the agent; with a terminal it runs under script, so that F-keys can be typed.
        /// </summary>
        public Process Start(string arguments = "", bool terminal = false)
        {
            var command = "mono --debug \"" + PathOf("JalneRex.exe") + "\" " + arguments;
            var info = terminal
                ? new ProcessStartInfo("script", "-qfc '" + command + "' /dev/null")
                : new ProcessStartInfo("mono", "--debug \"" + PathOf("JalneRex.exe") + "\" " + arguments);
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (terminal)
                info.EnvironmentVariables["TERM"] = "xterm";
            _process = Process.Start(info);
            return _process;
        }

        /// <summary>
        /// Runs the agent until it exits by itself and returns what it printed.
        /// </summary>
        public string RunToExit(string arguments = "", int seconds = 60)
        {
            var process = Start(arguments);
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(seconds * 1000))
                throw new TimeoutException("JalneRex.exe did not exit; log:\n" + Log);
            return output.Result;
        }

        /// <summary>
        /// Waits until log.txt holds the text, up to the given seconds.
        /// </summary>
        public bool WaitForLog(string text, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (Log.Contains(text))
                    return true;
                Thread.Sleep(200);
            }
            return false;
        }

        public int Count(string text)
        {
            var log = Log;
            int count = 0;
            for (int i = log.IndexOf(text); i >= 0; i = log.IndexOf(text, i + text.Length))
                count++;
            return count;
        }

        public void Dispose()
        {
            // The agent may run under script, so the processes it started are ended first, by PID.
            if (_process != null)
                Kill(_process.Id);
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }

        private static void Kill(int pid)
        {
            var children = string.Format("/proc/{0}/task/{0}/children", pid);
            if (File.Exists(children))
                foreach (var child in File.ReadAllText(children).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    Kill(int.Parse(child));
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }

        /// <summary>
        /// An agent.xml with one config in debug mode holding the given sections.
        /// </summary>
        public static string Config(string sections, string attributes = "debug=\"true\"")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<agent version=\"2\">\n<config id=\"test\" " + attributes + ">\n"
                + sections + "\n</config>\n</agent>\n";
        }
    }
}
