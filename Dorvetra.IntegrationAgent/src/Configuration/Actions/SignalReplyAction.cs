/*
 * Answers a signal received earlier in the same task by sending a reply through the signal hub.
 * Signal names the earlier action whose result table holds the incoming message. Run takes ReplyTo
 * and CorrelationId from that table's first row, resolves the params with VariableHelper, and
 * invokes SendReply with the API credentials, reply address, correlation id, JSON and TTL. When
 * those columns can't be read, Run throws an ApplicationException that lists the table's columns,
 * row count and first-row values.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("signalreply")]
    public class SignalReplyAction : IAction
    {
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            SignalReplyAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, SignalReplyAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }
        
            public IActionResult Run()
            {
                string paramsJson = JsonConvert.SerializeObject(VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults));

                // Only the first row is used. It is read before the try below, so an empty table
                // or a missing signal result throws without the added diagnostics.
                var row = _taskData.ActionResults[_action.Signal].Data.Rows[0];

                string replyTo;
                string correlationId;

                try
                {
                        // as string yields null for a DBNull or non-string value instead of
                        // throwing. Only a missing column lands in the catch.
                        replyTo = row["ReplyTo"] as string;
                        correlationId = row["CorrelationId"] as string;

                    }
                catch (Exception ex)
                {
                    // The inner try builds the diagnostic text. If building it fails, the original
                    // exception's message and stack trace are still reported.
                    try
                    {
                        var theTable = _taskData.ActionResults[_action.Signal].Data;
                        string error = "Error in SignalReplyAction for signal '" + _action.Signal + "'";
                        error += System.Environment.NewLine + "Columns in signal table: ";
                        foreach (System.Data.DataColumn col in theTable.Columns)
                        {
                            error = error + "[" + col.ColumnName + "] ";
                        }
                        error += string.Format("{0}Rows: {1}", Environment.NewLine, theTable.Rows.Count);
                        if (theTable.Rows.Count > 0)
                        {
                            error = error + System.Environment.NewLine + "Values: ";
                            foreach (System.Data.DataColumn col in theTable.Columns) {
                                // The values listed come from the same first row that failed to
                                // yield the reply fields.
                                error += string.Format("[{0}] ", row[col.ColumnName]);
                            }
                        }
                        error = error + System.Environment.NewLine + "Error Message: " + ex.Message;
                        error = error + System.Environment.NewLine + "Error StackTrace: " + ex.StackTrace;
                        // This is thrown inside the inner try. The catch below rethrows it
                        // unchanged so the fallback message does not replace it.
                        throw new ApplicationException(error);
                        
                    }
                    catch (ApplicationException)
                    {
                        throw;
                    }
                    catch (Exception )
                    {
                        // Fallback for when the table can't be inspected. It reports the original
                        // error, not the one raised while building the diagnostics.
                        throw new ApplicationException("Error in SignalReplyAction for signal '" + _action.Signal + "'. Could not get extra debug information." + System.Environment.NewLine +
                            "Error Message: " + ex.Message +
                            System.Environment.NewLine + "Error StackTrace: " + ex.StackTrace +
                            string.Format("{0}Error InnerException: {1}", Environment.NewLine, ex.InnerException));
                    }
                }

                // replyTo and correlationId are null here if their columns held DBNull or
                // non-string values.
                bool result = _config.GetSignalHubConnection().Invoke("SendReply",
                    _config.ApiKey, _config.ApiUsername, _config.ApiPassword, replyTo, correlationId, paramsJson, _action.TTL);
                   
                return new ActionResult
                {
                    Success = result,
                    ResultText = String.Format("A reply for the signal \"{0}\" was sent successfully", _action.Signal),
                    Data = null
                };
            }

            /// <summary>
            /// Always null; the outcome is returned only from Run.
            /// </summary>
            public IActionResult Result
            {
                get { return null; }
            }
        }


        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion

        public string Signal { get; set; }
        public int TTL { get; set; }

        public Dictionary<string, string> Params { get; set; }
        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            if (Params == null)
            {
                Params = new Dictionary<string, string>();
            }

            // Differently named elements leave every property at its default, including Enabled
            // false.
            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "signalreply")
            // Read the element and then move foward
            {

                Id = reader.GetAttribute("id");

                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["signal"]))
                {
                    Signal = reader.GetAttribute("signal");
                }

                if (!string.IsNullOrEmpty(reader["ttl"]))
                {
                    TTL = int.Parse(reader.GetAttribute("ttl"));
                }
                else
                {
                    // Replies default to a TTL of 1000 when no ttl attribute is given. A
                    // non-numeric value makes int.Parse throw.
                    TTL = 1000;
                }

                reader.Read();

                // Loops while the reader stands on an element; ReadElementContentAsString moves
                // past the end tag, and other or empty elements are skipped.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // Params are keyed by the name attribute. A repeated name keeps the last
                        // trimmed value.
                        Params[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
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
            throw new NotImplementedException();
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
