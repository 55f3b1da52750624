/*
 * Builds a text file from a template. ReadXml fills the template path, output folder, file name
 * and key/value/method replacements from a <generatefile> element, and GetInstance binds them to
 * the task's data in an ActionInstance. Run first checks that the template and folder exist and
 * that a file name is set. It then reads the template and replaces each key with its value, after
 * variable expansion against earlier action results and an optional date or time trim. The text is
 * written under the folder, with the file name expanded the same way, and any exception turns into
 * a failed result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions {

    [XmlRoot("generatefile")]
    public class GenerateFileAction : IAction {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public List<ValueReplacement> ValueReplacements { get; set; }
        public string TemplatePath { get; set; }
        public string OutputPath { get; set; }
        public string Filename { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData) {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader) {
            // The list is rebuilt on every call, so reading twice does not append duplicate
            // replacements.
            ValueReplacements = new List<ValueReplacement>();
            // A differently named element leaves every setting null except an empty replacement
            // list, so Validate fails at run time rather than here.
            if (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName.ToLower() == "generatefile") {
                Id = reader.GetAttributeValue<string>("id", null);
                Enabled = reader.GetAttributeValue("enabled", true);
                TemplatePath = reader.GetAttributeValue<string>("templatepath", null);
                OutputPath = reader.GetAttributeValue<string>("outputpath", null);
                Filename = reader.GetAttributeValue<string>("filename", null);

                // Read steps past the start tag so the loop sees the child elements; MoveToContent
                // then skips whitespace and stops at the closing tag, which ends the loop.
                reader.Read();
                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element) {
                    // <param> elements, also self-closing ones, are read; any other child element is
                    // skipped.
                    if (reader.LocalName.ToLower() == "param") {
                        // Missing key, value or method attributes come out as null; a null Method
                        // later leaves the value untouched.
                        ValueReplacements.Add(new ValueReplacement { Key = reader.GetAttribute("key"), Value = reader.GetAttribute("value"), Method = reader.GetAttribute("method") });
                        // Skip moves past the whole <param> element, including any content inside
                        // it.
                        reader.Skip();
                    } else {
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer) {
            // Configuration is only read from XML; writing it back throws.
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// Per-run state for one execution: the settings, the task data holding earlier actions'
        /// results, and the configuration it runs. _result holds the outcome of Run and is also
        /// exposed through Result.
        /// </summary>
        public class ActionInstance : IActionInstance {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private GenerateFileAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, GenerateFileAction action) {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run() {
                try {
                    // Validation throws before the template is read or anything is written, so a
                    // bad setting creates no output file.
                    Validate();
                    var fileContent = GetFileContent();
                    SaveFile(fileContent);
                } catch (Exception ex) {
                    SetActionResult($"Error in task \"{_action.Id}\" when trying to create file. Error: {ex.Message}");
                }
                // _result is still null only when no exception was caught, so this marks success
                // without overwriting the error result.
                if (_result == null) {
                    SetActionResult($"The file with task id \"{_action.Id}\" was created successfully", true);
                }
                return _result;
            }

            /// <summary>
            /// Each check throws ApplicationException; Run catches it and the message becomes the
            /// result text, so only the first failing check is reported.
            /// </summary>
            private void Validate() {
                ValidateFile(_action.TemplatePath);
                ValidateFolder(_action.OutputPath);
                // Only emptiness is checked here; the name is expanded and combined with
                // OutputPath when saving.
                ValidateParameter(_action.Filename, "Filename");
            }

            private void ValidateFile(string path) {
                if (!File.Exists(path)) {
                    throw new ApplicationException($"The action requires a file {path}");
                }
            }

            private static void ValidateFolder(string folder) {
                if (!Directory.Exists(folder)) {
                    throw new ApplicationException($"Folder \'{folder}\' doesn\'t exists");
                }
            }

            private void ValidateParameter(string parameter, string parameterName) {
                if (string.IsNullOrEmpty(parameter)) {
                    throw new ApplicationException($"The action requires data in parameter {parameterName}");
                }
            }

            /// <summary>
            /// Replacements apply in list order on the whole text, so a value inserted by one
            /// replacement can be matched by a later key. Every occurrence of a key is replaced,
            /// and a null or empty key makes string.Replace throw, which Run reports as an error.
            /// </summary>
            private string GetFileContent() {
                var fileContent = GetFileTemplate();
                foreach (var replacement in _action.ValueReplacements) {
                    // Expands variables in the configured value against the results of earlier
                    // actions before any method trim.
                    var result = VariableHelper.ProcessVariables(_taskData.ActionResults, replacement.Value);
                    result = ApplyMethodOnValue(result, replacement.Method);
                    fileContent = fileContent.Replace(replacement.Key, result);
                }
                return fileContent;
            }

            private string GetFileTemplate() {
                var fileContent = string.Empty;
                using (var reader = new StreamReader(_action.TemplatePath)) {
                    fileContent = reader.ReadToEnd();
                }
                return fileContent;
            }

            /// <summary>
            /// Method names match case-sensitively; anything other than "date" or "time", including
            /// null, returns the value unchanged. A null value throws on IndexOf, which Run
            /// catches.
            /// </summary>
            private string ApplyMethodOnValue(string value, string method) {
                switch (method) {
                    // Keeps the part before the first space and drops dashes, e.g. "YYYY-MM-DD
                    // hh:mm:ss" becomes "YYYYMMDD"; a value with no space only loses its dashes.
                    case "date":
                        if (value.IndexOf(' ') >= 0) {
                            value = value.Split(" ".ToCharArray())[0];
                        }
                        value = value.Replace("-", "");
                        break;
                    // Keeps the second space-separated piece and drops colons, e.g. "YYYY-MM-DD
                    // hh:mm:ss" becomes "hhmmss"; with no space the whole value just loses its
                    // colons.
                    case "time":
                        if (value.IndexOf(' ') >= 0) {
                            value = value.Split(" ".ToCharArray())[1];
                        }
                        value = value.Replace(":", "");
                        break;
                }
                return value;
            }

            private void SaveFile(string fileContent) {
                // An existing file is overwritten because append is false, and Encoding.UTF8 makes
                // StreamWriter write a byte order mark at the start.
                using (StreamWriter writer = new StreamWriter(Path.Combine(_action.OutputPath, VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Filename)), false, Encoding.UTF8)) {
                    // WriteLine adds a line terminator, so the output ends with one more newline
                    // than the template.
                    writer.WriteLine(fileContent);
                    writer.Flush();
                }
            }

            private void SetActionResult(string resultText, bool success = false) {
                _result = new ActionResult {
                    Success = success,
                    ResultText = resultText,
                    Data = null
                };
            }

            public IActionResult Result { get { return _result; } }
        }
    }

    /// <summary>
    /// One &lt;param&gt; entry: Key is the literal text searched for in the template, Value is
    /// expanded before insertion, and Method optionally trims it as a date or time.
    /// </summary>
    public class ValueReplacement {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Method { get; set; }
    }
}
