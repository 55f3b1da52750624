/*
 * Starts the integration agent and keeps it running. Start reads the first configuration entry,
 * checks the REST API connection and, if a Signal Hub URL is set, opens that connection. It then
 * starts each enabled trigger and keeps the started instances in a dictionary, which Shutdown
 * later uses to stop them. In console mode, Start fires the "once" triggers, binds up to eight
 * "manual" triggers to F1–F8, and blocks until Ctrl-C. The Ctrl-C handler calls Shutdown and
 * exits. Every step writes timestamped lines through Log, which appends to log.txt and also prints
 * to the console in console mode.
 */
using Dorvetra.IntegrationAgent.Configuration;
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dorvetra.IntegrationAgent {

    class Agent : IAgent {

        /// <summary>
        /// Start sets both values before anything else, and Log and Shutdown read them, so Shutdown
        /// depends on Start having run first.
        /// </summary>
        private string ApplicationPath { get; set; }
        private bool ConsoleMode { get; set; }

        /// <summary>
        /// Stores references to started trigger instances.
        /// </summary>
        private Dictionary<string, ITriggerInstance> _triggerInstances = new Dictionary<string, ITriggerInstance>();
        private string Ticket { get; set; }

        /// <summary>
        /// Reads the configuration and starts the triggers. 
        /// </summary>
        public void Start(
            string applicationPath, 
            bool consoleMode,
            bool export = false) {

            // keep reference to the application path
            this.ApplicationPath = applicationPath;
            
            // set the console mode
            this.ConsoleMode = consoleMode;
            
            // ApplicationPath is assigned above before this first Log call, because Log builds the
            // log file path from it.
            Log("Business Integration Agent © IxbeLix AB 2011-" + DateTime.Now.Year, consoleMode);

            // start reading the configuration
            Log("Loading configuration...", consoleMode);

            // load the configuration from the agent.xml
            Config config = null;
            try {
                // Only the first entry of Configs is used. An empty collection makes First throw,
                // and the catch below handles that like any other load failure.
                config = ConfigurationManager.Current.AgentConfig.Configs.First().Value;
                // The run-time arguments overwrite whatever the file set, so the triggers and
                // actions created later see the actual path and modes.
                config.ConfigSettings.ApplicationPath = applicationPath;
                config.ConfigSettings.ConsoleMode = consoleMode;
                config.ConfigSettings.Export = export;
            }
            catch (Exception e) {
                Log("An error occured when loading or parsing agent.xml (" + e.Message + ")", consoleMode);

                // no point continuing the process
                Console.WriteLine("Press any key to exit...");
                // The wait lets the operator read the error before the process ends. Shutdown has
                // no trigger instances to stop at this point, and the process still exits with
                // code 0.
                Console.ReadKey();
                Shutdown();
                Environment.Exit(0);
            }

            // check the connection to the Dorvetra Live API
            Log("Checking connection to Dorvetra Live REST API...", consoleMode);
            // live stays null if the connection throws. In that case the triggers below start only
            // when Debug is set.
            IApiConnection live = null;
            try {
                live = config.ConfigSettings.GetAPIConnection(true);
            }
            catch (Exception e) {
                string errorMessage = "Error connecting to Dorvetra Live API at " + config.ConfigSettings.ApiUrl + " due to \"" + e.Message + "\"";
                Log(errorMessage, consoleMode);

                // run after task actions
                if (config.ConfigSettings.AfterTaskActions != null) {
                    try {
                        // Builds TaskData with a single failed result under an empty key that
                        // carries the connection error, so the after-task actions receive the
                        // failure as their input.
                        var taskData = new TaskData(null) { 
                            ActionResults = new Dictionary<string, IActionResult>() { 
                                { string.Empty, new ActionResult() { Success = false, ResultText = errorMessage } }
                            }
                        };

                        // ToList makes every action run before its texts are logged. If any
                        // GetInstance or Run throws, the remaining actions are skipped and the
                        // catch logs the error.
                        var results = config.ConfigSettings.AfterTaskActions.Select(a => a.GetInstance(config.ConfigSettings, taskData).Run()).ToList();
                        Log(ExtractResultTexts(results), consoleMode);
                    }
                    catch (Exception ex) {
                        Log("Error in AfterTaskActions: " + ex.Message, consoleMode);
                    }
                }
            }

            // check the connection to the Dorvetra Live Signal Hub
            ISignalHubConnection signalHub = null;
            // The Signal Hub is optional. If connecting fails, the error is logged and startup
            // continues without it.
            if (!string.IsNullOrEmpty(config.ConfigSettings.SignalHubUrl)) {
                try {
                    signalHub = config.ConfigSettings.GetSignalHubConnection();
                }
                catch (Exception e) {
                    Log(string.Format("Error connecting to Dorvetra Live Signal Hub at {0} due to \"{1}\"", config.ConfigSettings.SignalHubUrl, e.Message), consoleMode);
                }
            }

            // start the triggers
            if (config.ConfigSettings.Debug || (live != null && live.Connected)) {
                // This branch is reached only when Debug is set or the API reports a connection.
                // Otherwise no trigger starts, but console mode still reaches the blocking code
                // further down.
                if (config.Triggers.Values.Any(t => t.Enabled)) {
                    Log("Starting triggers...", consoleMode);
                    foreach (var t in config.Triggers.Values.Where(t => t.Enabled)) {

                        try {
                            // Each instance is created with the configuration's Id. A null
                            // instance is not started but is still recorded under its trigger Id.
                            var trigger = t.GetInstance(config.ConfigSettings.Id);
                            if (trigger != null) {
                                trigger.Start();
                            }
                            // Recording by trigger Id lets the once and manual handling below, and
                            // Shutdown, find the instance.
                            _triggerInstances.Add(t.Id, trigger);
                        }
                        catch (Exception e) {
                            Log(string.Format("The trigger \"{0}\" could not be started due to the error \"{1}\"", t.Id, e.Message), consoleMode);
                        }

                    }

                    // start listening on the Dorvetra Live Signal Hub
                    if (signalHub != null) {
                        // The hub starts listening only after all triggers have had their chance
                        // to start, and only when at least one trigger is enabled.
                        signalHub.Start();
                    }                 

                    Log("Running...", consoleMode);
                }
                else {
                    Log("Warning! No trigger was enabled in the configuration file. No action will be triggered.", consoleMode);
                }
            }

            // block for console if running in console mode
            if (consoleMode ) {
                // This handler makes Ctrl-C run Shutdown instead of killing the process outright.
                Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);

                // run all triggers of type once
                var onceTriggers = config.Triggers.Values.Where(t => t.Type.ToLower() == "once" && t.Enabled);
                // "once" triggers fire immediately, with null, and only in console mode. A trigger
                // whose start failed has no entry and is skipped.
                foreach (var t in onceTriggers) {
                    if (_triggerInstances.ContainsKey(t.Id)) {
                        _triggerInstances[t.Id].Fire(null);
                    }
                }

                // list triggers of type manual
                if (config.Triggers.Values.Any(t => t.Type.ToLower() == "manual" && t.Enabled)) {
                    
                    // stores a trigger per key
                    var triggersByKey = new Dictionary<ConsoleKey, ITriggerInstance>();

                    // provide command keys for running manual triggers
                    Console.WriteLine("The following triggers can be triggered manually:");
                    // i counts only manual triggers that have a stored instance, so a failed
                    // trigger uses no key. For example, if the second of three manual triggers
                    // failed, the third one gets F2.
                    int i = 0;
                    foreach (var t in config.Triggers.Values.Where(t => t.Type.ToLower() == "manual" && t.Enabled)) {
                        if (_triggerInstances.ContainsKey(t.Id)) {
                            i++;

                            if (i == 1) {
                                triggersByKey.Add(ConsoleKey.F1, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F1, t.Id);
                            }
                            else if (i == 2) {
                                triggersByKey.Add(ConsoleKey.F2, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F2, t.Id);
                            }
                            else if (i == 3) {
                                triggersByKey.Add(ConsoleKey.F3, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F3, t.Id);
                            }
                            else if (i == 4) {
                                triggersByKey.Add(ConsoleKey.F4, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F4, t.Id);
                            }
                            else if (i == 5) {
                                triggersByKey.Add(ConsoleKey.F5, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F5, t.Id);
                            }
                            else if (i == 6) {
                                triggersByKey.Add(ConsoleKey.F6, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F6, t.Id);
                            }
                            else if (i == 7) {
                                triggersByKey.Add(ConsoleKey.F7, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F7, t.Id);
                            }
                            else if (i == 8) {
                                triggersByKey.Add(ConsoleKey.F8, _triggerInstances[t.Id]);
                                WriteConsoleKeyCommand(ConsoleKey.F8, t.Id);
                            }
                            else {
                                // The ninth manual trigger that has an instance gets no key, and
                                // the loop stops there.
                                Console.WriteLine("A maximum number of 8 manual triggers are supported.");
                                break;
                            }
                        }
                    }

                    Console.WriteLine("Press Ctrl-C to exit...");
                    // The loop never ends. Keys with no mapping are ignored, and the process
                    // leaves only through the Ctrl-C handler.
                    while (true) {
                        var k = Console.ReadKey(true);
                        if (triggersByKey.ContainsKey(k.Key)) {
                            triggersByKey[k.Key].Fire(null);
                        }
                    }
                }
                else if (config.Triggers.Values.Where(t => t.Type.ToLower() != "once" && t.Enabled).Count() > 0) {
                    // This keeps the process alive for other enabled trigger types. If only "once"
                    // triggers are enabled, Start returns after firing them.
                    Console.WriteLine("Press Ctrl-C to exit...");
                    while (true) {
                        // wait for ctrl-c
                        Console.ReadKey(true);
                    }
                }
            }
        }

        /// <summary>
        /// Stops every recorded instance. Both the Ctrl-C handler and the failed-configuration path
        /// call this method.
        /// </summary>
        public void Shutdown() {
            Log("Stopping triggers...", ConsoleMode);

            foreach (var instance in _triggerInstances.Values) {
                instance.Stop();
            }

            Log("Business Integration Agent has shut down.", ConsoleMode);
        }

        private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) {
            // Cancelling the default termination lets Shutdown log and stop the triggers before
            // the explicit exit.
            e.Cancel = true;
            Shutdown();
            Environment.Exit(0);
        }

        private void WriteConsoleKeyCommand(ConsoleKey key, string commandText) {
            // The previous color is saved first so that only the key label, such as "[F1]", is
            // shown in cyan, followed by " " and the trigger Id in the original color.
            var previousColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(string.Format("[{0}]", key.ToString()));
            Console.ForegroundColor = previousColor;
            Console.WriteLine(string.Format(" {0}", commandText));
        }

        /// <summary>
        /// Returns one line per non-null result's ResultText. A null sequence gives an empty
        /// string.
        /// </summary>
        private string ExtractResultTexts(IEnumerable<IActionResult> actionResults) {
            var sb = new StringBuilder();

            if (actionResults == null) {
                return sb.ToString();
            }

            foreach (var a in actionResults.Where(a => a != null)) {
                sb.AppendLine(a.ResultText);
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Writes an event to the log.txt file in the agents folder.
        /// </summary>
        private void Log(string text, bool consoleMode) {
            
            // prepare text for logging
            var logText = string.Format("[{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss}] {1}", DateTime.Now, text);

            // write to console if in console mode
            if (consoleMode) {
                // The quoted separators in the timestamp format keep the dashes and colons fixed,
                // whatever the current culture uses.
                Console.WriteLine(logText);
            }

            // write to log.txt in the application folder
            try {
                // Opens log.txt under ApplicationPath in append mode on every call. The empty
                // catch means a failed write never interrupts the caller.
                using (var sw = new System.IO.StreamWriter(this.ApplicationPath + @"\log.txt", true)) {
                    sw.WriteLine(logText);
                    sw.Flush();
                }
            }
            catch {
            }
        }
    }

}
