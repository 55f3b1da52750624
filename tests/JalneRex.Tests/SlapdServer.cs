/*
 * Runs a throwaway OpenLDAP server for directory tests and builds the LDIF entries and the
 * agent.xml data source that point at it. The constructor writes slapd.conf and data.ldif into a
 * fresh temp folder, loads the entries offline with slapadd, then starts slapd on the chosen port.
 * It blocks until the port accepts TCP connections. Person and Group produce LDIF text to pass
 * into the constructor, DataSource yields the matching agent configuration, and Dispose kills the
 * server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace JalneRex.Tests
{
    /// <summary>
    /// Starts Debian's slapd on a free loopback port from a throwaway slapd.conf and LDIF under
    /// dc=example,dc=com, and stops it by its PID. Groups carry the name, distinguishedName and
    /// objectGUID attributes that the directory actions read, as a Windows directory gives them.
    /// </summary>
    public sealed class SlapdServer : IDisposable
    {
        public const string Base = "dc=example,dc=com";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        /// <summary>
        /// Property initializers run before the constructor body, so the port is fixed before the
        /// slapd listen URL and DataSource use it.
        /// </summary>
        public int Port { get; } = Servers.FreePort();

        public SlapdServer(params string[] entries)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "db"));
            // objectGUID is declared as a case-insensitive, single-valued string attribute, so
            // Group can store readable values such as g-staff.
            File.WriteAllText(Path.Combine(_folder, "slapd.conf"), string.Join("\n",
                new[] { "core", "cosine", "inetorgperson", "nis" }.Select(s => "include /etc/ldap/schema/" + s + ".schema")) + "\n" +
                "attributetype ( 1.2.840.113556.1.4.2 NAME 'objectGUID' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )\n" +
                "modulepath /usr/lib/ldap\nmoduleload back_mdb\ndatabase mdb\nsuffix \"" + Base + "\"\nrootdn \"cn=admin," + Base + "\"\n" +
                "rootpw secret\ndirectory " + Path.Combine(_folder, "db") + "\n");
            // The base entry and ou=people come first because every person and group DN sits under
            // them. Each Person or Group string already ends in a newline, so joining them with
            // another one gives the blank line LDIF needs between entries.
            File.WriteAllText(Path.Combine(_folder, "data.ldif"), "dn: " + Base + "\nobjectClass: dcObject\nobjectClass: organization\no: Example\ndc: example\n\n" +
                "dn: ou=people," + Base + "\nobjectClass: organizationalUnit\nou: people\n\n" + string.Join("\n", entries));
            // slapadd writes the database files directly, and it must finish before slapd opens
            // the same directory.
            Run("/usr/sbin/slapadd", "-f slapd.conf -l data.ldif").WaitForExit();
            _process = Run("/usr/sbin/slapd", "-d 0 -f slapd.conf -h ldap://127.0.0.1:" + Port + "/");
            // Polls every 100 ms. Once 20 seconds have passed, the exception filter no longer
            // matches, so the SocketException escapes and the constructor fails.
            for (var until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try { new TcpClient("127.0.0.1", Port).Close(); break; }
                catch (SocketException) when (DateTime.Now < until) { }
            }
        }

        /// <summary>
        /// Both programs run in _folder, so the relative names slapd.conf and data.ldif resolve
        /// there.
        /// </summary>
        private Process Run(string program, string arguments) =>
            Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardError = true });

        /// <summary>
        /// An agent.xml ldap data source over the whole tree.
        /// </summary>
        public string DataSource(string id = "dir") =>
            "<datasource id=\"" + id + "\" adapter=\"ldap\"><directoryentrypath>LDAP://127.0.0.1:" + Port + "/" + Base + "</directoryentrypath>" +
            "<recursive>true</recursive><username>cn=admin," + Base + "</username><password>secret</password></datasource>";

        public static string Person(string uid, string givenName, string sn, string title = null) =>
            "dn: uid=" + uid + ",ou=people," + Base + "\nobjectClass: inetOrgPerson\nuid: " + uid + "\ncn: " + givenName + " " + sn +
            "\ngivenName: " + givenName + "\nsn: " + sn + "\nmail: " + uid + "@example.com\n" + (title == null ? "" : "title: " + title + "\n");

        /// <summary>
        /// A group whose members are people (by uid) or groups (by "cn=...").
        /// </summary>
        public static string Group(string cn, params string[] members) =>
            "dn: cn=" + cn + "," + Base + "\nobjectClass: groupOfNames\nobjectClass: extensibleObject\ncn: " + cn + "\nname: " + cn +
            "\ndistinguishedName: cn=" + cn + "," + Base + "\nobjectGUID: g-" + cn + "\n" +
            string.Concat((members.Length == 0 ? new[] { "cn=admin" } : members).Select(m => "member: " + (m.StartsWith("cn=") ? m + "," + Base : "uid=" + m + ",ou=people," + Base) + "\n"));

        public void Dispose()
        {
            // Exceptions are swallowed so the folder is still deleted when slapd has already
            // exited, and the wait gives the process time to release its files first.
            try { Process.GetProcessById(_process.Id).Kill(); _process.WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(_folder, true); } catch (Exception) { }
        }
    }
}
