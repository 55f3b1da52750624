using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using RabbitMQ.Client;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// A server for a test (a stand-in under stubs/ or rabbitmq-server), on 127.0.0.1 and a free port,
    /// stopped by its PID.
    /// </summary>
    public class ServerProcess : IDisposable
    {
        public int Port { get; private set; } = Servers.FreePort();
        protected Process Process;
        private readonly StringBuilder _output = new StringBuilder();

        protected ServerProcess() { }

        public static ServerProcess Stub(string name, string arguments = "", int port = 0)
        {
            var server = new ServerProcess();
            if (port != 0)
                server.Port = port;
            server.StartStub(name, arguments);
            return server;
        }

        /// <summary>
        /// Starts a stand-in built beside the tests (LiveApi, SignalHub, TwitterApi, SoapService) with
        /// its port first on the command line.
        /// </summary>
        protected void StartStub(string name, string arguments)
        {
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe"), Port, arguments));
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Start(info, 30);
        }

        protected void Start(ProcessStartInfo info, int seconds)
        {
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            Process = Process.Start(info);
            Process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            for (var until = DateTime.Now.AddSeconds(seconds); !Listening(Port); Thread.Sleep(250))
                if (DateTime.Now > until || Process.HasExited)
                    throw new TimeoutException("The server did not listen on port " + Port + ":\n" + Output);
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public bool WaitForOutput(string text, int seconds = 30)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
                if (Output.Contains(text))
                    return true;
            return false;
        }

        public virtual void Dispose()
        {
            try { Process.Kill(); } catch (Exception) { }
        }

        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }

    /// <summary>
    /// A throwaway Debian rabbitmq-server with its own epmd, started when first used and shared by the
    /// tests of the "rabbitmq" collection.
    /// </summary>
    public sealed class RabbitServer : ServerProcess
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jalnerex-rabbit-" + Guid.NewGuid().ToString("N"));
        private Process _epmd;
        private bool _started;

        static RabbitServer()
        {
            // RabbitMQ.Client 6 is beside the tests in rabbitmq/, as beside JalneRex.exe; the tests read queues with it.
            // Its types stay out of member signatures: Mono would meet them while the tests are discovered, before
            // this handler is in place, and then not look again.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => args.Name.StartsWith("RabbitMQ.Client,") && new AssemblyName(args.Name).Version.Major >= 5
                ? Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rabbitmq", "RabbitMQ.Client.dll")) : null;
        }

        /// <summary>
        /// The value of an msmq or twitter trigger's queue-host setting.
        /// </summary>
        public string QueueHost { get { EnsureStarted(); return "127.0.0.1:" + Port; } }

        public string Uri { get { EnsureStarted(); return "amqp://guest:guest@127.0.0.1:" + Port + "/"; } }

        private void EnsureStarted()
        {
            lock (_dir)
            {
                if (_started)
                    return;
                _started = true;
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, "plugins"), "[].");
                File.WriteAllText(Path.Combine(_dir, "rabbitmq.conf"), "listeners.tcp.default = 127.0.0.1:" + Port + "\n");
                int epmdPort = Servers.FreePort();
                _epmd = Process.Start(new ProcessStartInfo("epmd", "-address 127.0.0.1 -port " + epmdPort) { UseShellExecute = false });
                var info = new ProcessStartInfo("/usr/lib/rabbitmq/bin/rabbitmq-server");
                var settings = new Dictionary<string, string>
                {
                    ["HOME"] = _dir, ["RABBITMQ_NODENAME"] = "rabbit" + Port + "@localhost", ["RABBITMQ_NODE_IP_ADDRESS"] = "127.0.0.1",
                    ["RABBITMQ_NODE_PORT"] = Port.ToString(), ["RABBITMQ_DIST_PORT"] = Servers.FreePort().ToString(),
                    ["ERL_EPMD_ADDRESS"] = "127.0.0.1", ["ERL_EPMD_PORT"] = epmdPort.ToString(),
                    ["RABBITMQ_MNESIA_BASE"] = Path.Combine(_dir, "mnesia"), ["RABBITMQ_LOG_BASE"] = Path.Combine(_dir, "log"),
                    ["RABBITMQ_ENABLED_PLUGINS_FILE"] = Path.Combine(_dir, "plugins"), ["RABBITMQ_CONFIG_FILE"] = Path.Combine(_dir, "rabbitmq.conf"),
                    ["RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS"] = "-kernel inet_dist_use_interface {127,0,0,1}",
                };
                foreach (var setting in settings)
                    info.EnvironmentVariables[setting.Key] = setting.Value;
                Start(info, 90);
            }
        }

        /// <summary>
        /// Takes the next message from a queue (Body null when it is empty).
        /// </summary>
        public (string Body, string ReplyTo, string CorrelationId, bool Persistent) Get(string queue)
        {
            using (var connection = new ConnectionFactory { Uri = new System.Uri(Uri) }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var result = channel.BasicGet(queue, true);
                if (result == null)
                    return (null, null, null, false);
                var properties = result.BasicProperties;
                return (Encoding.UTF8.GetString(result.Body.ToArray()), properties.ReplyTo, properties.CorrelationId, properties.Persistent);
            }
        }

        /// <summary>
        /// Sends a string message to a private queue, as another program on the machine would.
        /// </summary>
        public void Send(string queueName, string body)
        {
            string path = QueueHost + @"\private$\" + queueName;
            using (var queue = MessageQueue.Exists(path) ? new MessageQueue(path) : MessageQueue.Create(path))
                queue.Send(new System.Messaging.Message(body));
        }

        /// <summary>
        /// Puts RabbitMQ.Client 6 beside an agent run, where JalneRex.exe looks for it.
        /// </summary>
        public static void AddRabbitMQClient(AgentRun run)
        {
            Directory.CreateDirectory(run.PathOf("rabbitmq"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rabbitmq", "RabbitMQ.Client.dll"), run.PathOf("rabbitmq/RabbitMQ.Client.dll"));
        }

        /// <summary>
        /// Stops beam.smp (a child of the rabbitmq-server script) and then the script and epmd.
        /// </summary>
        public override void Dispose()
        {
            if (Process != null)
            {
                string children = File.ReadAllText(string.Format("/proc/{0}/task/{0}/children", Process.Id));
                foreach (var pid in children.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    Process.Start("kill", pid).WaitForExit();
                if (!Process.WaitForExit(30000))
                    base.Dispose();
            }
            try { _epmd?.Kill(); } catch (Exception) { }
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("rabbitmq")]
    public class RabbitCollection : ICollectionFixture<RabbitServer> { }
}
