using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class VariableHelper
    {
        /// <summary>
        /// Matches $Action.Column$ tokens: two runs of 1 to 100 characters with no '$', separated
        /// by a dot. Because the first run may itself hold dots, the split into action and column
        /// is done by the callers.
        /// </summary>
        private static readonly Regex DataVariablePattern =
            new Regex(@"\$[^\$]{1,100}\.[^\$]{1,100}\$");

        /// <summary>
        /// Exposed publicly here so other areas of the program (e.g. Where constructs in actions) can take advantage
        /// of the same capability.  Actions will typically call one of the "ProcessVariables" methods on their constructor, but
        /// can also use the below method to process variables on individual properties as needed.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="globalVariables"></param>
        /// <param name="actionResults"></param>
        public static string ProcessParameter(string parameter, Dictionary<string, string> globalVariables,
            Dictionary<string, IActionResult> actionResults)
        {
            return ProcessParameters(new Dictionary<string, string> { { "Parameter", parameter } },
                globalVariables, actionResults)["Parameter"];
        }

        public static Dictionary<string, string> ProcessParameters(Dictionary<string, string> parameters,
            Dictionary<string, string> globalVariables)
        {
            return ProcessParameters(parameters, globalVariables, null);
        }

        public static Dictionary<string, string> ProcessParameters(Dictionary<string, string> parameters,
            Dictionary<string, string> globalVariables, Dictionary<string, IActionResult> actionResults)
        {
            return ProcessParameters(parameters, globalVariables, actionResults, 0);
        }

        /// <summary>
        /// The row index picks which row fills the $Action.Column$ tokens; $Action#first.Column$
        /// always reads row 0.
        /// </summary>
        public static Dictionary<string, string> ProcessParameters(Dictionary<string, string> parameters,
            Dictionary<string, string> globalVariables, Dictionary<string, IActionResult> actionResults, int currentRow)
        {
            // Get a dictionary of all the variables available to the parameters section.  This includes both task level variables
            // and DataTable column level variables that may be present as part of the processing.
            Dictionary<string, string> variables = GetActionResultVariables(actionResults, currentRow);
            // Append the dictionary of global configuration variables
            foreach (var globalVariable in globalVariables)
            {
                var key = "$variables." + globalVariable.Key + "$";
                // Action-result variables are added first, so a global variable never overrides an
                // action column with the same token.
                if (!variables.ContainsKey(key))
                {
                    variables.Add(key, globalVariable.Value);
                }
            }

            // Now process each parameter looking for declared variables in the above dictionary.
            Dictionary<string, string> processedParameters = new Dictionary<string, string>();
            foreach (var parameterItem in parameters)
            {
                // A value with no $x.y$ token is returned unchanged, except for an exact
                // "$getdate()$", which becomes today's local date such as "2024-03-09"; that token
                // inside a longer string is left as written.
                if (!DataVariablePattern.IsMatch(parameterItem.Value))
                {
                    if (parameterItem.Value.ToLower() == "$getdate()$")
                    {
                        processedParameters.Add(parameterItem.Key, DateTime.Now.ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        processedParameters.Add(parameterItem.Key, parameterItem.Value);
                    }

                    continue;
                }

                // A token with no known variable is replaced by the empty string, not left in the
                // text.
                string parameter = DataVariablePattern
                    .Replace(parameterItem.Value, match => variables.ContainsKey(match.Value)
                        ? variables[match.Value]
                        : "");
                processedParameters.Add(parameterItem.Key, parameter);
            }

            return processedParameters;
        }

        private static Dictionary<string, string> GetActionResultVariables(
            Dictionary<string, IActionResult> actionResults, int currentRow)
        {
            // The lookup ignores case, so $Step1.Name$ and $STEP1.NAME$ find the same value.
            var variables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            if (actionResults == null)
            {
                return variables;
            }

            foreach (var key in actionResults.Keys.ToList())
            {
                // Results with no table or no rows add no variables at all, not even the #first
                // ones.
                if (actionResults[key].Data == null || actionResults[key].Data.Rows.Count == 0)
                {
                    continue;
                }

                foreach (DataColumn column in actionResults[key].Data.Columns)
                {
                    // First add the "first row" value for each column, giving it a variable name
                    // of ActionName#first.ColumnName
                    var firstItem = "$" + key + "#first." + column.ColumnName + "$";
                    if (!variables.ContainsKey(firstItem))
                    {
                        var result = actionResults[key].Data.Rows[0][column.ColumnName];
                        variables.Add(firstItem, GetCellDataString(result));
                    }
                }

                // Now add the current row level variables.
                if (actionResults[key].Data.Rows.Count <= currentRow)
                {
                    continue;
                }

                foreach (DataColumn column in actionResults[key].Data.Columns)
                {
                    // Add the current row value for each column, giving it a variable name
                    // of ActionName.ColumnName
                    var currentRowItem = "$" + key + "." + column.ColumnName + "$";
                    if (!variables.ContainsKey(currentRowItem))
                    {
                        var result = actionResults[key].Data.Rows[currentRow][column.ColumnName];
                        variables.Add(currentRowItem, GetCellDataString(result));
                    }
                }
            }

            return variables;
        }

        /// <summary>
        /// Evaluate the supplied dataObject, and return a string that conforms to our
        /// supported dateTime string, that can then be sent to SQL for processing.
        ///
        /// If the dataObject is not a dateTime value, return the ToString() value
        /// </summary>
        /// <param name="dataObject"></param>
        private static string GetCellDataString(object dataObject)
        {
            if (!(dataObject is DateTime dataObjectDateTime))
            {
                // A DBNull cell comes back as the empty string through its ToString.
                return dataObject.ToString();
            }

            // Local times are converted to UTC so the text always ends in Z, for example
            // 2024-03-09T14:05:00.000Z.
            dataObjectDateTime = dataObjectDateTime.ToUniversalTime();
            return dataObjectDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        }

        /// <summary>
        /// Search for $....$ variables in the supplied string, and replace them with their related values
        /// </summary>
        /// <param name="actionResults"></param>
        /// <param name="data">a $Variable.Name$ string that is a place holder to a value that the agent previously retrieved in the logic.</param>
        public static string ProcessVariables(Dictionary<string, IActionResult> actionResults, string data)
        {
            // The check ignores case but Replace does not, so only the exact lowercase
            // "$failureresulttext$" is substituted. Only the first failed result's text is used.
            if (!string.IsNullOrEmpty(data) && data.ToLower().Contains("$failureresulttext$"))
            {
                string failureResultText = string.Empty;
                if (actionResults.Any(a => !a.Value.Success))
                {
                    failureResultText = actionResults.First(a => !a.Value.Success).Value.ResultText;
                }

                data = data.Replace("$failureresulttext$", failureResultText);
            }

            if (string.IsNullOrEmpty(data) || data.Contains("$") == false)
            {
                return data;
            }

            MatchCollection dataVariableMatches = DataVariablePattern.Matches(data);
            foreach (var dataVariableMatch in dataVariableMatches)
            {
                var dataVariableName = dataVariableMatch.ToString();
                // "$#sqldata#Step1.Name$" gives action "#sqldata#Step1" and column "Name"; the
                // prefix is stripped below and quotes in the value are doubled for use inside an
                // SQL literal.
                var actionName = dataVariableName.Trim('$').Split('.')[0];
                var variableIndex = dataVariableName.IndexOf('.');
                var columnToRetrieve = dataVariableName.Substring(variableIndex + 1,
                    dataVariableName.Length - (variableIndex + 2));

                bool sqlData = actionName.StartsWith("#sqldata#");
                if (sqlData)
                {
                    actionName = actionName.Substring("#sqldata#".Length);
                }

                // Tokens naming an unknown action stay in the text unchanged, unlike an unknown
                // column, which becomes empty.
                if (!actionResults.ContainsKey(actionName))
                {
                    continue;
                }

                DataTable dataTable = actionResults[actionName].Data;
                string actualData = string.Empty;
                if (dataTable != null && dataTable.Rows.Count > 0 && dataTable.Columns.Contains(columnToRetrieve))
                {
                    // Use the first row's value for the column
                    actualData = dataTable.Rows[0][columnToRetrieve] == null ? "" : dataTable.Rows[0][columnToRetrieve].ToString();
                }

                if (sqlData)
                {
                    actualData = actualData.Replace("'", "''");
                }

                data = data.Replace(dataVariableName, actualData);
            }

            return data;
        }

        /// <summary>
        /// Searches for $...$ variables and replaces them.  Extends the original process variables by supporting
        /// processing of an optional format, given how treatment may be different for processing a URL string.  Example
        /// of a different treatment; if the eventual data display style will be supplied to JSON, when a variable substitution
        /// is an HTML template, we will optionally escape the HTML.
        /// </summary>
        /// <param name="taskData">Task-level information, including actionresults</param>
        /// <param name="data">data value containing any placeholder variables</param>
        /// <param name="config">Configuration data, including additional possible placeholders</param>
        /// <param name="format">Optional "string format" that is eventually used to display the data.
        /// User this when you also need to conditionally escape placeholderMatches in the "data" string
        /// that may be special characters for the supplied format.</param>
        public static string ProcessVariables(ITaskData taskData, string data, IConfigSettings config, string format = "")
        {
            // Null task or config data gives empty strings for these tokens, not an exception.
            var variableLookups = new Dictionary<string, string>()
            {
                {"$taskId$", taskData?.Task?.Id ?? ""},
                {"$configId$", config?.Id ?? ""},
                {"$apiusername$", config?.ApiUsername ?? ""}
            };
            return ProcessVariables(taskData?.ActionResults, data, variableLookups, format);
        }

        /// <summary>
        /// Searches for $...$ variables and replaces them.  Extends the original process variables by supporting
        /// processing of an optional format, given how treatment may be different for processing a URL string.  Example
        /// of a different treatment; if the eventual data display style will be supplied to JSON, when a variable substitution
        /// is an HTML template, we will optionally escape the HTML.
        /// </summary>
        /// <param name="actionResults">Action results of the task</param>
        /// <param name="data">data value containing any placeholder variables</param>
        /// <param name="format">Optional "string format" that is eventually used to display the data.
        /// User this when you also need to conditionally escape placeholderMatches in the "data" string
        /// that may be special characters for the supplied format.</param>
        /// <param name="variableLookups">optional dictionary of other known variable names to replace during this process.
        /// useful to append to the system variable processing and increase more defined tokens</param>
        public static string ProcessVariables(Dictionary<string, IActionResult> actionResults, string data,
            Dictionary<string, string> variableLookups = null, string format = "")
        {
            // fallback in case all the dictionary values have not been known and supplied by callers.
            variableLookups = CreateSysVariables(actionResults, variableLookups);

            // if a format is known, find out if we need to encode certain variable with unsafe values that we don't
            // mind and don't want to break the data format output
            EncodeValuesOnFormat(variableLookups, format);

            // Do replacement of system variables, such as $failedActionId$, applying the format if we have variables
            // that need special conversion to be safe (and wont break the data)
            data = ReplaceSysVariables(data, variableLookups);

            // Now do replacement of *DataVariables*, such as $startdate.started$ tokens.
            data = ReplaceFieldVariables(actionResults, data, format);

            return data;
        }

        private static void EncodeValuesOnFormat(Dictionary<string, string> variableLookups, string format)
        {
            // loop through the results, and make special encoding changes to the dictionary values based on the format.
            var keys = new List<string>(variableLookups.Keys);
            foreach (var key in keys)
            {
                variableLookups[key] = EncodeValueOnFormat(format, variableLookups[key]);
            }
        }

        private static string EncodeValueOnFormat(string format, string queryStringData)
        {
            // When the data is JSON, escape the value for use inside a JavaScript string
            if (format == "application/json")
            {
                queryStringData = HttpUtility.JavaScriptStringEncode(queryStringData);
            }

            return queryStringData;
        }

        // Special replacement method that replaces all $Action.Column$ data column strings with their related values, from
        // the action-result DataTable columns.  This goes along with the "named action results" like $failedActionId$
        private static string ReplaceFieldVariables(Dictionary<string, IActionResult> actionResults, string data, string format = "")
        {
            if (string.IsNullOrEmpty(data) || data.Contains("$") == false)
            {
                return data;
            }

            MatchCollection dataVariableMatches = DataVariablePattern.Matches(data);
            foreach (var dataVariableMatch in dataVariableMatches)
            {
                var dataVariableName = dataVariableMatch.ToString();
                var actionName = dataVariableName.Trim('$').Split('.')[0];
                var variableIndex = dataVariableName.IndexOf('.');
                var columnToRetrieve = dataVariableName.Substring(variableIndex + 1,
                    dataVariableName.Length - (variableIndex + 2));

                if (!actionResults.ContainsKey(actionName))
                {
                    continue;
                }

                DataTable dataTable = actionResults[actionName].Data;
                string actualData = string.Empty;
                if (dataTable != null && dataTable.Rows.Count > 0 && dataTable.Columns.Contains(columnToRetrieve))
                {
                    // Use the first row's value for the column
                    actualData = dataTable.Rows[0][columnToRetrieve] == null ? "" : dataTable.Rows[0][columnToRetrieve].ToString();
                    // Column values are encoded for the caller's format, as the system variables are.
                    actualData = EncodeValueOnFormat(format, actualData);
                }

                data = data.Replace(dataVariableName, actualData);
            }

            return data;
        }

        private static Dictionary<string, string> CreateSysVariables(
            Dictionary<string, IActionResult> actionResults,
            Dictionary<string, string> variableLookups)
        {
            variableLookups = variableLookups ?? new Dictionary<string, string>();

            // find the first action with a failed status, if any exist
            var firstFailed = actionResults?.FirstOrDefault(x => x.Value.Success == false);

            // Add throws if the caller's dictionary already holds one of these keys, and the
            // caller's dictionary is modified in place.
            variableLookups.Add("$failedActionId$", firstFailed?.Value?.Action?.Id ?? "");
            variableLookups.Add("$failedActionType$", firstFailed?.Value?.Action?.GetType().Name ?? "");
            variableLookups.Add("$failedActionText$", firstFailed?.Value?.ResultText ?? "");

            variableLookups.Add("$version$", Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString());

            return variableLookups;
        }

        private static readonly Regex SysVariablePattern =
            new Regex(@"\$[^\$\.\s]{1,100}\$", RegexOptions.IgnoreCase);

        /// <summary>
        /// SYSTEM variables (those starting with $failed* $task* $config*) are replaced
        /// </summary>
        /// <param name="data"></param>
        /// <param name="keyValues">extensions of Key-Value to look up and replace</param>
        private static string ReplaceSysVariables(string data, Dictionary<string, string> keyValues)
        {
            // scan for and replace any canned information, $Failed*$; other matches, such as the
            // "$/$" between two field variables, stay as written
            return SysVariablePattern.Replace(data, regexMatch =>
            {
                keyValues.TryGetValue(regexMatch.Value, out var retValue);
                return retValue ?? regexMatch.Value;
            });
        }
    }
}
