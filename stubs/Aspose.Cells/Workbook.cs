// Stands in for Aspose.Cells.Workbook from the paid Aspose.Cells library: the sheets are kept
// here and handed on to NPOI when the workbook is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Cells.Properties;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    public class Workbook
    {
        private readonly IWorkbook _template;

        /// <summary>A new workbook holds one empty sheet.</summary>
        public Workbook()
        {
            Worksheets.Add("Sheet1");
        }

        /// <summary>
        /// Opens an xls, xlsx or xlsm template; Save writes into it and keeps what it holds.
        /// </summary>
        public Workbook(Stream stream)
        {
            // Only the sheet names are read from the template, so the cells start empty here. With
            // Aspose.Cells, the template's cell values and styles can be read through Cells.
            _template = WorkbookFactory.Create(stream);
            for (int i = 0; i < _template.NumberOfSheets; i++)
                Worksheets.Add(_template.GetSheetName(i));
        }

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public BuiltInDocumentPropertyCollection BuiltInDocumentProperties { get; } = new BuiltInDocumentPropertyCollection();

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            // With a template, the workbook is written in the template's own format and saveFormat
            // is ignored. Aspose.Cells converts to the requested format.
            var book = _template ?? (saveFormat == SaveFormat.Excel97To2003
                ? new HSSFWorkbook()
                : (IWorkbook)new XSSFWorkbook(saveFormat == SaveFormat.Xlsm ? XSSFWorkbookType.XLSM : XSSFWorkbookType.XLSX));
            var styles = new Dictionary<string, ICellStyle>();
            foreach (var worksheet in Worksheets.Items)
            {
                var sheet = book.GetSheet(worksheet.Name) ?? book.CreateSheet(worksheet.Name);
                foreach (var item in worksheet.Cells.Items)
                {
                    var row = sheet.GetRow(item.Key.Row) ?? sheet.CreateRow(item.Key.Row);
                    var cell = row.GetCell(item.Key.Column) ?? row.CreateCell(item.Key.Column);
                    var value = item.Value.Value;
                    var code = Convert.GetTypeCode(value);
                    if (code == TypeCode.DateTime)
                        cell.SetCellValue((DateTime)value);
                    else if (code == TypeCode.Boolean)
                        cell.SetCellValue((bool)value);
                    else if (code >= TypeCode.SByte && code <= TypeCode.Decimal)
                        cell.SetCellValue(Convert.ToDouble(value));
                    else if (value != null)
                        cell.SetCellValue(Convert.ToString(value));

                    var style = item.Value.Style;
                    var format = style.Number != 0 ? style.Number.ToString() : code == TypeCode.DateTime ? worksheet.Cells.DateFormat : null;
                    if (style.Font.IsBold || format != null)
                        cell.CellStyle = GetCellStyle(book, styles, style.Font.IsBold, format);
                }

                if (worksheet.AutoFilter.Range != null)
                    sheet.SetAutoFilter(worksheet.AutoFilter.Range);
                if (worksheet.Freeze != null)
                    sheet.CreateFreezePane(worksheet.Freeze[3], worksheet.Freeze[2], worksheet.Freeze[1], worksheet.Freeze[0]);
                for (int column = 0; worksheet.FitColumns && column <= worksheet.Cells.Items.Keys.Select(key => key.Column).DefaultIfEmpty(-1).Max(); column++)
                    sheet.AutoSizeColumn(column);
                for (var rows = sheet.GetRowEnumerator(); worksheet.FitRows && rows.MoveNext();)
                    ((IRow)rows.Current).Height = -1;
            }

            WriteProperties(book);
            book.Write(stream, true);
        }

        /// <summary>
        /// One style per bold and format pair; a number format is a built-in index, any other
        /// text a format of its own.
        /// </summary>
        private static ICellStyle GetCellStyle(IWorkbook book, Dictionary<string, ICellStyle> styles, bool bold, string format)
        {
            var key = bold + "|" + format;
            if (styles.TryGetValue(key, out var cellStyle))
                return cellStyle;

            cellStyle = book.CreateCellStyle();
            if (bold)
            {
                var font = book.CreateFont();
                font.IsBold = true;
                cellStyle.SetFont(font);
            }
            if (format != null)
                cellStyle.DataFormat = short.TryParse(format, out var index) ? index : book.CreateDataFormat().GetFormat(format);
            return styles[key] = cellStyle;
        }

        /// <summary>
        /// Only the title, comments and company properties are written, and every other built-in
        /// property that is set is dropped. Aspose.Cells saves all of them.
        /// </summary>
        private void WriteProperties(IWorkbook book)
        {
            string Text(string name) => BuiltInDocumentProperties.Items.TryGetValue(name, out var property) ? Convert.ToString(property.Value) : null;

            if (book is XSSFWorkbook xssf)
            {
                var properties = xssf.GetProperties();
                properties.CoreProperties.Title = Text("title");
                properties.CoreProperties.Description = Text("comments");
                properties.ExtendedProperties.GetUnderlyingProperties().Company = Text("company");
            }
            else if (book is HSSFWorkbook hssf)
            {
                hssf.CreateInformationProperties();
                hssf.SummaryInformation.Title = Text("title");
                hssf.SummaryInformation.Comments = Text("comments");
                hssf.DocumentSummaryInformation.Company = Text("company");
            }
        }
    }
}
