/*
 * Defines a configured action that writes one message either to the agent's own log or to the end
 * of a .txt or .log file. ReadXml fills the definition from a "log" element, and GetInstance pairs
 * it with the settings and task data in an ActionInstance. Run then expands variables in the text
 * and sends it to the log or the file. Writing the definition back to XML is not supported.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("log")]
    public class LogAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string LogText { get; set; }
        public string LogFile { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Only a non-empty element named log, in any letter case, is read; otherwise every
            // property keeps its current value.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "log")
            {
                Id = reader.GetAttribute("id");
                // A missing or empty enabled attribute means enabled; otherwise XmlConvert accepts
                // true, false, 1 or 0 and throws on any other text.
                Enabled = string.IsNullOrEmpty(reader["enabled"]) || XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                // A missing logfile becomes an empty string, which Run takes to mean the agent's
                // log rather than a file.
                LogFile = !string.IsNullOrEmpty(reader["logfile"]) ? reader.GetAttribute("logfile") : "";
                // Reads the element's text and moves the reader past its end tag, so this must
                // come after the attribute reads.
                LogText = reader.ReadElementContentAsString().Trim();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private LogAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, LogAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                var tmpLogText = _action.LogText;
                var logFile = _action.LogFile;

                // Variables are expanded on a copy for each run, so the stored LogText stays a
                // reusable template.
                tmpLogText = VariableHelper.ProcessVariables(_taskData, tmpLogText, _config, "");

                if (logFile.Length > 0)
                {
                    // The extension test is case-sensitive: "out.log" is accepted but "out.LOG" is
                    // rejected with a failed result and nothing is written.
                    if (!(logFile.EndsWith(".txt")||logFile.EndsWith(".log"))){
                        _result = new ActionResult() { Success = false, ResultText = $"Log file \"{logFile}\" is in wrong format. " +
                                $"Only .txt or .log files are supported" };
                        return _result;
                    }
                    // Opens in append mode, creating the file if needed; the using block closes it
                    // after each message.
                    using (StreamWriter writer = new StreamWriter(logFile, true))
                    {
                        writer.WriteLine(tmpLogText);
                        writer.Flush();
                    }
                }
                else
                {
                    _config.Log(tmpLogText);
                }

                return new ActionResult() { Success = true };
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }
    }
}
