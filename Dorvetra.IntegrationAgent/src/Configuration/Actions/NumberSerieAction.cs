/*
 * Stamps a running number onto the rows of an earlier result. The <numberserie> element names the
 * source result, a series, a format and a target column. Run copies the source table and adds the
 * column as text if needed. When the table has rows, it draws one number from a NumberSerie table
 * through SQLiteHelper, passing the series name and a folder under the application path. That
 * number, formatted by replacing "[n]" or "[n:width]" in the format, is written into each row
 * whose target column is empty. Failures return an unsuccessful result with the exception message.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions {
    [XmlRoot("numberserie")]
    public class NumberSerieAction : IAction {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string QueryId { get; set; }
        public string Serie { get; set; }
        public string Format { get; set; }
        public string NewColname { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData) {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader) {
            if (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName.ToLower() == "numberserie") {
                Id = reader.GetAttribute("id");
                // XmlConvert.ToBoolean throws on values other than true, false, 1 or 0; a missing
                // attribute means enabled.
                if (!string.IsNullOrEmpty(reader["enabled"])) { Enabled = System.Xml.XmlConvert.ToBoolean(reader.GetAttribute("enabled")); } else { Enabled = true; }
                if (!string.IsNullOrEmpty(reader["queryid"])) { QueryId = reader.GetAttribute("queryid"); }
                if (!string.IsNullOrEmpty(reader["serie"])) { Serie = reader.GetAttribute("serie"); }
                if (!string.IsNullOrEmpty(reader["format"])) { Format = reader.GetAttribute("format"); }
                if (!string.IsNullOrEmpty(reader["newcolname"])) { NewColname = reader.GetAttribute("newcolname"); }
            }
        }

        public void WriteXml(XmlWriter writer) {
            throw new System.NotSupportedException();
        }

        public XmlSchema GetSchema() {
            return null;
        }

        public class ActionInstance : IActionInstance {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private NumberSerieAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, NumberSerieAction action) {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run() {
                try {
                    Validate();
                    // Copy duplicates schema and rows, so the earlier action's table is not
                    // modified.
                    var sourceData = _taskData.ActionResults[_action.QueryId].Data.Copy();
                    if (!sourceData.Columns.Contains(_action.NewColname)) {
                        sourceData.Columns.Add(_action.NewColname, typeof(string));
                    }
                    var serie = string.Empty;
                    // No number is drawn for an empty table, so the series only advances when
                    // there are rows to stamp.
                    if (sourceData.Rows.Count > 0) {
                        // One number is drawn per run, so every row with an empty value gets the
                        // same formatted string.
                        serie = GenerateNumber();
                    }
                    foreach (DataRow row in sourceData.Rows) {
                        // Rows that already hold a value keep it; DBNull and an empty string both
                        // give "" from ToString and count as empty.
                        if (string.IsNullOrEmpty(row[_action.NewColname].ToString())) {
                            row[_action.NewColname] = serie;
                        }
                    }
                    _result = new ActionResult {
                        Success = true,
                        ResultText = $"NumberSerieAction \"{_action.QueryId}\" completed successfully.",
                        Data = sourceData
                    };
                    WriteDebug(_result.Data);
                } catch (Exception ex) {
                    // The error result is returned directly and not stored in _result, so Result
                    // does not reflect the failure.
                    return new ActionResult { Success = false, ResultText = ex.Message, Data = null };
                }
                return _result;
            }

            private void Validate() {
                if (string.IsNullOrEmpty(_action.QueryId)) {
                    throw new ApplicationException("Parameter \"queryid\" must have a value");
                } else if (string.IsNullOrEmpty(_action.Serie)) {
                    throw new ApplicationException("Parameter \"serie\" must have a value");
                } else if (string.IsNullOrEmpty(_action.Format)) {
                    throw new ApplicationException("Parameter \"format\" must have a value");
                } else if (string.IsNullOrEmpty(_action.NewColname)) {
                    throw new ApplicationException("Parameter \"newcolname\" must have a value");
                }
            }

            /// <summary>
            /// Takes the stored value plus one, then increments the stored value, so the number
            /// handed out equals what is now stored. On first use the table is created and seeded
            /// with 0, this run yields 1 and stores 1, and the next run yields 2.
            /// </summary>
            private string GenerateNumber() {
                var number = GetNumber();
                IncreaseNumber();
                return GetFormattedNumber(number);
            }

            private int GetNumber() {
                // The table is created on first use, so a new series needs no setup.
                CreateTable();
                return GetLastNumber() + 1;
            }

            private void CreateTable() {
                Query("create table if not exists NumberSerie (number integer)");
            }

            /// <summary>
            /// Only the first row is read; an empty table is seeded with 0, so the first number
            /// handed out is 1.
            /// </summary>
            private int GetLastNumber() {
                int number = 0;
                var result = Query("select number from NumberSerie number");
                if (result.Rows.Count == 0) {
                    Query("insert into NumberSerie (number) values (0)");
                } else {
                    number = Int32.Parse(result.Rows[0]["number"].ToString());
                }
                return number;
            }

            private void IncreaseNumber() {
                Query("update NumberSerie set number = number + 1");
            }

            /// <summary>
            /// Replaces the "[n...]" part of Format with the number. For "INV-[n:5]-A" and 42: "[n"
            /// is at index 4 and "]" at 8, the width is Substring(7, 1) = "5", prefix is "INV-",
            /// postfix is "-A", giving "INV-00042-A". A format with no "[n" or no closing "]"
            /// throws.
            /// </summary>
            private string GetFormattedNumber(int num) {
                var startIndexOfN = _action.Format.IndexOf("[n");
                var endIndexOfN = startIndexOfN == -1 ? -1 : _action.Format.IndexOf("]", startIndexOfN);
                if (startIndexOfN == -1 || endIndexOfN == -1) {
                    throw new ApplicationException("Format must contain \"[n]\"");
                }
                var numOfDigits = 0;
                // Only a colon right after "[n" introduces a width; "[n]" keeps a width of 0.
                if (_action.Format[startIndexOfN + 2] == ':') {
                    numOfDigits = int.Parse(_action.Format.Substring(startIndexOfN + 3, endIndexOfN - (startIndexOfN + 3)));
                }
                // "D" with a width pads with leading zeros, and D0 adds no padding, so "[n]" gives
                // the plain number.
                var newNum = num.ToString(string.Format("D{0}", numOfDigits));
                var prefix = _action.Format.Substring(0, startIndexOfN);
                var postfix = _action.Format.Substring(endIndexOfN + 1, _action.Format.Length - (endIndexOfN + 1));
                return prefix + newNum + postfix;
            }

            /// <summary>
            /// Every call passes Serie and the folder ApplicationPath/SQLite/NumberSerie to
            /// SQLiteHelper together with the SQL text.
            /// </summary>
            private DataTable Query(string query) {
                return SQLiteHelper.Query(_action.Serie, query, Path.Combine(_config.ApplicationPath, "SQLite", "NumberSerie"));
            }

            private void WriteDebug(DataTable resultData) {
                // Ids that start with "test_" or "debug_" also write the result table as XML under
                // the application path.
                if (_action.Id != null && (_action.Id.ToLower().StartsWith("test_") || _action.Id.ToLower().StartsWith("debug_"))) {
                    resultData.WriteXml(Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".xml"));
                }
            }

            public IActionResult Result { get { return _result; } }
        }
    }
}
