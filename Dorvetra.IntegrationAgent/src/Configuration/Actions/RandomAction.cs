/*
 * Configures and runs an action that, with a configured percentage chance, runs a nested list of
 * actions in order. ReadXml reads id, enabled and probability from a random element and
 * deserializes each recognized child element into an action, numbering them by position. Run draws
 * a number; on a miss it logs and succeeds. On a hit it runs each enabled child with the same
 * config and task data, storing the results of children that have an Id both in its own result and
 * in the shared task data. The first failure or exception stops the remaining children and fails
 * the whole result.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("random")]
    public class RandomAction : IAction, IXmlSerializable
    {
        #region Properties

        public string Id
        {
            get;
            set;
        }

        public int Order
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public OrderedConfigCollection<IAction> Actions
        {
            get;
            set;
        }

        /// <summary>
        /// A percentage compared with a draw from 0 to 99. A value of 0 or less never runs the
        /// children, and 100 or more always does. Without the attribute it stays 0.
        /// </summary>
        public int Probability
        {
            get;
            set;
        }

        #endregion Properties

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion IAction Members

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // Actions is created only when null, so reading into an object that already holds
            // children appends to them.
            if (Actions == null)
            {
                Actions = new OrderedConfigCollection<IAction>();
            }

            // An empty <random/> is not read at all, leaving Enabled false and no children.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "random")
            {
                Id = reader.GetAttribute("id");

                if (!String.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!String.IsNullOrEmpty(reader["probability"]))
                {
                    // Int32.Parse throws a FormatException for non-integer text and an
                    // OverflowException for values outside the int range.
                    Probability = Int32.Parse(reader.GetAttribute("probability"));
                }

                // Moves from the start tag to the first child, where the loop begins.
                reader.Read();

                int order = 0;

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Child element names are resolved to action types. Unknown names are
                    // skipped rather than rejected.
                    Type actionType = ActionHelper.GetActionType(reader.LocalName);

                    if (actionType != null)
                    {
                        // A serializer is built for each child's type. For a type implementing
                        // IXmlSerializable it calls that type's ReadXml, so a nested random
                        // element recurses into this method.
                        XmlSerializer serializer = new XmlSerializer(actionType);
                        IAction action;
                        // ReadSubtree confines the child to its own element. After disposal, the
                        // outer reader sits on that child's end tag, or on the element itself if
                        // it was empty, and the Skip below moves it to the next sibling.
                        using (var actionReader = reader.ReadSubtree())
                            action = serializer.Deserialize(actionReader) as IAction;

                        if (action != null)
                        {
                            // Order counts accepted children from 0, and unknown elements take no
                            // number: children a, unknown, b give a 0 and b 1.
                            action.Order = order++;
                            Actions.Add(action);
                        }
                    }

                    reader.Skip();
                }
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

        #endregion IXmlSerializable Members

        #region ActionInstance - Inner Class

        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private RandomAction _action;
            private IActionResult _result;

            #endregion Fields

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, RandomAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion Constructors

            #region IActionInstance Members

            public IActionResult Run()
            {
                bool occurred;

                // Next(100) returns 0 to 99, so a Probability of 30 runs the children on draws 0
                // through 29, 30 of the 100 outcomes.
                if (new Random().Next(100) < _action.Probability)
                {
                    occurred = true;
                }
                else
                {
                    occurred = false;
                }

                // On a miss, _result is left unset, so Result stays null for this run.
                if (!occurred)
                {
                    string resultText;

                    if (!string.IsNullOrEmpty(_action.Id))
                    {
                        resultText = string.Format("The random action \"{0}\" did not occur.", _action.Id);
                    }
                    else
                    {
                        resultText = "The random action did not occur.";
                    }

                    _config.Log(resultText);
                    return new ActionResult { Success = true, ResultText = resultText, Data = null };
                }

                _result = new ActionResult();
                _result.ActionResults = new Dictionary<string, IActionResult>();

                bool failure = false;

                // Disabled children are skipped. Children run in the order of the collection and
                // share this instance's config and task data.
                foreach (IAction act in _action.Actions.Where(a => a.Enabled))
                {
                    try
                    {
                        IActionResult result = act.GetInstance(_config, _taskData).Run();

                        // Results of children without an Id are only checked for success and not
                        // stored. A repeated Id overwrites the earlier entry in both dictionaries.
                        if (!string.IsNullOrEmpty(act.Id))
                        {
                            _result.ActionResults[act.Id] = result;
                            // Writing into the task data lets later siblings and later actions
                            // look a result up by Id, as CreateFileAction does with its QueryId.
                            _taskData.ActionResults[act.Id] = result;
                        }

                        if (!result.Success)
                        {
                            failure = true;
                            break;
                        }
                    }
                    catch
                    {
                        failure = true;
                        break;
                    }
                }

                if (!failure)
                {
                    _result.Success = true;
                    if (!string.IsNullOrEmpty(_action.Id))
                    {
                        // The reported count is _action.Actions.Count, the number of children read
                        // from XML, whether enabled or not.
                        _result.ResultText = string.Format("The random action \"{0}\" occured and performed {1} actions.", _action.Id, _action.Actions.Count);
                    }
                    else
                    {
                        _result.ResultText = string.Format("The random action occured and performed {0} actions.", _action.Actions.Count);
                    }
                }
                else
                {
                    _result.Success = false;
                    if (!string.IsNullOrEmpty(_action.Id))
                    {
                        _result.ResultText = string.Format("The random action \"{0}\" occured and at least one action failed.", _action.Id);
                    }
                    else
                    {
                        _result.ResultText = "The random action occured and at least one action failed.";
                    }
                }


                return _result;
            }

            /// <summary>
            /// Null until a run in which the draw hits; then the combined result, including the
            /// per-Id child results.
            /// </summary>
            public IActionResult Result
            {
                get
                {
                    return _result;
                }
            }

            #endregion IActionInstance Members
        }

        #endregion ActionInstance - Inner Class
    }
}
