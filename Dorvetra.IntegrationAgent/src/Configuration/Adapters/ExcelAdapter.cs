/*
 * Reads rows from Excel workbooks (.xls, .xlsx, .xlsm via ExcelDataReader) and CSV files (via
 * CsvHelper) into one DataTable. The source is a single file, every matching file of a folder, or
 * both. Query reads each file, drops fully empty rows, trims it to the requested fields and checks
 * primary key columns. It then merges the file into the result, where the optional distinct and
 * primary key rules apply across all files of that query. After every file has been merged, the
 * files can be moved to a target folder. The two HashSets are shared by every AppendDataTables
 * call within one Query and are reset at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Data;
using System.IO;
using ExcelDataReader;
using CsvHelper;
using CsvHelper.Configuration;
using System.Xml;
using System.Data.SqlClient;
using System.Collections;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class ExcelAdapter : IAdapter
    {
        #region IAdapter Members

        private string _filePath;
        private string _folderPath;
        private string _moveToPath;
        private bool _distinct;
        /// <summary>
        /// Split on commas without trimming, so "Id, Code" yields "Id" and " Code".
        /// </summary>
        private List<string> _primaryKeys;
        private string _delimiter;
        private bool _hasPrimaryKeys;
        /// <summary>
        /// Keys and rows seen so far in one query; each query starts them afresh, since the data
        /// source keeps this adapter for the life of the process.
        /// </summary>
        private HashSet<string> _primaryKeyRows;
        /// <summary>
        /// Concatenated values of rows already added while distinct is on; reset in Query together
        /// with _primaryKeyRows.
        /// </summary>
        private HashSet<string> _distinctRows;

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            // Used only for CSV files; Excel files ignore it.
            _delimiter = ",";
            if (settings.ContainsKey("filepath"))
            {
                _filePath = settings["filepath"];
            }
            if (settings.ContainsKey("folderpath"))
            {
                _folderPath = settings["folderpath"];
            }
            if (settings.ContainsKey("movetopath"))
            {
                _moveToPath = settings["movetopath"];
            }
            if (settings.ContainsKey("delimiter"))
            {
                _delimiter = settings["delimiter"];
            }

            _primaryKeys = new List<string>();
            if (settings.ContainsKey("primarykeys") && !string.IsNullOrEmpty(settings["primarykeys"]))
            {
                _primaryKeys = settings["primarykeys"].Split(',').ToList();
                _primaryKeyRows = new HashSet<string>();
            }

            _hasPrimaryKeys = _primaryKeys.Count > 0;

            if (settings.ContainsKey("distinct"))
            {
                // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws a
                // FormatException for other text such as "yes".
                _distinct = XmlConvert.ToBoolean(settings["distinct"]);
            }
            else
            {
                _distinct = false;
            }
            if (_distinct)
            {
                _distinctRows = new HashSet<string>();
            }
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            DataTable resultTable = null;
            // Resetting here makes uniqueness span all files of this query but not earlier
            // queries.
            _primaryKeyRows = new HashSet<string>();
            _distinctRows = new HashSet<string>();

            List<FileInfo> files = new List<FileInfo>();
            string filepath = !string.IsNullOrEmpty(_filePath) ? _filePath : string.Empty;
            string folderpath = !string.IsNullOrEmpty(_folderPath) ? _folderPath : string.Empty;
            query = query ?? "";

            // "Sheet1|C:\in\a.xlsx" gives sheet "Sheet1" and that file, and the folder is skipped.
            // Only exactly two parts switch the file; "a|b|c" uses "a" as the sheet and keeps the
            // configured paths.
            string[] queryParts = query.Split("|".ToCharArray());
            query = queryParts[0];

            if (queryParts.Length == 2)
            {
                filepath = queryParts[1];
                folderpath = string.Empty;
            }

            if (!string.IsNullOrEmpty(filepath))
            {
                DataTable fileTable = GetFromExcel(filepath, query);
                if (fileTable != null)
                {
                    fileTable = TrimFields(fileTable, fields);
                    ValidatePrimaryKeyFields(fileTable);
                    resultTable = AppendDataTables(resultTable, fileTable);
                    files.Add(new FileInfo(filepath));
                }
            }
            if (!string.IsNullOrEmpty(folderpath))
            {
                var directoryInfo = new DirectoryInfo(folderpath);
                // The filter passes any extension starting with ".xls", such as ".xlsb".
                // GetFromExcel returns null for those, so they are neither read nor moved.
                var excelFilesInfo = directoryInfo.GetFiles("*.*").Where(a => a.Extension.ToLower().StartsWith(".xls") || a.Extension.ToLower() == ".csv").ToList();
                foreach (var excelFileInfo in excelFilesInfo)
                {
                    DataTable fileTable = GetFromExcel(excelFileInfo.FullName, query);
                    if (fileTable != null)
                    {
                        fileTable = TrimFields(fileTable, fields);
                        ValidatePrimaryKeyFields(fileTable);
                        resultTable = AppendDataTables(resultTable, fileTable);
                        files.Add(excelFileInfo);
                    }
                }
            }
            // Files are moved only after all of them were read and merged, so an exception from
            // any file leaves every file in place.
            if (!string.IsNullOrEmpty(_moveToPath))
            {
                foreach (FileInfo file in files)
                {
                    MoveFile(file);
                }
            }

            // When no file was read, the result is an empty table with no columns.
            if (resultTable == null)
            {
                resultTable = new DataTable();
            }

            return resultTable;
        }

        private DataTable GetFromExcel(string filepath, string query)
        {
            if (!File.Exists(filepath))
                throw new ApplicationException("File '" + filepath + "' not found.");

            var fileInfo = new FileInfo(filepath);
            string extension = fileInfo.Extension.ToLower();
            // Other extensions give null, which Query treats as "skip this file".
            if (extension != ".xls" && extension != ".xlsx" && extension != ".xlsm" && extension != ".csv")
            {
                return null;
            }

            DataTable resultTable = new DataTable();
            if (extension.StartsWith(".xls"))
            {
                resultTable = GetExcel(filepath, query, extension);
            }
            else if (extension.StartsWith(".csv"))
            {
                resultTable = GetCsv(filepath);
            }

            // A row is dropped when every cell is DBNull or whitespace. If none remain, Clone
            // keeps the columns with no rows, because CopyToDataTable throws on an empty sequence.
            var nonEmptyRows = resultTable.Rows.Cast<DataRow>().Where(row => !row.ItemArray.All(field => field is DBNull || string.IsNullOrEmpty(field.ToString().Trim()))).ToList();
            resultTable = nonEmptyRows.Count > 0 ? nonEmptyRows.CopyToDataTable() : resultTable.Clone();

            return resultTable;
        }

        private static DataTable GetExcel(string filepath, string query, string extension)
        {
            DataTable resultTable;
            DataSet dataSet = null;
            using (var stream = File.Open(filepath, FileMode.Open, FileAccess.Read))
            {

                IExcelDataReader excelReader = null;
                if (extension == ".xls")
                {
                    excelReader = ExcelReaderFactory.CreateBinaryReader(stream);
                }
                else if (extension == ".xlsx" || extension == ".xlsm")
                {
                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                }
                dataSet = ReadDataSet(excelReader);
            }

            // The sheet name is trimmed. An empty query picks the first sheet, and a name not in
            // the workbook throws an ArgumentException.
            if (!string.IsNullOrEmpty(query))
            {
                query = query.Trim();
            }
            if (dataSet == null)
            {
                throw new ArgumentException(string.Format(@"The Excel file ""{0}"" could not be read. Not all excel files are supported.", filepath));
            }
            if (!string.IsNullOrEmpty(query) && !dataSet.Tables.Contains(query))
            {
                throw new ArgumentException(string.Format(@"The Excel sheet ""{0}"" was not found in the excel file ""{1}""", query, filepath));
            }
            if (string.IsNullOrEmpty(query))
            {
                resultTable = dataSet.Tables[0];
            }
            else
            {
                resultTable = dataSet.Tables[query];
            }
            return resultTable;
        }

        /// <summary>
        /// One table per sheet, named as the sheet, with its first row as the column names.
        /// </summary>
        private static DataSet ReadDataSet(IExcelDataReader excelReader)
        {
            var dataSet = new DataSet();
            do
            {
                // Every sheet gets a table, even an empty one. The continue in the do-while still
                // evaluates NextResult, so the following sheets are read.
                var table = dataSet.Tables.Add(excelReader.Name);
                if (!excelReader.Read())
                    continue;

                for (int i = 0; i < excelReader.FieldCount; i++)
                {
                    var name = Convert.ToString(excelReader.GetValue(i));
                    // Blank or repeated header cells get "Column" plus their 1-based position:
                    // headers "Id", "", "Id" become "Id", "Column2", "Column3".
                    table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? "Column" + (i + 1) : name);
                }
                while (excelReader.Read())
                {
                    var values = new object[table.Columns.Count];
                    // Cells beyond the header width are dropped, and a shorter row leaves its
                    // trailing values unset, so they stay empty in the table.
                    for (int i = 0; i < values.Length && i < excelReader.FieldCount; i++)
                        values[i] = excelReader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
            } while (excelReader.NextResult());
            return dataSet;
        }

        private DataTable GetCsv(string filepath)
        {
            DataTable resultDt = new DataTable();
            // The table name is what the missing column and CSV row error messages show.
            resultDt.TableName = GetTableName(filepath);
            using (var reader = File.OpenText(filepath))
            {
                var csv = new CsvReader(reader, new CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture) { HasHeaderRecord = true, Delimiter = _delimiter });
                SetHeaders(csv, resultDt);
                FillData(csv, resultDt);
            }
            return resultDt;
        }

        private string GetTableName(string path)
        {
            // Only called for .csv paths, so a dot exists; "orders.v2.csv" gives "orders.v2".
            var file = new FileInfo(path).Name;
            // remove extension
            return file.Remove(file.LastIndexOf('.'));
        }

        private void SetHeaders(CsvReader csv, DataTable dt)
        {
            string headerValue;
            int index = 0;
            // The first record is taken as the header, and a column is added for each of its
            // fields until TryGetField finds no more.
            csv.Read();
            while (csv.TryGetField<string>(index, out headerValue))
            {
                dt.Columns.Add(headerValue);
                index++;
            }
        }

        private void FillData(CsvReader csv, DataTable dt)
        {
            // The header counts as row 1, so the reported number is the 1-based record in the
            // file: a failure on the third data record reports row 4.
            int rowNumber = 1;
            try
            {
                while (csv.Read())
                {
                    rowNumber++;
                    DataRow row = dt.NewRow();

                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        // Each data record must supply one field per header column. Any exception
                        // from CsvHelper, such as a missing field, is replaced by an
                        // ApplicationException naming the table and row.
                        row[i] = csv.GetField(i);
                    }

                    dt.Rows.Add(row);
                }
            }
            catch (Exception)
            {
                throw new ApplicationException(string.Format("Error when reading CSV file '{0}' on row {1}", dt.TableName, rowNumber));
            }
        }

        /// <summary>
        /// Null fields keeps every column. Otherwise every requested field must exist or an
        /// ArgumentException is thrown, and all other columns are removed, so an empty list removes
        /// every column.
        /// </summary>
        private DataTable TrimFields(DataTable dt, List<string> fields)
        {
            if (fields == null)
            {
                return dt;
            }

            foreach (string fieldName in fields)
            {
                if (!dt.Columns.Contains(fieldName))
                {
                    throw new ArgumentException(string.Format(@"The Excel file ""{0}"" is missing column ""{1}"".", dt.TableName, fieldName));
                }
            }

            // Columns are collected first because removing them while enumerating dt.Columns would
            // break the enumeration.
            var deleteList = new List<DataColumn>();
            foreach (DataColumn column in dt.Columns)
            {
                if (!fields.Contains(column.ColumnName))
                {
                    deleteList.Add(column);
                }
            }

            foreach (DataColumn deleteColumn in deleteList)
            {
                dt.Columns.Remove(deleteColumn);
            }

            return dt;
        }

        /// <summary>
        /// Runs after TrimFields, so when fields are given, the key columns must be among them as
        /// well.
        /// </summary>
        private void ValidatePrimaryKeyFields(DataTable dt)
        {
            if (_hasPrimaryKeys)
            {
                foreach (string f in _primaryKeys)
                {
                    if (!dt.Columns.Contains(f))
                    {
                        throw new ArgumentException(string.Format(@"The Excel file ""{0}"" is missing primary key column ""{1}"".", dt.TableName, f));
                    }
                }
            }
        }

        private DataTable AppendDataTables(DataTable dt1, DataTable dt2)
        {
            if (dt1 == null)
            {
                // Without distinct or primary keys, the first file's table becomes the result
                // directly. Otherwise an empty copy of its schema is made, so the first file's
                // rows go through the same checks below.
                if (!_distinct && !_hasPrimaryKeys)
                {
                    return dt2;
                }

                dt1 = dt2.Clone();
            }

            // Both column sets must match by name in both directions; their order may differ,
            // since values are copied by column name.
            foreach (DataColumn c in dt1.Columns)
            {
                if (!dt2.Columns.Contains(c.ColumnName))
                {
                    throw new ArgumentException(string.Format(@"The Excel file ""{0}"" is missing column ""{1}"".", dt2.TableName, c.ColumnName));
                }
            }
            foreach (DataColumn c in dt2.Columns)
            {
                if (!dt1.Columns.Contains(c.ColumnName))
                {
                    throw new ArgumentException(string.Format(@"The Excel file ""{0}"" is missing column ""{1}"".", dt1.TableName, c.ColumnName));
                }
            }
            foreach (DataRow dr in dt2.Rows)
            {
                var distinctRow = string.Empty;
                var primaryKeyRow = string.Empty;
                var newRow = dt1.NewRow();
                foreach (DataColumn col in dt2.Columns)
                {
                    if (_distinct)
                    {
                        // Keys join values with a trailing "|", so Id 7 and Code "A" give "7|A|".
                        // Key parts follow dt2's column order, not the order of _primaryKeys.
                        distinctRow += dr[col.ColumnName].ToString() + "|";
                    }

                    if (_hasPrimaryKeys)
                    {
                        if (_primaryKeys.Contains(col.ColumnName))
                        {
                            primaryKeyRow += dr[col.ColumnName].ToString() + "|";
                        }
                    }
                    newRow[col.ColumnName] = dr[col.ColumnName];
                }
                // The key check runs before the distinct check, so an exact duplicate row with
                // primary keys set throws instead of being dropped.
                if (_hasPrimaryKeys)
                {
                    if (_primaryKeyRows.Contains(primaryKeyRow))
                    {
                        throw new ApplicationException(string.Format(@"Data in primary key column(s) ""{0}"" are not unique. Row with data ""{1}"" found more than once.", string.Join(",", _primaryKeys), primaryKeyRow.TrimEnd('|')));
                    }
                    else
                    {
                        _primaryKeyRows.Add(primaryKeyRow);
                    }
                }

                if (_distinct)
                {
                    if (!_distinctRows.Contains(distinctRow))
                    {
                        dt1.Rows.Add(newRow);
                        _distinctRows.Add(distinctRow);
                    }
                }
                else
                {
                    dt1.Rows.Add(newRow);
                }
            }

            return dt1;
        }

        private void MoveFile(FileInfo file)
        {
            if (!string.IsNullOrEmpty(_moveToPath))
            {
                // The target folder must already exist; if it doesn't, the first file throws and
                // none are moved.
                if (!Directory.Exists(_moveToPath))
                {
                    throw new ArgumentException(string.Format("The movetopath \"{0}\" does not exists.", _moveToPath));
                }
                string destFilename = Path.Combine(_moveToPath, file.Name);
                // On a name clash, "a.csv" becomes "a_" plus a millisecond timestamp plus ".csv".
                // If that name exists too, a GUID is appended as well.
                if (File.Exists(destFilename))
                {
                    string extension = Path.GetExtension(destFilename);
                    string destName = destFilename.Substring(0, destFilename.Length - extension.Length);
                    destName = destName + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff");
                    destFilename = destName + extension;
                    if (File.Exists(destFilename))
                    {
                        destName = destName + "_" + Guid.NewGuid().ToString();
                        destFilename = destName + extension;
                    }
                }
                file.MoveTo(destFilename);
            }
        }

        #endregion
    }

}
