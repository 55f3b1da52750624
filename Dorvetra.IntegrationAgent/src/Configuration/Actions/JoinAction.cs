/*
 * Filters the rows of one earlier result against another: the <join> element names a left and a
 * right action id and one or more <on> column pairs. Run returns the left rows for which no right
 * row has equal values in every paired column, keeping the left table's columns. An empty left or
 * right result returns the left table unchanged without further checks. Only rows="left" and
 * select="left" are accepted, and any failure, including an unknown result id, becomes an
 * unsuccessful result with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions {
    /// <summary>
    /// One column pairing from an &lt;on&gt; element: Left names a column in the left table, Right
    /// the matching column in the right table.
    /// </summary>
    public class On {
        public string Left {
            get;
            set;
        }
        public string Right {
            get;
            set;
        }
    }

    [XmlRoot("join")]
    public class JoinAction : IAction {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string Left { get; set; }
        public string Right { get; set; }
        public string Rows { get; set; }
        public string Select { get; set; }
        public List<On> Ons { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData) {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader) {
            // Existing pairs are kept, so reading into an already filled object appends to them.
            if (Ons == null) {
                Ons = new List<On>();
            }
            // A self-closing <join/> is not read at all, leaving every setting unset and Ons
            // empty.
            if (!reader.IsEmptyElement && reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName.ToLower() == "join") {
                Id = reader.GetAttributeValue<string>("id", null);
                Enabled = reader.GetAttributeValue("enabled", true);
                Left = reader.GetAttributeValue<string>("left", null);
                Right = reader.GetAttributeValue<string>("right", null);
                Rows = reader.GetAttributeValue<string>("rows", null);
                Select = reader.GetAttributeValue<string>("select", null);

                // Read steps past the start tag; the loop reads each <on> child and stops at the
                // closing tag.
                reader.Read();
                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element) {
                    if (reader.LocalName.ToLower() == "on") {
                        Ons.Add(new On { Left = reader.GetAttribute("left"), Right = reader.GetAttribute("right") });
                        reader.Skip();
                    } else {
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer) {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema() {
            return null;
        }

        public class ActionInstance : IActionInstance {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private JoinAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, JoinAction action) {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run() {
                try {
                    // These lookups run before Validate, so an absent Left or Right id ends in the
                    // catch below with the dictionary's own message.
                    if (_taskData.ActionResults[_action.Left].Data.Rows.Count == 0) {
                        SetActionResult($"Task id \"{_action.Id}\" stopped. No data in left query.", true, _taskData.ActionResults[_action.Left].Data);
                        return _result;
                    }
                    if (_taskData.ActionResults[_action.Right].Data.Rows.Count == 0) {
                        // With no right rows nothing can match, so the whole left table is the
                        // answer.
                        SetActionResult($"Task id \"{_action.Id}\" done. No data in right query. Left query returned.", true, _taskData.ActionResults[_action.Left].Data);
                        return _result;
                    }
                    Validate();
                    DataTable left = _taskData.ActionResults[_action.Left].Data;
                    DataTable right = _taskData.ActionResults[_action.Right].Data;
                    // Clone copies the columns but no rows, giving an empty table with the left
                    // schema.
                    var result = left.Clone();
                    foreach (DataRow row in left.Rows) {
                        // A left row is kept only when the filter finds no right row, so the
                        // result holds unmatched left rows. With no <on> pairs the filter is
                        // empty, Select returns every right row, and the result is empty.
                        if (right.Select(GetFilter(row)).ToList().Count == 0) {
                            // ImportRow copies the row's values into the result; the left table
                            // itself is not changed.
                            result.ImportRow(row);
                        }
                    }
                    SetActionResult($"The join with task id \"{_action.Id}\" was performed successfully. The query returned {result.Rows.Count} rows.", true, result);
                } catch (Exception ex) {
                    SetActionResult($"Error in task \"{_action.Id}\" when trying to join queries. Error: {ex.Message}");
                }
                return _result;
            }

            /// <summary>
            /// Checks the settings in order and throws ApplicationException for the first gap; Run
            /// turns the message into the result text.
            /// </summary>
            private void Validate() {
                if (string.IsNullOrEmpty(_action.Left)) {
                    throw new ApplicationException($"Missing Left Query parameter");
                }
                if (!_taskData.ActionResults.ContainsKey(_action.Left)) {
                    throw new ApplicationException($"Missing Left Query data");
                }
                if (string.IsNullOrEmpty(_action.Right)) {
                    throw new ApplicationException($"Missing Right Query parameter");
                }
                if (!_taskData.ActionResults.ContainsKey(_action.Right)) {
                    throw new ApplicationException($"Missing Right Query data");
                }
                if (string.IsNullOrEmpty(_action.Rows)) {
                    throw new ApplicationException($"Missing rows");
                }
                if (string.IsNullOrEmpty(_action.Select)) {
                    throw new ApplicationException($"Missing select");
                }
                foreach (var on in _action.Ons) {
                    if (!_taskData.ActionResults[_action.Left].Data.Columns.Contains(on.Left)) {
                        throw new ApplicationException($"Missing column {on.Left} in query {_action.Left}");
                    }
                    if (!_taskData.ActionResults[_action.Right].Data.Columns.Contains(on.Right)) {
                        throw new ApplicationException($"Missing column {on.Right} in query {_action.Right}");
                    }
                }
                // The comparison ignores case, so "Left" is accepted; any other mode is rejected.
                if (_action.Rows.ToLower() != "left") {
                    throw new ApplicationException("Only rows=\"left\" are implemented");
                }
                if (_action.Select.ToLower() != "left") {
                    throw new ApplicationException("Only select=\"left\" are implemented");
                }
            }

            /// <summary>
            /// Builds a DataTable filter that ANDs one equality per pair, comparing the right
            /// column to the left row's value as a quoted string. Single quotes are doubled, e.g.
            /// Left=Id, Right=CustId and Id "A'7" give "[CustId] = 'A''7'"; two pairs are joined
            /// with " and ".
            /// </summary>
            private string GetFilter(DataRow row) {
                var rightFilterParts = new List<string>();
                foreach (var on in _action.Ons) {
                    rightFilterParts.Add($"[{on.Right}] = '{row[on.Left].ToString().Replace("'", "''")}'");
                }
                return string.Join(" and ", rightFilterParts.ToArray());
            }

            /// <summary>
            /// Error results pass no data, so Data stays null.
            /// </summary>
            private void SetActionResult(string resultText, bool success = false, DataTable data = null) {
                _result = new ActionResult {
                    Success = success,
                    ResultText = resultText,
                    Data = data
                };
            }

            public IActionResult Result { get { return _result; } }
        }
    }
}
