/*
 * Runs a configured group of child steps once for each row of a query result stored earlier in the
 * shared task data. ReadXml builds the step and its children from a foreach element; each child is
 * resolved to a type through ActionHelper and deserialized with XmlSerializer. GetInstance wraps
 * the step in an ActionInstance that shares the config and task data with every child. During Run,
 * each row is published as a one-row table under the As key, and the enabled children run against
 * it. Each child result with an Id is written into both this step's result and the task data, so
 * later children and later steps can read it.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Step that runs its child steps once per row of an earlier query result, stopping at the
    /// first failure.
    /// </summary>
    [XmlRoot("foreach")]
    public class ForeachAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        /// <summary>
        /// Names the earlier step whose Data supplies the rows; if it is empty or not found, Run
        /// returns a failure without touching the task data.
        /// </summary>
        public string QueryId { get; set; }
        /// <summary>
        /// Key for the current one-row table; a child whose Id equals this key overwrites the row
        /// entry with its own result.
        /// </summary>
        public string As { get; set; }


        /// <summary>
        /// Enabled is not checked here; the Run loop below skips disabled children itself.
        /// </summary>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }



        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private ForeachAction _action;
            /// <summary>
            /// Run assigns this before validating, so after an early failure return Result still
            /// holds an empty result rather than the returned failure.
            /// </summary>
            private IActionResult _result;


            public ActionInstance(IConfigSettings config, ITaskData taskData, ForeachAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #region IActionInstance Members

            public IActionResult Run()
            {
                _result = new ActionResult();
                // Results are keyed by child Id, so a later row replaces the earlier entry; after
                // all rows only the last row's results remain.
                _result.ActionResults = new Dictionary<string, IActionResult>();

                bool success = true;
                // Zero-based row index, e.g. a failure on the third row reports item "2".
                int failItem = -1;
                string failAction = null;
                IActionResult failResult = null;

                if (!string.IsNullOrEmpty(_action.QueryId))
                {
                    if (_taskData.ActionResults.ContainsKey(_action.QueryId))
                    {
                        DataTable data = _taskData.ActionResults[_action.QueryId].Data;
                        int rowCount = data.Rows.Count;
                        // Clone copies only the schema; each iteration reloads this one table with
                        // just the current row.
                        DataTable newData = data.Clone();

                        for (int i = 0; i < rowCount; i++)
                        {
                            // Removes the previous iteration's row so the table holds exactly one
                            // row per pass.
                            newData.Clear();
                            DataRow row = newData.NewRow();
                            row.ItemArray = data.Rows[i].ItemArray;
                            newData.Rows.Add(row);
                            // The current row is published under the As name so child steps can
                            // read it as their own query; the table object is reused, so results
                            // kept from earlier rows see later data.
                            _taskData.ActionResults[_action.As] = new ActionResult() { Success = true, ResultText = string.Empty, Data = newData };


                            foreach (var action in _action.Actions.Where(a => a.Enabled))
                            {
                                // Each child gets a fresh instance over the same task data, so it
                                // sees the current row and the results of children already run for
                                // this row.
                                var actionResult = action.GetInstance(_config, _taskData).Run();

                                // Child steps without an id still run, but their results are not
                                // recorded for later steps.
                                if (!string.IsNullOrEmpty(action.Id))
                                {
                                    _result.ActionResults[action.Id] = actionResult;
                                    _taskData.ActionResults[action.Id] = actionResult;
                                }
                                
                                // The first failure stops both the inner and outer loops;
                                // remaining rows are not processed.
                                if (!actionResult.Success)
                                {
                                    success = false;
                                    failItem = i;
                                    failAction = action.Id;
                                    failResult = actionResult;
                                    // Leaves only the inner loop; the success check after it ends
                                    // the row loop.
                                    break;
                                }
                                else if (actionResult.SleepMilliseconds != null)
                                {
                                    // A successful child step can ask for a pause before the next
                                    // step runs.
                                    Thread.Sleep((int)actionResult.SleepMilliseconds);
                                }
                            }


                            if (!success)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Returned directly, so nothing is published under As and _result keeps no
                        // failure text.
                        return new ActionResult() { Success = false, ResultText = string.Format("The query \"{0}\" could not be found", _action.QueryId), Data = null };
                    }
                }
                else
                {
                    return new ActionResult() { Success = false, ResultText = "The foreach action requires a valid queryid", Data = null };
                }


                if (success)
                {
                    // The count reported is the number of configured child steps, including
                    // disabled ones, not the number of rows processed.
                    _result.ResultText = string.Format("The foreach action on query \"{0}\" completed successfully with {1} actions.", _action.QueryId, _action.Actions.Count);
                }
                else
                {
                    // failAction is null when the failing child has no Id, so the message shows an
                    // empty name.
                    _result.ResultText = string.Format("The foreach action on query \"{0}\" failed on item \"{1}\" because of the action \"{2}\" which gave the result \"{3}\".", _action.QueryId, failItem, failAction, failResult.ResultText);
                }
                _result.Success = success;

                return _result;
            }

            /// <summary>
            /// After a completed run this is the same object Run returned.
            /// </summary>
            public IActionResult Result
            {
                get { return _result; }
            }

            #endregion
        }


        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // Children are appended to an existing collection rather than replacing it.
            if (this.Actions == null)
            {
                this.Actions = new OrderedConfigCollection<IAction>();
            }
            // An empty element such as <foreach/> is skipped entirely, leaving Id, QueryId and As
            // unset and Enabled at its default of false.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "foreach")
            {

                Id = reader.GetAttribute("id");
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    // XmlConvert accepts "true", "false", "1" or "0" and throws for any other
                    // value.
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }

                if (!string.IsNullOrEmpty(reader["as"]))
                {
                    As = reader.GetAttribute("as");
                }


                // Moves past the start tag. The loop then stops at the closing tag or at text,
                // because MoveToContent skips only whitespace, comments and processing
                // instructions.
                reader.Read();

                // read the actions
                int actionNumber = 0;
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Element names that map to no known step type are skipped; Order follows
                    // document position among recognised steps.
                    Type actionType = ActionHelper.GetActionType(reader.LocalName);
                    if (actionType != null)
                    {
                        XmlSerializer actionSerializer = new XmlSerializer(actionType);
                        IAction action;
                        // ReadSubtree limits the serializer to this child element, so it cannot
                        // read into the next sibling.
                        using (var actionReader = reader.ReadSubtree())
                            action = actionSerializer.Deserialize(actionReader) as IAction;
                        if (action != null)
                        {
                            // E.g. known, unknown, known elements get orders 0 and 1.
                            action.Order = actionNumber++;
                            this.Actions.Add(action);
                        }
                    }
                    // For an unrecognised element this skips the whole element; for a deserialized
                    // one it moves past the end position left by the subtree reader.
                    reader.Skip();
                }
            }


        }

        /// <summary>
        /// Serializing this step with XmlSerializer throws NotImplementedException.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

    }

}
