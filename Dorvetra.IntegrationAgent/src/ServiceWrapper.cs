/*
 * Adapts the agent to the Windows service lifecycle: a service start creates and starts an Agent
 * from the executable's folder, and a stop shuts that same instance down.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

namespace Dorvetra.IntegrationAgent
{
    public class ServiceWrapper : ServiceBase
    {
        private IAgent _agent;
        private IContainer components;

        public ServiceWrapper()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _agent = new Agent();
            _agent.Start(path, false, false);
        }

        protected override void OnStop()
        {
            // _agent is only assigned in OnStart, so this relies on the service manager calling
            // OnStart first.
            _agent.Shutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "JalneRex 2";
        }
    }
}
