/*
 * Pivots a key/value table produced by an earlier action into one row per segment. Run finds the
 * DataTable stored under QueryId in the task's ActionResults. ExtractColumns builds the target
 * columns: the segmentation column first, then one column for each distinct key value.
 * CreatePivotedTable then fills one row for each distinct segmentation value, writing each source
 * row's value into the column named by its key. Result is null until Run is called, and after that
 * it holds the last ActionResult Run returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotDataFormAction
{
    public class PivotDataFormActionInstance : IActionInstance
    {
        private readonly IConfigSettings _config;
        private readonly ITaskData _taskData;
        private readonly Settings _settings;
        private IActionResult _result;

        /// <summary>
        /// A value type, so the constructor stores its own copy, and later changes to the caller's
        /// Settings do not reach _settings.
        /// </summary>
        public struct Settings
        {
            public static Settings Default()
            {
                return new Settings
                {
                    KeyColumnIdentifier = "dataIdFieldId",
                    ValueColumnIdentifier = "value",
                    SegmentationColumnIdentifier = "instanceId"
                };
            }

            public string KeyColumnIdentifier { get; set; }
            public string ValueColumnIdentifier { get; set; }
            public string SegmentationColumnIdentifier { get; set; }
            public string QueryId { get; set; }
            public string Id { get; set; }
        }

        public PivotDataFormActionInstance(IConfigSettings config, ITaskData taskData, Settings pivotActionInstanceSettings)
        {
            _config = config;
            _taskData = taskData;
            _settings = pivotActionInstanceSettings;
        }

        public IActionResult Run()
        {
            // Null and empty are both rejected here, before the task data is read.
            if (string.IsNullOrEmpty(_settings.QueryId))
            {
                _result = new ActionResult { Success = false, ResultText = "The pivot action requires a valid queryid, queryId was " + _settings.QueryId, Data = null };
                return _result;
            }

            // If the key is missing, Run returns a failure result instead of throwing, and Data is
            // null.
            if (!_taskData.ActionResults.ContainsKey(_settings.QueryId))
            {
                _result = new ActionResult { Success = false, ResultText = "The pivot action requires an action result for queryid " + _settings.QueryId + " but none was found", Data = null };
                return _result;
            }

            var dataToTransform = _taskData.ActionResults[_settings.QueryId].Data;

            var targetColumns = ExtractColumns(dataToTransform);

            var pivotedTable = CreatePivotedTable(dataToTransform, targetColumns);

            _result = new ActionResult { Success = true, ResultText = $"Pivot action \"{_settings.QueryId}\" successful\".", Data = pivotedTable };

            return _result;
        }

        /// <summary>
        /// Example: the source rows (instanceId, dataIdFieldId, value) (A, x, 1), (A, y, 2) and (B,
        /// x, 3) give the columns instanceId, x and y, and the rows (A, 1, 2) and (B, 3, DBNull).
        /// </summary>
        private DataTable CreatePivotedTable(DataTable sourceTable, List<DataColumn> targetColumns)
        {
            var pivotTable = CreateTargetTableWithColumns(targetColumns);

            var uniqueSegmentIdentifiers = GetAllUniqueSegmentIdentifiers(sourceTable);

            foreach (var segment in uniqueSegmentIdentifiers)
            {
                var rowsInTheSameSegment = GetAllRowsInTheSameSegment(sourceTable, segment);
                // Any column that the segment has no key for is left as DBNull in the new row.
                var segmentedRow = pivotTable.NewRow();
                PopulateSegmentIdentifierColumnInTargetRow(segment, segmentedRow);

                // If a key appears twice in one segment, the later row in Select order overwrites
                // the earlier value.
                PopulateTargetRowWithValues(rowsInTheSameSegment, segmentedRow);

                pivotTable.Rows.Add(segmentedRow);
            }

            return pivotTable;
        }

        private DataTable CreateTargetTableWithColumns(List<DataColumn> targetColumns)
        {
            // The table is named after the action's Id, which is null when the id attribute was
            // not given.
            var pivotTable = new DataTable { TableName = _settings.Id };
            // A key value that equals the segmentation column name would add a second column with
            // the same name, and the collection throws DuplicateNameException.
            pivotTable.Columns.AddRange(targetColumns.ToArray());
            return pivotTable;
        }

        private void PopulateSegmentIdentifierColumnInTargetRow(string segmentIdentifier, DataRow targetRow)
        {
            targetRow[_settings.SegmentationColumnIdentifier] = segmentIdentifier;
        }

        private IEnumerable<string> GetAllUniqueSegmentIdentifiers(DataTable dataToTransform)
        {
            // ToTable(true, ...) already removes duplicates. Field<string> needs the segmentation
            // column to hold strings, and it returns null for a DBNull cell.
            return
                new DataView(dataToTransform).ToTable(true, _settings.SegmentationColumnIdentifier)
                                                .AsEnumerable()
                                                .Select(row => row.Field<string>(_settings.SegmentationColumnIdentifier))
                                                .Distinct();
        }

        private DataRow[] GetAllRowsInTheSameSegment(DataTable dataToTransform, string segmentId)
        {
            // Apostrophes are doubled so the value stays inside the quoted literal, for example
            // O'Neil becomes 'O''Neil'. A null segment turns into the literal '', so the filter
            // matches only empty strings.
            return dataToTransform.Select(_settings.SegmentationColumnIdentifier + " = " + "'" + segmentId?.Replace("'", "''") + "'");
        }

        private void PopulateTargetRowWithValues(DataRow[] rowsInSegment, DataRow segmentedRow)
        {
            foreach (DataRow rowInSegment in rowsInSegment)
            {
                // Every key read here already exists as a column, because ExtractColumns took the
                // keys from the same source table.
                var columnName = rowInSegment[_settings.KeyColumnIdentifier].ToString();
                // The value is stored as text, which matches the default string type of the
                // pivoted columns.
                var columnValue = rowInSegment[_settings.ValueColumnIdentifier].ToString();
                segmentedRow[columnName] = columnValue;
            }
        }

        private List<DataColumn> ExtractColumns(DataTable dataToTransform)
        {
            // Distinct key values come out in view order, and that order sets the order of the
            // pivoted columns after the segmentation column.
            var keyColumnTable =
                dataToTransform
                                .DefaultView
                                .ToTable(true, _settings.KeyColumnIdentifier);

            var segmentationIdentifierColumn = GetSegmentationIdentifierColumn();

            var keyColumnRowsAsColumns = GetKeyColumnRowsAsColumns(keyColumnTable);

            return CreateListOfColumns(segmentationIdentifierColumn, keyColumnRowsAsColumns);
        }

        private static List<DataColumn> CreateListOfColumns(DataColumn segmentationIdentifierColumn, List<DataColumn> keyColumnRowsAsColumns)
        {
            var columns = new List<DataColumn>
            {
                segmentationIdentifierColumn
            };
            columns.AddRange(keyColumnRowsAsColumns);
            return columns;
        }

        private List<DataColumn> GetKeyColumnRowsAsColumns(DataTable keyColumnTable)
        {
            var columns = new List<DataColumn>();

            foreach (DataRow row in keyColumnTable.Rows)
            {
                var columnName = row[_settings.KeyColumnIdentifier].ToString();

                // The constructor with only a name gives a column whose data type is string.
                columns.Add(new DataColumn(columnName));
            }

            return columns;
        }

        private DataColumn GetSegmentationIdentifierColumn()
        {
            return new DataColumn(_settings.SegmentationColumnIdentifier);
        }

        public IActionResult Result
        {
            get { return _result; }
        }
    }
}
