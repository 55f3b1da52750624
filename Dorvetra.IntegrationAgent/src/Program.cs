/*
 * Entry point that reads the raw command line to print help, install and start the Windows
 * service, stop and uninstall it, or run the agent in the console. Installing takes two process
 * runs: the first registers the service with a command line ending in -service and starts it, then
 * the service manager relaunches this executable, which finds the service registered and hands
 * control to ServiceWrapper. ServiceProviderFactory separately builds one shared container of data
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Dorvetra.IntegrationAgent.Configuration.Services;

namespace Dorvetra.IntegrationAgent
{
    static class Program
    {
        /// <summary>
        /// Process name with any .vshost suffix removed, e.g. JalneRex2.vshost becomes JalneRex2;
        /// it serves both as the service name to look up and as the executable file name when
        /// installing.
        /// </summary>
        static string applicationName = Process.GetCurrentProcess().ProcessName.Replace(".vshost", "");
        static string applicationPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// Depends on applicationName being initialized first, which the declaration order ensures;
        /// only the exact name JalneRex2 gets the spaced title.
        /// </summary>
        static string applicationTitle = applicationName == "JalneRex2" ? "JalneRex 2" : applicationName;
        static string applicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        static void Main()
        {
            var exportToCsv = false;
            // Regular expressions created without an explicit timeout in this app domain throw
            // RegexMatchTimeoutException after 5 seconds instead of running unbounded.
            AppDomain.CurrentDomain.SetData("REGEX_DEFAULT_MATCH_TIMEOUT", TimeSpan.FromSeconds(5));
            // RabbitMQ.Client 6 (rmqsendmessage) sits in the rabbitmq subfolder, so that Mono's
            // System.Messaging keeps finding its own RabbitMQ.Client 4.0.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => args.Name.StartsWith("RabbitMQ.Client,") && new AssemblyName(args.Name).Version.Major >= 5
                ? Assembly.LoadFrom(Path.Combine(applicationPath, "rabbitmq", "RabbitMQ.Client.dll")) : null;
            // Switches are found by substring search over the whole command line and tested in
            // this order, so with both -service and -uninstall present only the service branch
            // runs.
            if (Environment.CommandLine.Contains("-?") || Environment.CommandLine.Contains("/?"))
            {
                Console.WriteLine(applicationTitle + " " + applicationVersion + " © 2011-2012 Dorvetra AB");
                Console.WriteLine();
                Console.WriteLine("JalneRex.exe      Runs the agent in console mode");
                Console.WriteLine("  -service                      Installs and starts the agent service");
                Console.WriteLine("  -uninstall                    Stops and uninstalls the agent service");
                Console.WriteLine();
                Console.WriteLine("The agent must be installed/uninstalled using \"Run as administrator\".");
            }
            else if (Environment.CommandLine.Contains("-service"))
            {
                try
                {
                    // ServiceCheck(true) installs a missing service and returns false, so this
                    // branch runs only on the first call; the started service relaunches with
                    // -service and reaches the else branch.
                    if (!ServiceCheck(true))
                    {
                        ServiceController serviceController = new ServiceController(applicationName);
                        serviceController.Start();

                        Console.WriteLine(applicationTitle + " has been installed and started");
                    }
                    else
                    {
                        ServiceBase.Run(new ServiceBase[] { new ServiceWrapper() });
                    }
                }
                catch
                {
                    Console.WriteLine(applicationTitle + " must be installed using \"Run as administrator\"");
                }
            }
            else if (Environment.CommandLine.Contains("-uninstall"))
            {
                try
                {
                    if (ServiceCheck(false))
                    {
                        ServiceController serviceController = new ServiceController(applicationName);
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            serviceController.Stop();
                        }

                        ServiceInstaller.Uninstall(applicationName);
                        Console.WriteLine(applicationTitle + " has been stopped and uninstalled");
                    }
                }
                catch
                {
                    Console.WriteLine(applicationTitle + " must be uninstalled using \"Run as administrator\"");
                }
            }
            else
            {
                // Console mode is the fallback for any command line without the earlier switches.
                if (Environment.CommandLine.Contains("-export"))
                    exportToCsv = true;

                Agent agent = new Agent();
                agent.Start(applicationPath, true, exportToCsv);
            }
        }

        /// <summary>
        /// False means no service with exactly this name existed at the call, even when autoInstall
        /// has just installed it.
        /// </summary>
        static bool ServiceCheck(bool autoInstall)
        {
            bool serviceExists = false;

            foreach (ServiceController serviceController in ServiceController.GetServices())
            {
                if (serviceController.ServiceName == applicationName)
                {
                    serviceExists = true;
                    break;
                }
            }

            if (serviceExists)
            {
                return true;
            }
            else
            {
                if (autoInstall)
                    ServiceInstaller.Install(applicationName, applicationTitle, "\"" + applicationPath + "\\" + applicationName + ".exe\" -service", false);

                return false;
            }
        }
    }

    public static class ServiceProviderFactory
    {
        public static IServiceProvider ServiceProvider { get; }

        static ServiceProviderFactory()
        {
            // Each data service interface is registered as a singleton, so every resolve returns
            // the same instance for the life of the process.
            ServiceProvider = new ServiceCollection()
                .AddSingleton<IFormFieldDataService, FormFieldDataService>()
                .AddSingleton<IInstanceDataService, InstanceDataService>()
                .AddSingleton<IWorkItemDataService, WorkItemDataService>()
                .AddSingleton<IFormFieldChangesService, FormFieldChangesService>()
                .BuildServiceProvider();
        }
    }
}
