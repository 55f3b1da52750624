/*
 * Runs the local data actions end to end and checks the rules they follow. Small action XML is
 * wrapped in a task and deserialized into a Task. Earlier results are seeded from in-memory
 * DataTables, the instance runs, and the test reads back its rows or result text. Each test class
 * instance owns one temp folder and one cache id, and Dispose removes both, so file sources,
 * SQLite dumps and cache entries don't leak between tests. The Excel adapter is called straight
 * through DataSource.Query. The workbook builders of CreateExcelActionInstance are reached by
 * reflection, and the saved file is read back with NPOI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Aspose.Cells;
using Dorvetra.IntegrationAgent.Configuration;
using Dorvetra.IntegrationAgent.Configuration.Actions;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;
using Dorvetra.IntegrationAgent.Extensibility;
using NPOI.XSSF.UserModel;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the local data jobs rest on: filters, joins and unions, the number format, cache
    /// keys, the Excel adapter's column checks and the workbook createexcel builds.
    /// </summary>
    public class LocalRuleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh class instance for each test, so every test gets its own folder.
        /// ApplicationPath is set to it in the constructor, and the file-based data sources point
        /// here.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "jalnerex-rules-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// CacheManager is used through static calls, so a per-test id keeps one test's cache rows
        /// out of another's lookups.
        /// </summary>
        private readonly string _cacheId = "rules" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Tests register their data sources on these settings before calling RunTask. GetInstance
        /// binds the task to this object, so later registrations in the same test are seen too.
        /// </summary>
        private readonly ConfigSettings _settings;

        public LocalRuleTests()
        {
            Directory.CreateDirectory(_folder);
            _settings = new ConfigSettings { ApplicationPath = _folder };
        }

        public void Dispose()
        {
            // The cache is dropped here rather than in each test, so a failed assertion still
            // leaves no entry behind.
            CacheManager.RemoveCache(_cacheId);
            // The delete is recursive because tests create subfolders such as "in" and leave dump
            // files and workbooks.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A table named as the result it stands for; each row is comma-separated.
        /// </summary>
        private static DataTable Table(string name, string columns, params string[] rows)
        {
            // The table name matters: RunTask stores the table as an earlier result under this
            // name, which is how queryid="orders" finds it.
            var table = new DataTable(name);
            // Columns get the default string type, so every cell holds text.
            foreach (var column in columns.Split(','))
                table.Columns.Add(column);
            foreach (var row in rows)
                table.Rows.Add(row.Split(','));
            return table;
        }

        /// <summary>
        /// Runs a task of the given actions, with the tables as earlier results under their names.
        /// </summary>
        private ITaskResult RunTask(string actions, params DataTable[] results)
        {
            // Parse throws on malformed action markup before deserialization starts. The id "t"
            // only satisfies the task element.
            var xml = XDocument.Parse("<task id=\"t\">" + actions + "</task>").ToString();
            Task task;
            using (var reader = XmlReader.Create(new StringReader(xml)))
                task = (Task)new XmlSerializer(typeof(Task)).Deserialize(reader);
            var instance = task.GetInstance(_settings);
            // Each table becomes a successful ActionResult keyed by its TableName, as if an action
            // of that id had already run.
            foreach (var table in results)
                instance.Result.Data.ActionResults[table.TableName] = new ActionResult { Success = true, Data = table };
            // Failing actions come back through Success and ResultText, which is what the error
            // checks below assert on.
            return instance.Run();
        }

        /// <summary>
        /// Each row is joined with commas from ItemArray; DBNull joins as an empty string. A
        /// missing id throws from the dictionary lookup.
        /// </summary>
        private static string[] Rows(ITaskResult result, string id) =>
            result.Data.ActionResults[id].Data.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)).ToArray();

        [Fact]
        public void QueryFiltersQuoteValuesTakeVariablesAndNameMissingFields()
        {
            File.WriteAllText(Path.Combine(_folder, "orders.xml"), "<orders><order><number>1001</number><customer>O'Brien</customer></order>" +
                "<order><number>1002</number><customer>O'Brien</customer></order><order><number>1003</number><customer>Beta</customer></order></orders>");
            _settings.DataSources["orders"] = new DataSource { Id = "orders", Adapter = "xml", Settings = new Dictionary<string, string> { { "uri", Path.Combine(_folder, "orders.xml") } } };

            // The equals value contains an apostrophe, so it must be quoted correctly. The
            // notequals value comes from the seeded skip table. 1001 is excluded by number and
            // 1003 by customer, which leaves only 1002.
            var result = RunTask("<query id=\"q\" datasource=\"orders\" filtered=\"true\"><text>//order</text><filters>" +
                "<equals field=\"customer\">O'Brien</equals><notequals field=\"number\">$skip.number$</notequals></filters></query>",
                Table("skip", "number", "1001"));
            Assert.Equal(new[] { "1002,O'Brien" }, Rows(result, "q"));

            // A filter on a field that none of the XML rows has fails the whole task, and the
            // message names the field.
            result = RunTask("<query id=\"q\" datasource=\"orders\" filtered=\"true\"><text>//order</text><filters>" +
                "<equals field=\"missing\">x</equals></filters></query>");
            Assert.False(result.Success);
            Assert.Contains("is missing the field \"missing\"", result.ResultText);
        }

        [Fact]
        public void FilterTakesLiteralsAndRefusesWrongFieldsAndCacheColumns()
        {
            // The cache is seeded with a single row whose number is 1001.
            CacheManager.Cache(_cacheId, new Dictionary<string, string> { { "number", "1001" } });
            var orders = Table("orders", "number,customer", "1001,Alfa", "1002,Beta", "1003,Alfa");

            // A single-quoted value is a literal. 1001,Alfa is kept even though the cache holds
            // number 1001, because this condition doesn't refer to the cache.
            var result = RunTask($"<filter id=\"f\" queryid=\"orders\" cacheid=\"{_cacheId}\"><equals field=\"customer\">'Alfa'</equals></filter>", orders);
            Assert.Equal(new[] { "1001,Alfa", "1003,Alfa" }, Rows(result, "f"));

            // The equals with no value is passed over even though its field x is absent from the
            // table. The unknown other element is passed over as well, so only the Beta condition
            // applies.
            result = RunTask("<filter id=\"f\" queryid=\"orders\"><equals field=\"x\"/><other>1</other><equals field=\"customer\">'Beta'</equals></filter>", orders);
            Assert.Equal(new[] { "1002,Beta" }, Rows(result, "f"));

            // With a cacheid set, a variable pointing at a result other than that cache is
            // refused.
            result = RunTask($"<filter id=\"f\" queryid=\"orders\" cacheid=\"{_cacheId}\"><equals field=\"number\">$other.number$</equals></filter>", orders);
            Assert.Contains("illegal value", result.ResultText);

            result = RunTask($"<filter id=\"f\" queryid=\"orders\" cacheid=\"{_cacheId}\"><equals field=\"missing\">'x'</equals></filter>", orders);
            Assert.Contains("contains a field \"missing\" that doesn't exist", result.ResultText);

            // A cache reference to a field the cache doesn't have is reported by name.
            result = RunTask($"<filter id=\"f\" queryid=\"orders\" cacheid=\"{_cacheId}\"><equals field=\"number\">${_cacheId}.nothere$</equals></filter>", orders);
            Assert.Contains("\"nothere\" that doesn't exist in cache", result.ResultText);

            // A filter without an id still runs successfully.
            Assert.True(RunTask("<filter queryid=\"orders\"><equals field=\"customer\">'Beta'</equals></filter>", orders).Success);
        }

        [Fact]
        public void CacheKeepsCellsAsTextAndMatchesOnEveryKey()
        {
            // Two rows share number 1001, so a lookup on number alone could not tell them apart.
            var orders = Table("orders", "number,customer", "1001,Alfa", "1001,Beta", "1002,Alfa");
            // The int column checks how non-text cells are stored.
            var amounts = new DataTable("amounts");
            amounts.Columns.Add("amount", typeof(int));
            amounts.Rows.Add(5);

            // The cache action fills the cache from orders and amounts. The filter in the same
            // task then compares each order against the cache on both number and customer.
            var result = RunTask($"<cache cacheid=\"{_cacheId}\"><field name=\"number\">$orders.number$</field>" +
                "<field name=\"customer\">$orders.customer$</field><field name=\"amount\">$amounts.amount$</field></cache>" +
                $"<filter id=\"f\" queryid=\"orders\" cacheid=\"{_cacheId}\"><equals field=\"number\">${_cacheId}.number$</equals>" +
                $"<equals field=\"customer\">${_cacheId}.customer$</equals></filter>", orders, amounts);

            Assert.True(result.Success, result.ResultText);
            // The int 5 comes back as the string "5", so cache cells are kept as text.
            Assert.Equal("5", CacheManager.GetCache(_cacheId).Rows[0]["amount"]);
            // The cache holds 1001 with Alfa but not 1001 with Beta. A match therefore needs every
            // key, not number alone.
            Assert.True(CacheManager.IsCached(_cacheId, new Dictionary<string, string> { { "number", "1001" }, { "customer", "Alfa" } }));
            Assert.False(CacheManager.IsCached(_cacheId, new Dictionary<string, string> { { "number", "1001" }, { "customer", "Beta" } }));
            // Only 1001,Alfa matches the cached pair on both keys and is dropped. 1001,Beta
            // survives because its customer differs.
            Assert.Equal(new[] { "1001,Beta", "1002,Alfa" }, Rows(result, "f"));
        }

        [Fact]
        public void DumpQueryToSqliteKeepsBackslashesAndNullFlagsInFullBatches()
        {
            // The SQLite source named dump lives in the test folder, so Dispose deletes it with
            // everything else.
            _settings.DataSources["db"] = new DataSource { Id = "db", Adapter = "sqlite", Settings = new Dictionary<string, string> { { "datasource", "dump" }, { "folderpath", _folder } } };
            var files = new DataTable("files");
            files.Columns.Add("path");
            files.Columns.Add("done", typeof(bool));
            // The first row carries a backslashed path and a null bool, the two values the
            // read-back checks.
            files.Rows.Add(@"C:\in\a.txt", DBNull.Value);
            // These rows bring the total to 10000, the count the read-back query expects.
            for (var i = 1; i < 10000; i++)
                files.Rows.Add("f" + i, true);

            // dumpquery stores the files result as table "stored". The query then reads back rowid
            // 1, turns its null flag into 1 with "is null", and counts every stored row.
            var result = RunTask("<dumpquery id=\"stored\" queryid=\"files\" format=\"sqlite\" datasource=\"db\">x</dumpquery>" +
                "<query id=\"back\" datasource=\"db\">select path, done is null undone, (select count(*) from stored) n from stored where rowid = 1</query>", files);
            Assert.True(result.Success, result.ResultText);
            // The expected row is the path with its backslashes intact, 1 for the null done flag
            // and 10000 rows.
            Assert.Equal(new[] { @"C:\in\a.txt,1,10000" }, Rows(result, "back"));
        }

        [Fact]
        public void JoinKeepsLeftRowsWithoutAMatchOnEveryPair()
        {
            var lines = Table("lines", "number,line", "1,1", "1,2", "2,1");
            var done = Table("done", "order,line", "1,1");

            // Both on pairs must match for a left row to drop. 1,1 matches done on number and
            // line, so it drops. 1,2 matches on number only, and 2,1 on neither, so both stay.
            var result = RunTask("<join id=\"j\" left=\"lines\" right=\"done\" rows=\"left\" select=\"left\">" +
                "<on left=\"number\" right=\"order\"></on><on left=\"line\" right=\"line\"></on></join>", lines, done);
            Assert.Equal(new[] { "1,2", "2,1" }, Rows(result, "j"));

            // Any rows value other than left is refused with this message.
            result = RunTask("<join id=\"j\" left=\"lines\" right=\"done\" rows=\"right\" select=\"left\"><on left=\"number\" right=\"order\"></on></join>", lines, done);
            Assert.Contains("Only rows=\"left\" are implemented", result.ResultText);

            // A join column missing on the right side is reported with the column and query names.
            result = RunTask("<join id=\"j\" left=\"lines\" right=\"done\" rows=\"left\" select=\"left\"><on left=\"number\" right=\"nothere\"></on></join>", lines, done);
            Assert.Contains("Missing column nothere in query done", result.ResultText);
        }

        [Fact]
        public void UnionKeepsDuplicatesWhenToldAndKeepsTheNamedFields()
        {
            var a = Table("a", "number,customer", "1,Alfa", "2,Beta");
            var b = Table("b", "number,customer", "2,Beta", "3,Gamma");

            // a and b share the row 2,Beta. With distinct="false" both copies stay, giving 4 rows.
            var result = RunTask("<union id=\"u\" queryid1=\"a\" queryid2=\"b\" distinct=\"false\">x</union>", a, b);
            Assert.Equal(4, Rows(result, "u").Length);

            // Given in upper case, NUMBER still selects the number column. Without a distinct
            // attribute the duplicate 2 is dropped, which leaves 1, 2 and 3.
            result = RunTask("<union id=\"u\" queryid1=\"a\" queryid2=\"b\" fields=\"NUMBER\">x</union>", a, b);
            Assert.Equal(new[] { "1", "2", "3" }, Rows(result, "u"));
        }

        [Fact]
        public void NumberSerieFormatsTheNextNumberAndKeepsValuesAlreadyThere()
        {
            // 1001 has an empty invoice and 1002 already has one.
            var orders = Table("orders", "number,invoice", "1001,", "1002,KEPT");

            // n1 and n4 share serie s; n3 uses its own serie and writes to a new column.
            var result = RunTask(
                "<numberserie id=\"n1\" queryid=\"orders\" serie=\"s\" format=\"A[n]\" newcolname=\"invoice\">x</numberserie>" +
                "<numberserie id=\"n3\" queryid=\"orders\" serie=\"other\" format=\"[n:2]\" newcolname=\"new\">x</numberserie>" +
                "<numberserie id=\"n4\" queryid=\"orders\" serie=\"s\" format=\"no number\" newcolname=\"invoice\">x</numberserie>", orders);

            // Only the empty invoice is filled, with A1 from the format A[n]; KEPT is left as it
            // was.
            Assert.Equal(new[] { "1001,A1", "1002,KEPT" }, Rows(result, "n1"));
            // n3 still sees an empty invoice for 1001, so n1 did not change the orders table that
            // n3 reads. [n:2] gives 01 on both rows.
            Assert.Equal(new[] { "1001,,01", "1002,KEPT,01" }, Rows(result, "n3"));
            // n4's format has no [n], and that error fails the whole task even though n1 and n3
            // succeeded.
            Assert.False(result.Success);
            Assert.Contains("Format must contain \"[n]\"", result.ResultText);

            Assert.True(RunTask("<numberserie queryid=\"orders\" serie=\"s\" format=\"[n]\" newcolname=\"invoice\">x</numberserie>", orders).Success);
        }

        [Fact]
        public void AttachmentQueryAndParsePlocklistaPassOverARowOrFileThatIsNotThere()
        {
            // An empty root.pdf sits directly in the attachment path. The rows below don't pick it
            // up.
            File.WriteAllText(Path.Combine(_folder, "root.pdf"), "");
            var orders = Table("orders", "number,folder", "1001,", "1002,none");
            var result = RunTask($"<attachmentquery id=\"a\" queryid=\"orders\" folderfield=\"folder\" attachmentpath=\"{_folder}\">x</attachmentquery>", orders);
            // An empty folder value and a folder that doesn't exist both give an empty attachment
            // cell instead of an error.
            Assert.Equal(new[] { "1001,,", "1002,none," }, Rows(result, "a"));

            // A plock list file that doesn't exist gives a successful step with no rows.
            result = RunTask($"<parseplocklista id=\"p\" file=\"{Path.Combine(_folder, "missing.xml")}\" movetopath=\"{_folder}\"></parseplocklista>");
            Assert.True(result.Success, result.ResultText);
            Assert.Empty(Rows(result, "p"));
        }

        [Fact]
        public void XmlAdapterLeavesCellsEmptyForAttributesAndElementsARowLacks()
        {
            // The first order has id and ref attributes and a note with markup; the second has
            // only id and number.
            File.WriteAllText(Path.Combine(_folder, "orders.xml"), "<orders><order id=\"1\" ref=\"a\"><number>1</number><note><b>x</b></note></order>" +
                "<order id=\"2\"><number>2</number></order></orders>");
            var source = new DataSource { Id = "x", Adapter = "xml", Settings = new Dictionary<string, string> { { "uri", Path.Combine(_folder, "orders.xml") } } };

            var table = source.Query(_settings, "//order", null);
            // With no field list, order 2 gets an empty ref cell where order 1 has "a".
            Assert.Equal(new[] { "1,a,1", "2,,2" }, table.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
            // The fields are XPaths relative to each row. //note returns its inner markup as text,
            // and order 2 lacks both fields, giving two empty cells.
            table = source.Query(_settings, "//order", new List<string> { "@ref", "//note" });
            Assert.Equal(new[] { "a,<b>x</b>", "," }, table.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }

        /// <summary>
        /// Unlike RunTask, this goes straight through DataSource.Query, so adapter errors surface
        /// as exceptions the test can catch.
        /// </summary>
        private DataTable QueryExcel(Dictionary<string, string> settings, string query = "", List<string> fields = null)
        {
            var source = new DataSource { Id = "x", Adapter = "excel", Settings = settings };
            return source.Query(_settings, query, fields);
        }

        private string WriteCsv(string name, string text)
        {
            // Every file goes under the "in" subfolder, so a folderpath setting on that folder
            // reads them all together.
            var path = Path.Combine(_folder, "in", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ExcelAdapterChecksColumnsAndKeysAndStartsEveryQueryAfresh()
        {
            // The file repeats the row 1001,Alfa and ends with a row of empty cells.
            var one = WriteCsv("a.csv", "number,customer\n1001,Alfa\n1001,Alfa\n,\n");
            var keyed = new Dictionary<string, string> { { "filepath", one }, { "primarykeys", "number" } };
            // With number as the primary key, the repeated 1001 is an error that names the value.
            var error = Assert.Throws<ApplicationException>(() => QueryExcel(keyed));
            Assert.Contains("Row with data \"1001\" found more than once", error.Message);

            var distinct = new Dictionary<string, string> { { "filepath", one }, { "distinct", "true" } };
            var source = new DataSource { Id = "x", Adapter = "excel", Settings = distinct };
            // distinct leaves one row: the two 1001 rows collapse, and the empty row is not among
            // the results.
            Assert.Equal(1, source.Query(_settings, "", null).Rows.Count);
            // Querying the same source again still gives one row, so a second query doesn't add to
            // rows from the first.
            Assert.Equal(1, source.Query(_settings, "", null).Rows.Count);

            Assert.Equal(new[] { "number" }, QueryExcel(distinct, "", new List<string> { "number" }).Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Asking for a column the file lacks throws an ArgumentException naming it.
            Assert.Contains("is missing column \"missing\"", Assert.Throws<ArgumentException>(() => QueryExcel(distinct, "", new List<string> { "missing" })).Message);

            WriteCsv("b.csv", "number,name\n1002,Beta\n");
            var folder = new Dictionary<string, string> { { "folderpath", Path.Combine(_folder, "in") } };
            // b.csv has name where a.csv has customer, so reading the folder as one source fails
            // on the column mismatch.
            Assert.Contains("is missing column", Assert.Throws<ArgumentException>(() => QueryExcel(folder)).Message);

            var book = Path.Combine(_folder, "book.xlsx");
            LocalJobTests.WriteSheet(new XSSFWorkbook(), book, 1001, "Alfa AB");
            // The query "Other|" plus the path names a sheet and a workbook; the sheet isn't in
            // that workbook.
            Assert.Contains("The Excel sheet \"Other\" was not found", Assert.Throws<ArgumentException>(() => QueryExcel(folder, "Other|" + book)).Message);
        }

        [Fact]
        public void CreateExcelBuildsItsWorkbookBehindTheLicenceCheck()
        {
            var table = new DataTable("orders");
            table.Columns.Add("number");
            table.Columns.Add("customer");
            table.Columns.Add("amount", typeof(double));
            // "00123" and "-7" are text cells in the number column; amount is a double.
            table.Rows.Add("00123", "Alfa AB", 1.5);
            table.Rows.Add("-7", "Beta AB", 2);
            var type = typeof(CreateExcelActionInstance);
            // CreateWorkbook is private and static, so reflection calls it with a null first
            // argument and Report as the sheet name.
            var workbook = (Workbook)type.GetMethod("CreateWorkbook", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, "Report" });
            type.GetMethod("LoadDataToWorkbook", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { table, null, "Report", workbook });
            var path = Path.Combine(_folder, "report.xlsx");
            // The workbook is saved with Aspose and reopened with NPOI, so the checks read the
            // file as written.
            using (var file = File.Create(path))
                workbook.Save(file, SaveFormat.Xlsx);

            using (var file = File.OpenRead(path))
            {
                var book = new XSSFWorkbook(file);
                Assert.Equal(1, book.NumberOfSheets);
                var sheet = (XSSFSheet)book.GetSheet("Report");
                Assert.Equal("number,customer,amount", string.Join(",", sheet.GetRow(0).Cells.Select(c => c.StringCellValue)));
                Assert.True(sheet.GetRow(0).GetCell(0).CellStyle.GetFont(book).IsBold);
                // The text "00123" is written as the number 123, while "-7" below stays text.
                Assert.Equal(123, sheet.GetRow(1).GetCell(0).NumericCellValue);
                Assert.Equal(1, sheet.GetRow(1).GetCell(0).CellStyle.DataFormat);
                Assert.Equal("-7", sheet.GetRow(2).GetCell(0).StringCellValue);
                Assert.Equal(1.5, sheet.GetRow(1).GetCell(2).NumericCellValue);
                // The checks expect a pane split below the header row, an autofilter over A1:C1
                // and the sheet name as the document title.
                Assert.Equal(1, sheet.PaneInformation.HorizontalSplitPosition);
                Assert.Equal("A1:C1", sheet.GetCTWorksheet().autoFilter.@ref);
                Assert.Equal("Report", book.GetProperties().CoreProperties.Title);
            }

            var action = new CreateExcelActionInstance(_settings, null, null);
            // A template xlsx with an xls output file name is refused, and so is the output name
            // out.XLSX with no template.
            Assert.Throws<CreateExcelActionInvalidFileNameException>(() => action.GenerateTempFile("template.xlsx", "out.xls"));
            Assert.Throws<CreateExcelActionInvalidFileNameException>(() => action.GenerateTempFile(null, "out.XLSX"));
            // out.xlsm is accepted, giving the Xlsm save format and the output path inside the
            // given folder.
            var (format, output) = action.GenerateTempFile(null, "out.xlsm", _folder);
            Assert.Equal(SaveFormat.Xlsm, format);
            Assert.Equal(Path.Combine(_folder, "out.xlsm"), output);

            // Both cells of the single names row are empty, so template and filename resolve to
            // empty values.
            var names = Table("names", "template,filename", ",");
            var template = Path.Combine(_folder, "template.xlsx");
            // The template file stays open with FileShare.Read for both runs. Whether the template
            // comes from an empty variable or names this open file, each run reports the licence
            // message.
            using (new FileStream(template, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                foreach (var name in new[] { "$names.template$", template })
                {
                    var result = RunTask($"<createexcel id=\"r\" queryid=\"orders\" template=\"{name}\" filename=\"$names.filename$\" outputfolder=\"{_folder}\">x</createexcel>", table, names);
                    Assert.Contains("No licence can be validated", result.ResultText);
                }
        }
    }
}
