/*
 * Reads a runprocess element into a file name and an argument string, then through ActionInstance
 * starts that program once per Run. Variables in the argument string are resolved against the
 * results of earlier actions only when Run is called, not when the element is read. The program's
 * standard output, read to its end, becomes the result text, and its exit code decides Success.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Step that starts a program with arguments and waits for it to exit; a non-zero exit code
    /// fails the step.
    /// </summary>
    [XmlRoot("runprocess")]
    public class RunProcessAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string FileName { get; set; }
        public string Arguments { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // MoveToContent skips any whitespace or declaration before the element; the name test
            // ignores case, and any other element leaves every property at its default.
            if (reader.MoveToContent() == XmlNodeType.Element &&
                reader.LocalName.ToLower() == "runprocess")
            {
                // The attributes are read first because ReadElementContentAsString below moves the
                // reader past the whole element.
                Id = reader.GetAttribute("id");
                Enabled = reader.GetAttributeValue("enabled", true);
                FileName = reader.GetAttribute("filename");
                // The trimmed element text holds the arguments, which may hold variables.
                Arguments = reader.ReadElementContentAsString().Trim();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new System.NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private RunProcessAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, RunProcessAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // Shell execution is turned off because output can only be redirected when the
                // process is started directly.
                var startInfo = new ProcessStartInfo(_action.FileName, VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Arguments))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                using (var process = Process.Start(startInfo))
                {
                    // Output is read to its end before waiting; waiting first could block both
                    // sides once the child fills the redirected output pipe.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return new ActionResult
                    {
                        Success = process.ExitCode == 0,
                        ResultText = output
                    };
                }
            }

            public IActionResult Result
            {
                get { return null; }
            }
        }
    }
}
