/*
 * Holds the settings for one agent configuration: API credentials and delay, run flags, named data
 * sources, string variables and the actions run after a task. It also creates the connections that
 * the tasks and triggers use.
 */
using System;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IConfigSettings
    {
        string ApiKey { get; set; }
        string ApiPassword { get; set; }
        string ApiUrl { get; set; }
        string ApiUsername { get; set; }

        String ApiArgs { get; set; }
        int ApiDelay { get; set; }
        bool Debug { get; set; }

        String ApplicationPath { get; set; }
        bool ConsoleMode { get; set; }
        bool Export { get; set; }

        /// <summary>
        /// Keyed by string; each entry is an IDataSource.
        /// </summary>
        Dictionary<string, IDataSource> DataSources { get; set; }

        Dictionary<string, string> Variables { get; set; }

        List<IAction> AfterTaskActions { get; set; }
        bool Enabled { get; set; }

        /// <summary>
        /// The ensureConnection parameter defaults to true, which mirrors shouldEnsureConnection in
        /// IApiConnection.Initialize.
        /// </summary>
        IApiConnection GetAPIConnection(bool ensureConnection = true);
        ISignalHubConnection GetSignalHubConnection();
        string Id { get; set; }
        void Log(string text);
    }
}
