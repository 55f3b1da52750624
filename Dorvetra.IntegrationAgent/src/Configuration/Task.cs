/*
 * Reads one task element from XML configuration into an ordered list of actions and a map of event
 * handlers, then runs them through TaskInstance. ReadXml deserializes each child element whose
 * name ActionHelper maps to a type: an "on" element becomes a handler keyed by its event, and any
 * other element gets the next Order number and goes into Actions. TaskInstance.Run executes the
 * enabled actions in sequence, and every action reads and writes the same result Data. It stops at
 * the first failure or exception, cleans up temporary files, then runs the "success" or "error"
 * handler and gathers the action result texts. Writing the task back to XML is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Data;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Configuration.Actions;


namespace Dorvetra.IntegrationAgent.Configuration
{
    [XmlRoot(ElementName = "task")]
    public class Task : ITask
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public bool Log { get; set; }
        public bool IgnoreLogOnZeroRows { get; set; }
        public string Trigger { get; set; }

        /// <summary>
        /// Holds the non-"on" actions, numbered from 0 in document order by ReadXml. For example,
        /// an ordinary element, then an "on" element, then another ordinary element get orders 0
        /// and 1.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; }
        /// <summary>
        /// Maps an event name to the first "on" action given for it. Run looks up only the
        /// "success" and "error" keys.
        /// </summary>
        public Dictionary<string, IAction> Handlers { get; set; }

        /// <summary>
        /// Each call makes a separate instance with its own result, while the task definition is
        /// shared between them.
        /// </summary>
        public ITaskInstance GetInstance(IConfigSettings configSettings)
        {
            return new TaskInstance(configSettings, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Both collections are created before the element checks, so an empty or unexpected
            // element still leaves non-null, empty collections that Run can enumerate.
            if (this.Actions == null)
                this.Actions = new OrderedConfigCollection<IAction>();

            if(Handlers == null) Handlers = new Dictionary<string, IAction>();
            
            // The third argument makes the name match ignore case, so "Task" is accepted. A
            // self-closing or non-element node returns before any attribute is read.
            if (reader.IsEmptyElement || (reader.MoveToContent() != XmlNodeType.Element) ||
                (string.Compare(reader.LocalName, "task", true) != 0))
                return;            

            this.Id = reader.GetAttribute("id");
            // A missing or empty attribute means true. Any other value must be true, false, 1 or 0
            // for XmlConvert.ToBoolean, which throws FormatException otherwise.
            this.Enabled = (string.IsNullOrEmpty(reader["enabled"])) || XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
            this.Log = (string.IsNullOrEmpty(reader["log"])) || XmlConvert.ToBoolean(reader.GetAttribute("log"));
            // This one defaults the other way and is false unless the attribute says otherwise.
            IgnoreLogOnZeroRows = !string.IsNullOrEmpty(reader["ignorelogonzerorows"]) && XmlConvert.ToBoolean(reader.GetAttribute("ignorelogonzerorows"));
            if (!string.IsNullOrEmpty(reader["trigger"])) this.Trigger = reader.GetAttribute("trigger");

            // Moves from the task's start tag to its first child. The loop's MoveToContent then
            // skips any whitespace and comments.
            reader.Read();
            
            // Read each action
            int order = 0;
            // The loop ends at the task's end tag, or at any text content between the children.
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                var localName = reader.LocalName;
                var actionType = ActionHelper.GetActionType(localName);
                if (actionType == null)
                {
                    // Elements with no known action type are skipped whole, and they use no order
                    // number.
                    reader.Skip();
                    continue;
                }

                // The action reads from a reader of its own element only; closing that reader
                // leaves this one on the element's end tag (or on a self-closing element), which
                // the Skip below moves past.
                var serializer = new XmlSerializer(actionType);
                IAction action;
                using (var actionReader = reader.ReadSubtree())
                    action = (serializer.Deserialize(actionReader) as IAction);
                // A deserialized object that is not an IAction comes back null and is dropped
                // without taking an order number.
                if (action != null)
                {
                    if (localName.ToLower() == "on") 
                    {
                        var eventAction = (OnAction)action;
                        // Handlers without an event name, and later handlers for an event already
                        // present, are dropped.
                        if(!string.IsNullOrEmpty(eventAction.Event) && !Handlers.ContainsKey(eventAction.Event))
                            Handlers.Add(eventAction.Event, action);
                    }
                    else
                    {
                        action.Order = order++;
                        this.Actions.Add(action);
                    }
                }
                // Moves past the end tag or self-closing element that the subtree reader left
                // current.
                reader.Skip();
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



        /// <summary>
        /// Holds one run of a task. The result is created lazily, either here or by the Result
        /// property, and is then kept for the instance's lifetime.
        /// </summary>
        public class TaskInstance: ITaskInstance
        {
            private IConfigSettings _config;

            private ITask _task;
            private ITaskResult _result;

            public TaskInstance(IConfigSettings config, ITask task)
            {
                _config = config; 
                _task = task;
            }
            

            public ITaskResult Run()
            {
                if(_result == null)
                    _result = new TaskResult(_task);

                bool success = true;
                string failedAction = null;
                string errMessage = null;

                // Disabled actions are skipped and leave no entry in ActionResults.
                foreach (var action in _task.Actions.Where(a => a.Enabled))
                {   
					try 
					{
                        // Run action
                        IActionResult result = action.GetInstance(_config, _result.Data).Run();
                        result.Action = action;

                        // Add action to result; a failed action without an id is recorded under a
                        // generated one, as for an exception, so that its text is reported.
                        if (!string.IsNullOrEmpty(action.Id) || !result.Success)
                            _result.Data.ActionResults[action.Id ?? $"generated_action_id_{Guid.NewGuid():N}"] = result;

                        // Check for failure
                        if (!result.Success)
                        {
                            errMessage = result.ResultText;
                            success = false;
                            // Stops at the first unsuccessful result, so the actions after it
                            // never run.
                            break;
                        }
						
					}
					catch(Exception ex)
					{
                        // An exception is handled like a failed result, and it also records which
                        // action failed.
                        success = false;
                        errMessage = ex.Message;
                        failedAction = action.Id ?? $"generated_action_id_{Guid.NewGuid():N}";
                        _result.Data.ActionResults.Add(failedAction, new ActionResult{Action = action, ResultText = ex.Message, Success = false});
                        break;
					}
                }

                // Temporary files are cleaned up after every run, before any handler or after-task
                // action runs.
                TempFileManager.Instance.Cleanup();
                // The text is gathered before the handlers run, so it covers only recorded
                // results. Successful actions without an id are not recorded, so their text is
                // left out.
                var resultTextBuilder = new StringBuilder(ExtractResultTexts(_result?.Data?.ActionResults?.Values));

                // Succeess Actions
                if (success)
                {
                    // The success handler's own result is not used or added to the text.
                    if(_task.Handlers.ContainsKey("success"))
                        _task.Handlers["success"]?.GetInstance(_config, _result.Data).Run();
                    
                    _result.Success = true;
                }
                // Error Actions
                else
                {
                    _result.Success = false;
                    if (!string.IsNullOrEmpty(failedAction) && _result.Data.ActionResults.ContainsKey(failedAction))
                    {
                        _result.ResultText = "The action \"" + failedAction + "\" failed with the result \"" +
                                             _result.Data.ActionResults[failedAction].ResultText + "\".";
                    }
                    else
                    {
                        _result.ResultText = "Action failed: " + failedAction + " " + errMessage;
                    }

                    // An error handler takes precedence over the configuration's after-task
                    // actions. Only the after-task actions' texts are appended to the result.
                    if (_task.Handlers.ContainsKey("error") && _task.Handlers["error"] != null)
                    {
                        _task.Handlers["error"].GetInstance(_config, _result.Data).Run();
                    }
                    else if (_config.AfterTaskActions != null)
                    {
                        // ToList runs every after-task action in turn.
                        var afterTaskActionResults = _config.AfterTaskActions
                            .Select(a => a.GetInstance(_config, _result.Data).Run()).ToList();
                        resultTextBuilder.Append(ExtractResultTexts(afterTaskActionResults));

                    }

                }

                // The final text is the collected action texts plus any after-task texts.
                _result.ResultText = resultTextBuilder.ToString();
                return _result;
            }
            /// <summary>
            /// Returns an empty string for a null sequence. Null results are skipped, and each
            /// remaining text is written on its own line.
            /// </summary>
            private string ExtractResultTexts(IEnumerable<IActionResult> actionResults)
            {
                var resultTextBuilder = new StringBuilder();
                if (actionResults == null)
                {
                    return resultTextBuilder.ToString();
                }
                foreach (var result in actionResults.Where(a => a != null))
                {
                    resultTextBuilder.AppendLine(result.ResultText);
                }

                return resultTextBuilder.ToString();
            }

            public ITaskResult Result
            {
                // Shares the lazily created result with Run, so reading this property before Run
                // returns the same object that Run will later fill.
                get { return _result ?? (_result = new TaskResult(_task)); }
            }
        }
    }
}
