/*
 * Runs the child actions of an `<on event="...">` configuration element and reports whether all of
 * them succeeded. ReadXml reads the id, enabled and event attributes, then turns each known child
 * element into an IAction through ActionHelper.GetActionType and XmlSerializer, numbering them in
 * document order. GetInstance wraps this configuration in an ActionInstance whose Run executes the
 * enabled children one after another with the same config and task data. Each child's result is
 * stored under its Id both in the handler's own result and in the shared task data, so later
 * children can use earlier results. Running stops at the first failed result or thrown exception,
 * and writing XML is not supported.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System.Collections.Generic;
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    //  OnAction class
    //
    //  This class represents the <on event="EventName" /> element in the XML configuration. This allows an integration step to
    //  have a series of actions to be taken if a specific event occurs in an earlier step.

    [XmlRoot(ElementName = "on")]
    public class OnAction: IAction, IOrderedConfigItem, IXmlSerializable
    {
        /// <summary>
        /// Only feeds the result text of Run; when null or empty, the text leaves out the handler
        /// name.
        /// </summary>
        public string Id { get; set; } = null;
        public int Order { get; set; }
        /// <summary>
        /// ReadXml sets this to true when the enabled attribute is missing or empty.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Must be non-null before Run enumerates it; ReadXml creates it when it is null.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; } = null;
        /// <summary>
        /// ReadXml stores it lower-cased, so an attribute of "OrderCreated" is kept as
        /// "ordercreated".
        /// </summary>
        public string Event { get; set; } = null;

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            // Each call builds a fresh instance over this shared configuration object, so per-run
            // state lives in the instance, not here.
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Action instance of on action
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private OnAction _action;
            /// <summary>
            /// Null until Run has been called; afterwards it holds the most recent run's result for
            /// the Result property.
            /// </summary>
            private IActionResult _result;

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, OnAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion

            #region IActionInstance

            /// <summary>
            /// Run the on action
            /// </summary>
            /// <returns></returns>
            public IActionResult Run()
            {
                //  Create instance result data
                _result = new ActionResult();
                // A new dictionary on every run, so child results from a previous run are not
                // carried into this one.
                _result.ActionResults = new Dictionary<string, IActionResult>();

                //  Run all enabled actions
                bool failed = false;
                // Disabled children are skipped completely: they are not run, record no result and
                // cannot fail the handler.
                foreach (IAction action in _action.Actions.Where(a=> a.Enabled))
                {
                    try
                    {
                        // Every child receives the same _taskData, so a result stored by an
                        // earlier child can be read by a later one.
                        IActionResult result = action.GetInstance(_config, _taskData).Run();

                        
                        //  Scope current action result
                        if (!string.IsNullOrEmpty(action.Id))
                        {
                            // The result is stored before the success check, so a failed child
                            // with an Id is still visible to callers; a later child with the same
                            // Id overwrites it in both dictionaries.
                            _result.ActionResults[action.Id] = result;
                            _taskData.ActionResults[action.Id] = result;
                        }

                        //  If the action fails we fail the <on> task and stop processing.
                        if (!result.Success)
                        {
                            failed = true;
                            // The remaining children are not run once one reports failure.
                            break;
                        }
                    }
                    catch
                    {
                        // The exception is swallowed and its message is not kept; the throwing
                        // child records no result, and the remaining children are not run.
                        failed = true;
                        break;
                    }
                }

                //  If succeeded...
                if (!failed)
                {
                    //  Success
                    _result.Success = true;
                    // Failure and success texts differ only in wording, and both name the
                    // handler's Id when one is set.
                    _result.ResultText = !string.IsNullOrEmpty(_action.Id) ?
                        $"The <on event=\"{_action.Event}\"/> handler \"{_action.Id}\" was triggered and performed {_action.Actions.Count} actions." :
                        $"A <on event=\"{_action.Event}\"/> handler was triggered and performed {_action.Actions.Count} actions.";
                }
                else
                {
                    //  Failure
                    _result.Success = false;
                    _result.ResultText = !string.IsNullOrEmpty(_action.Id) ?
                        $"The <on event=\"{_action.Event}\"/> handler \"{_action.Id}\" was triggered and at least one action failed within the handler." :
                        $"A <on event=\"{_action.Event}\"/> handler was triggered and at least one action failed within the handler.";
                }

                // The same object is also kept in _result, so Result returns it until the next
                // run.
                return _result;
            }

            /// <summary>
            /// Last run results
            /// </summary>
            public IActionResult Result
            {
                get
                {
                    return _result;
                }
            }

            #endregion
        }

        /// <summary>
        /// Actions is only created when null, so calling ReadXml again on the same object appends
        /// to the existing collection.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            //  Initialize actions
            if(Actions == null)
            {
                Actions = new OrderedConfigCollection<IAction>();
            }

            //  Parse XML
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "on")
            {
                // Reached only for a non-empty `<on>` element; an empty `<on/>` leaves Id and
                // Event null, Enabled false and Actions empty, and the reader is not moved.
                this.Id = reader.GetAttribute("id");
                // A missing or empty attribute means enabled; otherwise XmlConvert.ToBoolean
                // accepts "true", "false", "1" or "0" and throws FormatException for any other
                // text.
                this.Enabled = string.IsNullOrEmpty(reader["enabled"]) || XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                if (!string.IsNullOrEmpty(reader["event"]))
                {
                    this.Event = reader.GetAttribute("event").ToLower();
                }
                // Steps past the `<on>` start tag so the loop below starts at the first child.
                reader.Read();

                #region Actions element
                // Order is zero-based and counts only children that deserialized into an IAction.
                // Unknown elements do not use up a number.
                int actionOrder = 0;
                // The loop ends at the first node that is not an element after skipping
                // whitespace, normally the closing `</on>` tag.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Returns null for element names with no known action type; those children are
                    // skipped below.
                    Type actionType = ActionHelper.GetActionType(reader.LocalName);

                    if (actionType != null)
                    {
                        XmlSerializer actionSerializer = new XmlSerializer(actionType);
                        object read;
                        // ReadSubtree limits the deserializer to this one child, so it cannot read
                        // into the following siblings.
                        using (var actionReader = reader.ReadSubtree())
                            read = actionSerializer.Deserialize(actionReader);
                        // An object that does not implement IAction is dropped without error.
                        if (read is IAction action)
                        {
                            action.Order = actionOrder++;
                            Actions.Add(action);
                        }
                    }
                    // Advances past the current child whether or not it was deserialized, so
                    // unknown elements are ignored.
                    reader.Skip();
                }
                #endregion
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Configuration is only ever read from XML; serializing it back throws.
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

    }
}
