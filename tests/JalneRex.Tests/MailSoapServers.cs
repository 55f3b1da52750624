using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JalneRex.Tests
{
    /// <summary>
    /// A throwaway dovecot serving IMAP on 127.0.0.1 for user alice (password pw), from a config
    /// and maildir in a temp folder. Mail is put in before Start; Stop is by PID.
    /// </summary>
    public sealed class Dovecot : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString("N"));
        public int Port { get; } = Servers.FreePort();
        public string Maildir => Path.Combine(Folder, "home", "alice", "Maildir");
        private Process _process;
        private int _count;

        public Dovecot(params string[] folders)
        {
            foreach (var folder in new[] { "" }.Concat(folders))
                foreach (var sub in new[] { "new", "cur", "tmp" })
                    Directory.CreateDirectory(Path.Combine(Maildir, folder == "" ? "" : "." + folder, sub));
            File.WriteAllText(Path.Combine(Folder, "passwd"), "alice:{PLAIN}pw:::::/home\n");
            File.WriteAllText(Path.Combine(Folder, "dovecot.conf"), $@"protocols = imap
listen = 127.0.0.1
base_dir = {Folder}/run
state_dir = {Folder}/state
log_path = {Folder}/dovecot.log
ssl = no
disable_plaintext_auth = no
first_valid_uid = 100
mail_location = maildir:~/Maildir
passdb {{
  driver = passwd-file
  args = {Folder}/passwd
}}
userdb {{
  driver = static
  args = uid=nobody gid=nogroup home={Folder}/home/%u
}}
service imap-login {{
  inet_listener imap {{
    address = 127.0.0.1
    port = {Port}
  }}
}}
service anvil {{
  chroot =
}}
");
        }

        /// <summary>
        /// Puts a message in the inbox: unread, or with maildir flags such as "S" (seen) or "T" (deleted).
        /// </summary>
        public void Deliver(string from, string subject, string mime, string flags = null)
        {
            var name = (++_count) + ".test" + (flags == null ? "" : ":2," + flags);
            File.WriteAllText(Path.Combine(Maildir, flags == null ? "new" : "cur", name),
                $"From: {from}\r\nTo: alice@example.com\r\nSubject: {subject}\r\nMessage-ID: <{_count}@test>\r\nMIME-Version: 1.0\r\n{mime}");
        }

        /// <summary>
        /// The message files of a folder ("" for the inbox).
        /// </summary>
        public string[] Messages(string folder) =>
            Directory.GetFiles(Path.Combine(Maildir, folder == "" ? "" : "." + folder, "new"))
                .Concat(Directory.GetFiles(Path.Combine(Maildir, folder == "" ? "" : "." + folder, "cur"))).ToArray();

        public void Start()
        {
            // dovecot refuses uid 0 for mail, so the mail belongs to nobody.
            Process.Start("chown", "-R nobody:nogroup \"" + Path.Combine(Folder, "home") + "\"").WaitForExit();
            _process = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", "-F -c \"" + Path.Combine(Folder, "dovecot.conf") + "\"") { UseShellExecute = false });
            Servers.WaitForPort(Port, () => File.Exists(Path.Combine(Folder, "dovecot.log")) ? File.ReadAllText(Path.Combine(Folder, "dovecot.log")) : "");
        }

        public void Dispose()
        {
            Servers.Stop(_process);
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The SOAP stand-in (stubs/SoapService) on 127.0.0.1 and a free port; Url is its service address.
    /// </summary>
    public sealed class SoapServer : ServerProcess
    {
        public string Url => "http://127.0.0.1:" + Port + "/calc";

        public SoapServer()
        {
            StartStub("SoapService", "");
        }
    }

    public static class Servers
    {
        private static readonly System.Collections.Generic.HashSet<int> Given = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// A free loopback port that no other server of this run was given: two tests starting servers
        /// at once could otherwise be handed the same port before either listens, and talk to each other's.
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                lock (Given)
                    if (Given.Add(port))
                        return port;
            }
        }

        public static void WaitForPort(int port, Func<string> log)
        {
            for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; Thread.Sleep(200))
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { }
            }
            throw new TimeoutException("nothing listens on port " + port + ":\n" + log());
        }

        /// <summary>
        /// Asks the process to end (SIGTERM), then kills it if it has not.
        /// </summary>
        public static void Stop(Process process)
        {
            if (process == null || process.HasExited)
                return;
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            if (!process.WaitForExit(10000))
                process.Kill();
        }
    }
}
