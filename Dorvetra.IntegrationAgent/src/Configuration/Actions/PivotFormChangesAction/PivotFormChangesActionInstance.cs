using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction
{
    /// <summary>
    /// Pivots the form change rows of an earlier query result into one row per instance: an
    /// instanceId column, then one column per field, holding the value of its latest change (by Id).
    /// The table is named after the target table, which dumpformchanges writes it to.
    /// </summary>
    public class PivotFormChangesActionInstance : IActionInstance
    {
        private readonly ITaskData _taskData;
        private readonly Settings _settings;
        private IActionResult _result;

        public struct Settings
        {
            public static Settings Default()
            {
                return new Settings
                {
                    PivotFormChangesConfig = new PivotFormChangesConfig()
                };
            }

            public string QueryId { get; set; }
            public string TargetTableName { get; set; }
            public PivotFormChangesConfig PivotFormChangesConfig { get; set; }
            public bool IgnoreApplicationId { get; set; }
        }

        public PivotFormChangesActionInstance(ITaskData taskData, Settings settings)
        {
            _taskData = taskData;
            _settings = settings;
        }

        public IActionResult Run()
        {
            if (string.IsNullOrEmpty(_settings.QueryId) || !_taskData.ActionResults.ContainsKey(_settings.QueryId))
            {
                _result = new ActionResult { Success = false, ResultText = "The pivotformchanges action requires an action result for queryid " + _settings.QueryId + " but none was found", Data = null };
                return _result;
            }

            var changes = _taskData.ActionResults[_settings.QueryId].Data;
            var columns = _settings.PivotFormChangesConfig?.Columns ?? new List<PivotFormChangesColumn>();
            var pivotedTable = new DataTable { TableName = _settings.TargetTableName };
            pivotedTable.Columns.Add("instanceId");
            columns.ForEach(c => pivotedTable.Columns.Add(c.Name));

            var rows = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            // Ordered by Id, the position of a change, so a later change of a field overwrites an earlier one.
            foreach (var change in changes.Select("", "Id"))
            {
                var columnName = GetColumnName(change, columns);
                if (columnName == null)
                {
                    continue;
                }
                if (!pivotedTable.Columns.Contains(columnName))
                {
                    pivotedTable.Columns.Add(columnName);
                }

                var instanceId = change["InstanceId"].ToString();
                if (!rows.TryGetValue(instanceId, out var row))
                {
                    row = rows[instanceId] = pivotedTable.NewRow();
                    row["instanceId"] = instanceId;
                    pivotedTable.Rows.Add(row);
                }
                row[columnName] = change["Value"].ToString();
            }

            _result = new ActionResult { Success = true, ResultText = $"Pivoted {changes.Rows.Count} form changes of \"{_settings.QueryId}\" into {pivotedTable.Rows.Count} rows for \"{_settings.TargetTableName}\".", Data = pivotedTable };
            return _result;
        }

        /// <summary>
        /// The field name when no columns are configured; otherwise the first configured column for
        /// this form and field (and application, unless IgnoreApplicationId), or null to leave it out.
        /// </summary>
        private string GetColumnName(DataRow change, List<PivotFormChangesColumn> columns)
        {
            if (columns.Count == 0)
            {
                return change["DataFormFieldName"].ToString();
            }

            return columns.FirstOrDefault(c =>
                Matches(c.DataFormFieldName, change["DataFormFieldName"]) &&
                (string.IsNullOrEmpty(c.DataFormDataId) || Matches(c.DataFormDataId, change["DataFormDataId"])) &&
                (_settings.IgnoreApplicationId || string.IsNullOrEmpty(c.ApplicationId) || Matches(c.ApplicationId, change["ApplicationId"])))?.Name;
        }

        private static bool Matches(string configured, object value)
        {
            return string.Equals(configured, value.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public IActionResult Result
        {
            get { return _result; }
        }
    }
}
