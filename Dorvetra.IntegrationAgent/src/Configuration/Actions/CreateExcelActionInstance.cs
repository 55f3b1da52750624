/*
 * Builds an Excel report from the data table of an earlier query result and writes it to an output
 * file. Run expands variables in the template path and file name and checks that the query id
 * names an existing result. GenerateTempFile then picks the save format and output path. Run opens
 * the output stream, plus the template stream when there is one, and SaveWorkbook passes the query
 * data to GenerateReport and saves the workbook. GenerateReport first creates a workbook holding a
 * sheet with a fixed title, then fills that sheet with a bold header row, the data rows, a filter
 * and a frozen top row.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Aspose.Cells;
using Aspose.Cells.Properties;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    public class CreateExcelActionInstance : IActionInstance
    {
        /// <summary>
        /// Maximum size of a cell in Excel 2007, 97, and later.
        /// </summary>
        /// <remarks>
        /// Cells are limited to 32,767 characters in all versions of Excel up to and including Excel 2019
        ///</remarks>
        private const int EXCEL_2007_MAX_CELL_SIZE = 32767;

        private readonly IConfigSettings _config;
        private readonly ITaskData _taskData;
        private readonly CreateExcelAction _action;
        /// <summary>
        /// Stays a failure result until Run replaces it through SetResult, so Result read before
        /// Run reports that the action has not run.
        /// </summary>
        private IActionResult _result = new ActionResult() { Success = false, ResultText = "CreateExcelAction not run!" };

        #region IActionInstance Properties

        public IActionResult Result => _result;

        #endregion

        public CreateExcelActionInstance(IConfigSettings config, ITaskData taskData, CreateExcelAction action)
        {
            _config = config;
            _taskData = taskData;
            _action = action;
        }

        public Workbook GenerateReport(DataTable dataTable, Stream template = null)
        {

            new Aspose.Cells.License().SetLicense("Aspose.Total.lic");

            
                const string title = "Dorvetra Live data";
                // CreateWorkbook must run first: LoadDataToWorkbook looks the sheet up by this
                // same title and expects it to exist.
                var workbook = CreateWorkbook(template, title);
                LoadDataToWorkbook(dataTable, template, title, workbook);

                return workbook;
        }

        /// <summary>
        /// The data table passed in is changed in place by the truncation below, so the caller's
        /// table, such as a stored action result, loses any text past the cell limit.
        /// </summary>
        private static void LoadDataToWorkbook(DataTable dataTable, Stream template, string title, Workbook workbook)
        {
            
                var workSheet = workbook.Worksheets[title];

                TruncateLargeCells(dataTable, EXCEL_2007_MAX_CELL_SIZE);

                // Imports every row and column starting at the top-left cell, without a header
                // row; date values are written with the pattern built by ExcelDateFormat.
                workSheet.Cells.ImportDataTable(dataTable, false, 0, 0, dataTable.Rows.Count, dataTable.Columns.Count, false, ExcelDateFormat());

                // Shifts the imported data down one row so that row 0 is free for headers; with 3
                // data rows the data then sits in rows 1 to 3, which is the range the inner loop
                // walks.
                workSheet.Cells.InsertRow(0);
                int columnIndex = 0;
                foreach (DataColumn col in dataTable.Columns)
                {
                    // Caption falls back to ColumnName when no caption is set, so headers show
                    // column names unless the query gave captions.
                    workSheet.Cells[0, columnIndex].PutValue(col.Caption);

                    // Set the heading row (first row) as bold.
                    var headingStyle = new Style();
                    headingStyle.Font.IsBold = true;
                    workSheet.Cells[0, columnIndex].SetStyle(headingStyle);

                    for (var currentTableRowIndex = 1; currentTableRowIndex <= dataTable.Rows.Count; currentTableRowIndex++)
                    {
                        var cell = workSheet.Cells[currentTableRowIndex, columnIndex];
                        // Only text made of ASCII digits is converted: "12345" is written again as
                        // a number, while "", "-5", "1.5" and "12 3" stay as text.
                        if (IsDigitsOnly(cell.StringValue))
                        {
                            var cellStyle = cell.GetStyle();
                            cellStyle.Number = 1;
                            cell.SetStyle(cellStyle);
                            cell.PutValue(cell.StringValue, true);
                        }
                    }

                    columnIndex++;
                }

                // The filter covers the header row from the first column to the last; with 4
                // columns that is columns 0 to 3.
                workSheet.AutoFilter.SetRange(0, 0, dataTable.Columns.Count - 1);
                // Freezes one row and no columns, so the header row stays visible while scrolling.
                workSheet.FreezePanes(1, 0, 1, 0);

                if (template == null)
                {
                    // if we don't have a template, we need to adjust the column width explicitly
                    for (int i = 0; i < workbook.Worksheets.Count; i++)
                    {
                        workbook.Worksheets[title].AutoFitColumns();
                    }
                }
                else
                {
                    // if a template is used, adjust row height, because some columns might depend on header styling (ex. width)
                    workbook.Worksheets[title].AutoFitRows();
                }

            
          
        }

        /// <summary>
        /// With a template, its sheets are kept and the titled sheet is added only when the
        /// template lacks one, so a template can supply a preformatted sheet with that name.
        /// Without a template, the default sheets are removed and the titled sheet is the only one.
        /// </summary>
        private static Workbook CreateWorkbook(Stream template, string title)
        {
            var workbook = template != null
                ? new Workbook(template)
                : new Workbook();

            // Setup metadata in the excelfile.
            BuiltInDocumentPropertyCollection workbookProperties = workbook.BuiltInDocumentProperties;
            workbookProperties["title"].Value = title;
            // Records the version of the executing assembly in the document comments.
            workbookProperties["comments"].Value = $"Build number:{Assembly.GetExecutingAssembly().GetName().Version}";
            workbookProperties["company"].Value = "Dorvetra AB";

            if (template == null)
            {
                // Remove the default empty sheets, if we are not using a custom template.
                while (workbook.Worksheets.Count > 0)
                {
                    workbook.Worksheets.RemoveAt(0);
                }
            }

            // The name lookup returns null when no sheet has this title, and that null decides
            // whether the sheet is added.
            if (workbook.Worksheets[title] == null)
            {
                workbook.Worksheets.Add(title);
            }

            return workbook;
        }

        /// <summary>
        /// Exceptions raised while picking the file format or opening files, such as an extension
        /// mismatch, leave Run uncaught rather than becoming a failed result, and _result keeps its
        /// earlier value.
        /// </summary>
        public IActionResult Run()
        {
            var template = _action.Template;
            if (!string.IsNullOrEmpty(template))
            {
                // Placeholders in the template path and file name are filled from earlier action
                // results before they are used as paths.
                template = VariableHelper.ProcessVariables(_taskData.ActionResults, template);
            }

            var filename = _action.FileName;
            if (!string.IsNullOrEmpty(filename))
            {
                filename = VariableHelper.ProcessVariables(_taskData.ActionResults, filename);
            }

            string queryId = _action.QueryId;
            // A missing or unknown query id ends the run with a failure result before any output
            // file is created.
            if (string.IsNullOrEmpty(queryId) || !_taskData.ActionResults.ContainsKey(queryId))
            {
                return SetResult(new ActionResult()
                {
                    Success = false,
                    ResultText = $"The CreateExcelAction action requires an existing query id to run!",
                    Data = null
                });
            }

            var outputFolder = _action.OutputFolder;
            (SaveFormat saveFormat, string resultFile) = GenerateTempFile(template, filename, outputFolder);

            {
                // FileMode.Create replaces any existing file at the path. The output file is
                // created before the template is opened, so it already exists, possibly empty, if
                // the template cannot be read or generation fails.
                using (var outputStream = new FileStream(resultFile, FileMode.Create))
                {
                    // With no template the stream is null, and GenerateReport then builds a blank
                    // workbook.
                    using (var templateStream = !string.IsNullOrEmpty(template) ? new FileStream(template, FileMode.Open, FileAccess.Read) : null)
                    {
                        SaveWorkbook(saveFormat, outputStream, templateStream);
                    }
                }
            }

            return SetResult(new ActionResult()
            {
                Success = true,
                ResultText = !string.IsNullOrEmpty(template)
                    ? $"Created Excel Report from template!\n\tQueryId: {queryId}\n\tTemplate: {template}\n\tOutput: {resultFile}"
                    : $"Created Excel Report!\n\tQueryId: {queryId}\n\tOutput: {resultFile}",
                Data = CreateFileNameDataTable(resultFile)
            });
        }

        /// <summary>
        /// The template's extension decides the format, and a given file name must map to the same
        /// format: template "r.xlsm" with file name "out.xlsx" throws. With neither given, the
        /// format is Xlsx.
        /// </summary>
        private SaveFormat GetSaveFormatFromInput(string template, string filename)
        {
            if (!string.IsNullOrEmpty(template))
            {
                var saveFormatFromFile = GetSaveFormatFromFile(template);

                if (!string.IsNullOrEmpty(filename) && saveFormatFromFile != GetSaveFormatFromFile(filename))
                {
                    throw new CreateExcelActionInvalidFileNameException($"Extension ({saveFormatFromFile}) does not match!" +
                            $"\n\t Template filename: {Path.GetFileName(template)}" +
                            $"\n\t Output filename: {filename}");
                }

                return saveFormatFromFile;
            }

            if (!string.IsNullOrEmpty(filename))
            {
                return GetSaveFormatFromFile(filename);
            }
            else // if filename and template path are both missing - default to .xlsx
            {
                return SaveFormat.Xlsx;
            }

        }

        /// <summary>
        /// The file name's extension must equal the chosen extension exactly, so only a matching
        /// name is passed to the custom-name path. Without a file name, a path is generated from
        /// the extension and the output folder.
        /// </summary>
        public (SaveFormat saveFormat, string resultFile) GenerateTempFile(string template, string filename = null, string outputFolder = null)
        {
            var saveFormat = GetSaveFormatFromInput(template, filename);
            var extension = GetExtensionFromSaveFormat(saveFormat);

            string resultFile;

            if (!string.IsNullOrEmpty(filename))
            {
                if (Path.GetExtension(filename) != extension)
                {
                    throw new CreateExcelActionInvalidFileNameException($"Extension ({extension}) does not match!" +
                                $"\n\t Template filename: {Path.GetFileName(template)}" +
                                $"\n\t Output filename: {filename}");
                }

                resultFile = TempFileManager.Instance.GetTempFilePathWithCustomName(filename, outputFolder);
            }
            else
            {

                resultFile = TempFileManager.Instance.GetTempFilePath(extension, outputFolder);
            }
            return (saveFormat, resultFile);
        }

        /// <summary>
        /// Create a datatable with output filename
        /// </summary>
        /// <param name="outputFilename"></param>
        /// <returns></returns>
        private DataTable CreateFileNameDataTable(string outputFilename)
        {
            DataTable dataTable = new DataTable()
            {
                Columns =
                {
                    new DataColumn("excelReport", typeof(string)),
                }
            };

            dataTable.Rows.Add(dataTable.NewRow());

            dataTable.Rows[0]["excelReport"] = outputFilename;

            return dataTable;
        }

        /// <summary>
        /// The comparison is case-sensitive, so "Out.XLSX" throws as unsupported. A name with no
        /// extension gives "", which also throws, while a null name gives Xlsx.
        /// </summary>
        private SaveFormat GetSaveFormatFromFile(string filename)
        {
            if (filename != null)
            {
                var extension = Path.GetExtension(filename);
                switch (extension)
                {
                    case ".xlsx":
                        return SaveFormat.Xlsx;
                    case ".xlsm":
                        return SaveFormat.Xlsm;
                    case ".xls":
                        return SaveFormat.Excel97To2003;
                    default:
                        throw new CreateExcelActionInvalidFileNameException($"'{filename}' has an unsupported extension: {extension}");
                }
            }
            else // if filename is missing - default to .xlsx
            {
                return SaveFormat.Xlsx;
            }
        }

        /// <summary>
        /// Reverses GetSaveFormatFromFile for the three supported formats; any other format throws.
        /// </summary>
        private string GetExtensionFromSaveFormat(SaveFormat saveFormat)
        {
            switch (saveFormat)
            {
                // we do not support other fileformat (ex. xlsb)
                case SaveFormat.Xlsx:
                    return ".xlsx";
                case SaveFormat.Xlsm:
                    return ".xlsm";
                case SaveFormat.Excel97To2003:
                    return ".xls";
                default:
                    throw new CreateExcelActionInvalidFileNameException($"The saveformat '{saveFormat}' is not supported by <{CreateExcelAction.XML_NODE_NAME}>");
            }
        }

        /// <summary>
        /// Combines the current thread's short date and short time patterns. TrimEnd removes any
        /// trailing run of spaces and 't' characters, so for en-US "M/d/yyyy" and "h:mm tt" give
        /// "M/d/yyyy h:mm". The result therefore depends on the culture of the thread that runs the
        /// action.
        /// </summary>
        private static string ExcelDateFormat()
        {
            return Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                   Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortTimePattern.TrimEnd(" tt".ToCharArray());
        }

        private static bool IsDigitsOnly(string str)
        {
            // Null or empty text is never treated as digits, so empty cells keep their text form.
            return !string.IsNullOrEmpty(str) && str.All(c => c >= '0' && c <= '9');
        }

        private void SaveWorkbook(SaveFormat saveFormat, FileStream outputStream, FileStream templateStream)
        {
            // Run has already checked that this query id exists in the action results.
            var queryData = _taskData.ActionResults[_action.QueryId].Data;

            Workbook workbook = GenerateReport(queryData, templateStream);
            workbook.Save(outputStream, saveFormat);
        }

        private IActionResult SetResult(IActionResult result)
        {
            _result = result;
            return _result;
        }

        /// <summary>
        /// ItemArray returns a copy of the row values, so edited values take effect only when
        /// written back, and rows are written back only when something changed. For example, a
        /// 40,000-character string keeps its first 32,767 characters.
        /// </summary>
        private static void TruncateLargeCells(DataTable table, int size)
        {
            foreach (DataRow row in table.Rows)
            {
                bool changed = false;
                var cells = row.ItemArray;
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i] is string valAsString && valAsString.Length > EXCEL_2007_MAX_CELL_SIZE)
                    {
                        cells[i] = valAsString.Substring(0, size);
                        changed = true;
                    }
                }
                if (changed)
                {
                    row.ItemArray = cells;
                }
            }
        }
    }
}
