/*
 * Reads a trigger element and builds the matching trigger instance, with settings whose variables
 * are resolved from its config, then subscribes to its Fired event. When the trigger fires, the
 * handler pauses it and packs the event data into a one-row table as an action result. It then
 * runs the enabled tasks bound to this trigger id in Order, logs their outcomes and flags Cancel
 * if any fail. Finally it lets the trigger continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration.Triggers;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System.Data;

namespace Dorvetra.IntegrationAgent.Configuration
{
    [XmlRoot("trigger")]
    public class Trigger : IXmlSerializable
    {
        public string Id { get; set; }
        /// <summary>
        /// ReadXml sets this to true when the enabled attribute is absent; it is also true when the
        /// attribute is empty.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Defaults to true like Enabled. It controls the "fired" log line, while task logging uses
        /// each task's own flag.
        /// </summary>
        public bool Log { get; set; }
        public string Type { get; set; }
        public Dictionary<string, string> Settings { get; set; }


        public ITriggerInstance GetInstance(string configId)
        {
            ITriggerInstance triggerInstance = null;

            // A disabled trigger or one without a type returns null.
            if (!string.IsNullOrEmpty(this.Type) && this.Enabled)
            {
                switch (this.Type.ToLower())
                {
                    case "manual":
                        triggerInstance = new ManualTrigger(); break;
                    case "folder":
                        triggerInstance = new FolderTrigger(); break;
                    case "msmq":
                        triggerInstance = new MSMQTrigger(); break;
                    // "once" builds the same ManualTrigger as "manual".
                    case "once":
                        triggerInstance = new ManualTrigger(); break;
                    case "signal":
                        triggerInstance = new SignalTrigger(); break;
                    case "timer":
                        triggerInstance = new TimerTrigger(); break;
                    case "twitter":
                        triggerInstance = new TwitterTrigger(); break;
                    default:
                        triggerInstance = PluginHelper.GetInstance<ITriggerInstance>(Type); break;
                }

                if (triggerInstance != null)
                {
                    Config config = ConfigurationManager.Current.AgentConfig.Configs[configId];
                    // Variables in the settings are resolved against the config before the
                    // instance sees them.
                    var processedSettings = VariableHelper.ProcessParameters(this.Settings, config.ConfigSettings.Variables);
                    triggerInstance.Initialize(configId, this.Id, processedSettings, config.ConfigSettings);

                    // Hook up event handler to trigger instance so it can be enlisted and executed
                    triggerInstance.Fired += new EventHandler<TriggerEventArgs>(triggerInstance_Fired);
                }
            }

            return triggerInstance;
        }

        /// <summary>
        /// Event handler for when a trigger instance fires - need to enlist and run any tasks that belong to this trigger
        /// </summary>
        void triggerInstance_Fired(object sender, TriggerEventArgs e)
        {
            // Get tasks for this trigger, order and execute one by one

            // Pause the trigger while its tasks run
            ((ITriggerInstance)sender).Pause();

            Config config = ConfigurationManager.Current.AgentConfig.Configs[e.ConfigId];

            if (this.Log)
                config.ConfigSettings.Log(string.Format("Trigger \"{0}\" fired in config \"{1}\"", e.TriggerId, e.ConfigId));

            // Create an action result so we can pass in the arguments from the trigger
            DataTable dataToUse = new DataTable();
            // Each data key becomes a column and its value goes into the single row. For example,
            // {"file":"a.csv","size":"12"} gives one row with columns file and size.
            foreach (string key in e.Data.Keys)
                dataToUse.Columns.Add(key);
            DataRow dataRow = dataToUse.NewRow();
            foreach (string key in e.Data.Keys)
                dataRow[key] = e.Data[key];
            dataToUse.Rows.Add(dataRow);

            ActionResult actionResult = new ActionResult()
            {
                Success = true,
                ResultText = String.Empty,
                Data = dataToUse
            };

            // Only enabled tasks whose Trigger equals the event's trigger id run, in ascending
            // Order. A failed task does not stop later ones.
            foreach (Task task in config.Tasks.Where(t => t.Trigger == e.TriggerId && t.Enabled).OrderBy(t => t.Order))
            {  
                string name = !string.IsNullOrEmpty(task.Id) ? string.Format(" \"{0}\"", task.Id) : "";

                // With IgnoreLogOnZeroRows set, the "Running" line is never written, whatever the
                // result.
                if (task.Log && !task.IgnoreLogOnZeroRows)
                    config.ConfigSettings.Log(string.Format("Running task{0}...", name));

                ITaskResult result;
                try
                {
                    var taskInstance = task.GetInstance(config.ConfigSettings);
                    // Puts the trigger's data under the trigger id so the task can read it. An
                    // entry already there is kept.
                    if (!taskInstance.Result.Data.ActionResults.ContainsKey(e.TriggerId))
                        taskInstance.Result.Data.ActionResults.Add(e.TriggerId, actionResult);

                    result = taskInstance.Run();
                }
                catch (Exception exception)
                {
                    // Task run or initialization failed
                    result = new TaskResult(task) { Success = false, ResultText = exception.Message };
                }

                // Any failure sets Cancel, and a later success never clears it.
                if (!result.Success)
                    // Tell the trigger that a task failed
                    e.Cancel = true;

                // Log the result for each task if set to do so
                string resultText = !string.IsNullOrEmpty(result.ResultText) && !string.IsNullOrEmpty(result.ResultText.Trim()) ? string.Format(": {0}", result.ResultText) : "";
                // This matches only when the result text contains that exact phrase.
                bool isEmptyReturn = resultText.Contains("The query returned 0 rows.");
                // Failures are always logged. Success is logged when Log is set, unless
                // IgnoreLogOnZeroRows is set and the text reports 0 rows. For example, Log true,
                // IgnoreLogOnZeroRows true and "The query returned 0 rows." log nothing.
                if ((task.Log && !(task.IgnoreLogOnZeroRows & isEmptyReturn)) || !result.Success)
                {
                    if (result.Success)
                        config.ConfigSettings.Log(string.Format("Task{0} completed successfully{1}", name, resultText));
                    else
                        config.ConfigSettings.Log(string.Format("Task{0} FAILED{1}", name, resultText));
                }
            }

            // Release control back to the trigger instance
            ((ITriggerInstance)sender).Continue();
        }


        #region IXmlSerializable

        public void ReadXml(XmlReader reader)
        {
            if (this.Settings == null)
                this.Settings = new Dictionary<string, string>();

            // Unlike the datasource reader, attributes are read even from a self-closing trigger
            // element.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "trigger")
            {
                this.Id = reader.GetAttribute("id");
                this.Type = reader.GetAttribute("type");

                // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws
                // FormatException for any other text.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                else
                    this.Enabled = true;

                if (!string.IsNullOrEmpty(reader["log"]))
                    this.Log = XmlConvert.ToBoolean(reader.GetAttribute("log"));
                else
                    this.Log = true;

                // A self-closing trigger has its attributes only; the reader stays on it.
                if (reader.IsEmptyElement)
                    return;
                reader.Read();

                // Each non-empty child element becomes a setting under its lowercased name, and a
                // later duplicate overwrites an earlier one. An empty child element is skipped.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        this.Settings[reader.LocalName.ToLower()] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Configuration is only deserialized; serializing throws.
            throw new NotSupportedException();
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // IXmlSerializable allows null here when no schema is supplied.
            return null;
        }

        #endregion
    }
}
