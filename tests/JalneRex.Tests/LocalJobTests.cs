/*
 * Runs agent scenarios over local files. Agent writes a config with an xml source over orders.xml
 * plus any extra sources, a once trigger and the given actions, and it writes the three sample
 * orders. Run runs it to exit and insists the task completed. Each test creates its own files and
 * folders under the run directory before running, then checks the log and the files the actions
 * produced. Tests that expect failure call RunToExit directly instead of Run. The plugin test
 * builds its own config with a repeating trigger and waits on the log while the agent keeps going.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The local data jobs (adapters over files and SQLite, actions on query results, files and
    /// plug-ins), each through JalneRex.exe under mono on files the test writes.
    /// </summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Orders 1001 and 1003 share a customer, and 1002 has another, with amounts 5, 7 and 9.
        /// The filter, cache and join tests depend on these exact values.
        /// </summary>
        internal const string Orders =
            "<orders><order><number>1001</number><customer>Alfa AB</customer><amount>5</amount></order>" +
            "<order><number>1002</number><customer>Beta AB</customer><amount>7</amount></order>" +
            "<order><number>1003</number><customer>Alfa AB</customer><amount>9</amount></order></orders>";

        private const string OrderSource =
            "<datasource id=\"orders\" adapter=\"xml\"><uri>orders.xml</uri></datasource>";

        /// <summary>
        /// //order gives one row per order element, with its child elements as the fields.
        /// </summary>
        private const string OrderQuery = "<query id=\"orders\" datasource=\"orders\">//order</query>";

        /// <summary>
        /// An agent whose once trigger runs the actions over the data sources, with orders.xml written.
        /// </summary>
        private static AgentRun Agent(string datasources, string actions)
        {
            var run = new AgentRun(AgentRun.Config(
                "<datasources>" + OrderSource + datasources + "</datasources>\n" +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>\n" +
                "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>"));
            // orders.xml is written after the AgentRun exists, because its path comes from
            // run.PathOf.
            File.WriteAllText(run.PathOf("orders.xml"), Orders);
            return run;
        }

        private static string Run(AgentRun run)
        {
            run.RunToExit();
            // Fails the test unless the log records the task as completed. Returning the log lets
            // each test add its own checks.
            Assert.Contains("Task \"job\" completed successfully", run.Log);
            return run.Log;
        }

        [Fact]
        public void SqliteAdapterQueriesADatabase()
        {
            // The first query creates and fills the table, ending in select 1. The second keeps
            // only item through fields="item". Only nut (12) is below 20, and its count prints
            // empty, giving the logged text low stock: nut [].
            using (var run = Agent("<datasource id=\"shop\" adapter=\"sqlite\"><datasource>shop</datasource><folderpath>db</folderpath></datasource>",
                "<query id=\"made\" datasource=\"shop\">create table stock (item text, count integer); insert into stock values ('bolt', 40), ('nut', 12); select 1</query>" +
                "<query id=\"stock\" datasource=\"shop\" fields=\"item\">select * from stock where count &lt; 20</query>" +
                "<log>low stock: $stock.item$ [$stock.count$]</log>"))
            {
                var log = Run(run);
                Assert.Contains("low stock: nut []", log);
                // folderpath db and datasource shop give the file db/shop.sqlite.
                Assert.True(File.Exists(run.PathOf("db/shop.sqlite")));
            }
        }

        [Fact]
        public void ExcelAdapterMergesXlsXlsxXlsmAndCsvFromAFolderAndMovesThem()
        {
            // Query text Orders names the sheet read from each file; dumpquery writes the merged
            // rows to merged.csv.
            using (var run = Agent("<datasource id=\"sheets\" adapter=\"excel\"><folderpath>in</folderpath><movetopath>done</movetopath></datasource>",
                "<query id=\"rows\" datasource=\"sheets\">Orders</query><dumpquery id=\"merged\" queryid=\"rows\" format=\"csv\">x</dumpquery>"))
            {
                // Both folders must exist before the run, since files are read from in and moved
                // to done.
                Directory.CreateDirectory(run.PathOf("in"));
                Directory.CreateDirectory(run.PathOf("done"));
                WriteSheet(new HSSFWorkbook(), run.PathOf("in/a.xls"), 1001, "Alfa AB");
                WriteSheet(new XSSFWorkbook(), run.PathOf("in/b.xlsx"), 1002, "Beta AB");
                // The three workbook formats each hold one row on sheet Orders. The csv adds one
                // more row under its own header, four rows in all.
                WriteSheet(new XSSFWorkbook(XSSFWorkbookType.XLSM), run.PathOf("in/c.xlsm"), 1003, "Gamma AB");
                File.WriteAllText(run.PathOf("in/d.csv"), "number,customer\n1004,Delta AB\n");

                var log = Run(run);

                Assert.Contains("The query returned 4 rows", log);
                // Skip(1) drops the header, and the lines are sorted so the order the files were
                // read in does not matter.
                var lines = File.ReadAllLines(run.PathOf("merged.csv")).Skip(1).OrderBy(l => l);
                Assert.Equal(new[] { "1001,Alfa AB", "1002,Beta AB", "1003,Gamma AB", "1004,Delta AB" }, lines);
                // All four source files must have been moved out of in and into done.
                Assert.Empty(Directory.GetFiles(run.PathOf("in")));
                Assert.Equal(4, Directory.GetFiles(run.PathOf("done")).Length);
            }
        }

        /// <summary>
        /// Writes a sheet named Orders with the header number, customer, then one row for each pair
        /// of arguments. For example (1001, "A") fills row 1. rows must hold an even count, with
        /// the numbers first in each pair, since they are converted to double.
        /// </summary>
        internal static void WriteSheet(IWorkbook book, string path, params object[] rows)
        {
            var sheet = book.CreateSheet("Orders");
            sheet.CreateRow(0).CreateCell(0).SetCellValue("number");
            sheet.GetRow(0).CreateCell(1).SetCellValue("customer");
            for (int i = 0; i < rows.Length; i += 2)
            {
                // Pair index i / 2 goes one row below the header, so i = 0 writes row 1 and i = 2
                // writes row 2.
                var row = sheet.CreateRow(i / 2 + 1);
                row.CreateCell(0).SetCellValue(Convert.ToDouble(rows[i]));
                row.CreateCell(1).SetCellValue((string)rows[i + 1]);
            }
            using (var file = File.Create(path))
                book.Write(file, false);
        }

        [Fact]
        public void FolderAdapterListsTheFilesMatchingTheQuery()
        {
            using (var run = Agent("<datasource id=\"inbox\" adapter=\"folder\"><folderpath>inbox</folderpath></datasource>",
                "<query id=\"files\" datasource=\"inbox\">*.txt</query><log>found $files.FilePath$</log>"))
            {
                Directory.CreateDirectory(run.PathOf("inbox"));
                File.WriteAllText(run.PathOf("inbox/order.txt"), "1001");
                // order.pdf does not match *.txt, so the query must return just one row.
                File.WriteAllText(run.PathOf("inbox/order.pdf"), "");

                var log = Run(run);

                // The logged FilePath is expected relative to the run directory, joined with the
                // platform separator.
                Assert.Contains("found " + Path.Combine("inbox", "order.txt"), log);
                Assert.Contains("The query returned 1 rows", log);
            }
        }

        [Fact]
        public void QueryFiltersItsRows()
        {
            // filtered="true" lets the query take text and filters. The customer must equal the
            // shared one and number must not be 1001, leaving 1003 alone.
            using (var run = Agent("",
                "<query id=\"alfa\" datasource=\"orders\" filtered=\"true\"><text>//order</text><filters>" +
                "<equals field=\"customer\">Alfa AB</equals><notequals field=\"number\">1001</notequals></filters></query>" +
                "<log>alfa order $alfa.number$</log>"))
            {
                var log = Run(run);
                Assert.Contains("alfa order 1003", log);
                Assert.Contains("The query returned 1 rows", log);
            }
        }

        [Fact]
        public void CacheRemembersValuesThatFilterThenLeavesOut()
        {
            // The cache keeps number and note under cacheid seen, and dumpcache writes it to
            // seendump.xml. The customer has orders 1001 and 1003. 1001 is in the cache, so the
            // filter with cacheid seen leaves it out and returns only 1003.
            using (var run = Agent("",
                OrderQuery +
                "<cache id=\"remember\" cacheid=\"seen\"><field name=\"number\">$orders.number$</field><field name=\"note\">sent</field></cache>" +
                "<dumpcache id=\"seendump\" cacheid=\"seen\">x</dumpcache>" +
                "<filter id=\"fresh\" queryid=\"orders\" cacheid=\"seen\"><equals field=\"customer\">'Alfa AB'</equals>" +
                "<equals field=\"number\">$seen.number$</equals></filter>" +
                "<log>fresh $fresh.number$</log>"))
            {
                var log = Run(run);

                Assert.Contains("fresh 1003", log);
                Assert.Contains("The filter returned 1 rows", log);
                var dump = File.ReadAllText(run.PathOf("seendump.xml"));
                Assert.Contains("<number>1001</number>", dump);
                Assert.Contains("<note>sent</note>", dump);
            }
        }

        [Fact]
        public void DumpQueryWritesXmlCsvAndSqlite()
        {
            // dumpquery writes xml by default, csv with format csv, and with format sqlite a table
            // named after its id (stored) in db, which the back query then reads.
            using (var run = Agent("<datasource id=\"db\" adapter=\"sqlite\"><datasource>dump</datasource><folderpath>db</folderpath></datasource>",
                OrderQuery +
                "<dumpquery id=\"asxml\" queryid=\"orders\">x</dumpquery>" +
                "<dumpquery id=\"ascsv\" queryid=\"orders\" format=\"csv\">x</dumpquery>" +
                "<dumpquery id=\"stored\" queryid=\"orders\" format=\"sqlite\" datasource=\"db\">x</dumpquery>" +
                "<query id=\"back\" datasource=\"db\">select customer from stored where number = '1002'</query>" +
                "<log>stored $back.customer$</log>"))
            {
                var log = Run(run);

                Assert.Contains("<number>1003</number>", File.ReadAllText(run.PathOf("asxml.xml")));
                // Index 2 is the second data line after the header, order 1002 with all three
                // fields.
                Assert.Equal("1002,Beta AB,7", File.ReadAllLines(run.PathOf("ascsv.csv"))[2]);
                Assert.Contains("stored Beta AB", log);
            }
        }

        [Fact]
        public void JoinKeepsUnmatchedRowsAndUnionMergesResults()
        {
            // The join matches number to a payment's order. rows="left" with select="left" gives
            // left rows; 1002 is paid, and the asserts below expect only 1001 and 1003 in unpaid.
            using (var run = Agent("<datasource id=\"paid\" adapter=\"xml\"><uri>paid.xml</uri></datasource>",
                OrderQuery + "<query id=\"paid\" datasource=\"paid\">//payment</query>" +
                "<join id=\"unpaid\" left=\"orders\" right=\"paid\" rows=\"left\" select=\"left\"><on left=\"number\" right=\"order\"></on></join>" +
                "<union id=\"all\" queryid1=\"unpaid\" queryid2=\"orders\">x</union>" +
                "<foreach queryid=\"unpaid\" as=\"row\"><log>unpaid $row.number$</log></foreach>"))
            {
                File.WriteAllText(run.PathOf("paid.xml"), "<payments><payment><order>1002</order></payment></payments>");

                var log = Run(run);

                // orders returns 3 rows and paid 1, so a count of 2 comes from the join.
                Assert.Contains("The query returned 2 rows", log);
                Assert.Contains("unpaid 1001", log);
                Assert.Contains("unpaid 1003", log);
                Assert.DoesNotContain("unpaid 1002", log);
                // The union of unpaid (2 rows) and orders (3 rows) reports 3 rows: the two unpaid
                // rows already occur in orders.
                Assert.Contains("Created a union of the queries unpaid and orders successfully with 3 rows", log);
            }
        }

        [Fact]
        public void ForeachRunsItsActionsOncePerRow()
        {
            using (var run = Agent("",
                OrderQuery + "<foreach id=\"each\" queryid=\"orders\" as=\"order\"><log>order $order.number$ for $order.customer$</log></foreach>"))
            {
                var log = Run(run);
                Assert.Contains("order 1001 for Alfa AB", log);
                Assert.Contains("order 1002 for Beta AB", log);
                Assert.Contains("order 1003 for Alfa AB", log);
            }
        }

        [Fact]
        public void ForeachReportsAFailingActionWithoutId()
        {
            // error inside foreach makes the loop fail on the first row. The error element has no
            // id, so the message names an empty action.
            using (var run = Agent("", OrderQuery + "<foreach id=\"each\" queryid=\"orders\" as=\"order\"><error>refused</error></foreach>"))
            {
                run.RunToExit();
                // Item 0 is the first row of orders, and the quoted result is the error element's
                // text.
                Assert.Contains("The foreach action on query \"orders\" failed on item \"0\" because of the action \"\" which gave the result \"refused\"", run.Log);
            }
        }

        [Fact]
        public void RandomRunsItsActionsByItsProbability()
        {
            // Probability 100 runs its actions and 0 does not; the skipped one is logged as not
            // occurring.
            using (var run = Agent("",
                "<random id=\"always\" probability=\"100\"><log>always ran</log></random>" +
                "<random id=\"never\" probability=\"0\"><log>never ran</log></random>"))
            {
                var log = Run(run);
                Assert.Contains("always ran", log);
                Assert.DoesNotContain("never ran", log);
                Assert.Contains("The random action \"never\" did not occur.", log);
            }
        }

        [Fact]
        public void NumberSerieNumbersTheRowsFromAStoredCounter()
        {
            // [n:5] pads the counter to five digits, so counter 1 becomes INV-00001/A. The log
            // line shows the value on order 1001's row. The counter of serie invoices is kept
            // between runs.
            using (var run = Agent("",
                OrderQuery + "<numberserie id=\"invoiced\" queryid=\"orders\" serie=\"invoices\" format=\"INV-[n:5]/A\" newcolname=\"invoice\">x</numberserie>" +
                "<log>invoice $invoiced.invoice$ for $invoiced.number$</log>"))
            {
                Assert.Contains("invoice INV-00001/A for 1001", Run(run));
                // Removing log.txt before the second run makes its check see only that run's
                // output, expected INV-00002/A for 1001.
                File.Delete(run.PathOf("log.txt"));
                Assert.Contains("invoice INV-00002/A for 1001", Run(run));
            }
        }

        [Fact]
        public void CreateFileWritesXmlCsvAndJson()
        {
            using (var run = Agent("",
                OrderQuery +
                "<createfile id=\"x\" queryid=\"orders\" filename=\"orders.xml\">x</createfile>" +
                "<createfile id=\"c\" queryid=\"orders\" filename=\"orders.csv\" format=\"CSV\" directorypath=\"out\">x</createfile>" +
                "<createfile id=\"j\" queryid=\"orders\" filename=\"orders.json\" format=\"JSON\" directorypath=\"out\">x</createfile>"))
            {
                // out must exist before the two createfile actions that write into it.
                Directory.CreateDirectory(run.PathOf("out"));
                Run(run);

                Assert.Contains("<customer>Beta AB</customer>", File.ReadAllText(run.PathOf("orders.xml")));
                // The csv header follows the order of the xml child elements, with one line per
                // order.
                Assert.Equal(new[] { "number,customer,amount", "1001,Alfa AB,5", "1002,Beta AB,7", "1003,Alfa AB,9" },
                    File.ReadAllLines(run.PathOf("out/orders.csv")));
                var json = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(run.PathOf("out/orders.json")));
                Assert.Equal(3, json.Count);
                Assert.Equal("Beta AB", (string)json[1]["customer"]);
            }
        }

        [Fact]
        public void GenerateFileFillsATemplate()
        {
            // method date and method time reformat the value: the date part becomes its digits
            // without separators and the time part its digits without colons, as the expected
            // letter shows. The file name takes each order's number.
            using (var run = Agent("",
                OrderQuery + "<generatefile id=\"letter\" templatepath=\"letter.txt\" outputpath=\"out\" filename=\"letter-$orders.number$.txt\">" +
                "<param key=\"{customer}\" value=\"$orders.customer$\"></param>" +
                "<param key=\"{day}\" value=\"2024-03-05 10:20:30\" method=\"date\"></param>" +
                "<param key=\"{time}\" value=\"2024-03-05 10:20:30\" method=\"time\"></param></generatefile>"))
            {
                Directory.CreateDirectory(run.PathOf("out"));
                File.WriteAllText(run.PathOf("letter.txt"), "Dear {customer}, sent {day} at {time}.");

                Run(run);

                // Trim removes a byte order mark and line ends, so neither the encoding preamble
                // nor a final newline affects the comparison.
                Assert.Equal("Dear Alfa AB, sent 20240305 at 102030.", File.ReadAllText(run.PathOf("out/letter-1001.txt")).Trim('\uFEFF', '\r', '\n'));
            }
        }

        [Fact]
        public void AttachmentQueryListsEachRowsFiles()
        {
            // folderfield number makes each row's folder files/<number>. Only 1001 has one,
            // holding invoice.pdf.
            using (var run = Agent("",
                OrderQuery + "<attachmentquery id=\"withfiles\" queryid=\"orders\" folderfield=\"number\" attachmentpath=\"files\">x</attachmentquery>" +
                "<log>files [$withfiles.attachments$]</log>"))
            {
                Directory.CreateDirectory(run.PathOf("files/1001"));
                File.WriteAllText(run.PathOf("files/1001/invoice.pdf"), "");

                var log = Run(run);

                Assert.Contains("files [" + Path.Combine("files", "1001", "invoice.pdf") + "]", log);
            }
        }

        [Fact]
        public void ParsePlocklistaReadsAPickingListThatCreateMovexXmlFileReports()
        {
            // Every header element gets a space-padded value: OrderNumber 5001, CustomerNumber C7,
            // and the rest their own name. So CustomerName carries the text CustomerName, which
            // reaches Technician below. The padding means the asserted values show trimmed text.
            var header = string.Concat(new[] { "OrderNumber", "CustOrdNumber", "CustomerNumber", "CustomerName", "CAddressLine1", "CAddressLine2",
                "CAddressLine3", "CAddressLine4", "CPhoneNo", "Tour", "LCustomerName", "LAddressLine1", "LAddressLine2", "LAddressLine3",
                "LAddressLine4", "ZipCode", "City", "CountryCode", "WarehouseLocation", "PhoneNo", "FaxNo", "Region", "District",
                "DeliveryTerms", "DeliveryMethod", "OurReference", "YourReference", "OrderType", "ProjectNo", "FraktPlac1", "FraktPlac2",
                "FraktNamn", "FraktTel", "FraktLevDat", "Constant" }.Select(n => $"<{n}> {(n == "OrderNumber" ? "5001" : n == "CustomerNumber" ? "C7" : n)} </{n}>"));
            // The log expects Key as OrderNumber|CustomerNumber, ItemNumber2 and OrderQuantity2
            // from the second row, and DeliveryDate as the date part of the Envelope's DateTime.
            using (var run = Agent("",
                "<parseplocklista id=\"pick\" file=\"plock.xml\" movetopath=\"done\"></parseplocklista>" +
                "<log>picked $pick.Key$ item $pick.ItemNumber2$ x $pick.OrderQuantity2$ on $pick.DeliveryDate$</log>" +
                "<createmovexxmlfile id=\"movex\" instanceid=\"$pick.OrderNumber$\" ordernr=\"$pick.OrderNumber$\" jobnr=\"7\" errorcause=\"none\" " +
                "status=\"done\" actualstart=\"2016-09-27 14:26:11\" finish=\"2016-09-28\" actioncode=\"A1\" actiontext=\"fixed &amp; tested\" " +
                "technician=\"$pick.CustomerName$\" functionarea=\"F\" outputpath=\"out\"></createmovexxmlfile>"))
            {
                // movetopath done and outputpath out must both exist before the run.
                Directory.CreateDirectory(run.PathOf("done"));
                Directory.CreateDirectory(run.PathOf("out"));
                File.WriteAllText(run.PathOf("plock.xml"), "<Order><Envelope DateTime=\"2024-05-06T07:08:09\" /><Header>" + header + "</Header><Rows>" +
                    "<Row><ItemNumber>A-1</ItemNumber><OrderQuantity>2</OrderQuantity><SalesPrice>10</SalesPrice></Row>" +
                    "<Row><ItemNumber>B-2</ItemNumber><OrderQuantity>3</OrderQuantity><SalesPrice>20</SalesPrice></Row></Rows></Order>");

                var log = Run(run);
                Assert.Contains("picked 5001|C7 item B-2 x 3 on 2024-05-06", log);
                Assert.True(File.Exists(run.PathOf("done/plock.xml")));
                // The file is named by the order number. The asserts expect the time of
                // actualstart as digits in JobStart, finish as digits in DateFinish, and &amp;
                // still escaped in ActionText.
                var movex = File.ReadAllText(run.PathOf("out/5001.xml"));
                Assert.Contains("<OrderNr xmlns=\"\">5001</OrderNr>", movex);
                Assert.Contains("<JobStart xmlns=\"\">142611</JobStart>", movex);
                Assert.Contains("<DateFinish xmlns=\"\">20160928</DateFinish>", movex);
                Assert.Contains("<ActionText xmlns=\"\">fixed &amp; tested</ActionText>", movex);
                Assert.Contains("<Technician xmlns=\"\">CustomerName</Technician>", movex);
            }
        }

        [Fact]
        public void RunProcessStartsAProgramWithItsArguments()
        {
            // &gt; is XML for >, so the shell writes the echo into ran.txt with the first order's
            // number. The second process exits with 3, which must fail the task so the later log
            // never runs.
            using (var run = Agent("",
                OrderQuery + "<runprocess id=\"touch\" filename=\"sh\">-c \"echo order $orders.number$ &gt; ran.txt\"</runprocess>" +
                "<runprocess id=\"fails\" filename=\"sh\">-c \"exit 3\"</runprocess><log>not reached</log>"))
            {
                run.RunToExit();

                Assert.Equal("order 1001", File.ReadAllText(run.PathOf("ran.txt")).Trim());
                Assert.Contains("Task \"job\" FAILED", run.Log);
                Assert.DoesNotContain("not reached", run.Log);
            }
        }

        [Fact]
        public void CreateExcelStopsAtTheLicenceCheck()
        {
            // The task is expected to fail before any workbook is written, with the licence
            // message in the log.
            using (var run = Agent("",
                OrderQuery + "<createexcel id=\"report\" queryid=\"orders\" filename=\"orders.xlsx\" outputfolder=\"out\">x</createexcel>"))
            {
                run.RunToExit();
                Assert.Contains("Task \"job\" FAILED", run.Log);
                Assert.Contains("No licence can be validated", run.Log);
            }
        }

        [Fact]
        public void PluginActionAdapterAndTriggerRunFromThePluginsFolder()
        {
            // Plugin types are named as type and assembly, loaded from plugins/ExamplePlugin.dll
            // in the run directory. The trigger fires twice, 200 ms apart. Query alpha on
            // notes.txt matches the second line, and MachineName is compared with
            // Environment.MachineName.
            var config = AgentRun.Config(
                "<datasources><datasource id=\"notes\" adapter=\"ExamplePlugin.LinesAdapter,ExamplePlugin\"><filepath>notes.txt</filepath></datasource></datasources>\n" +
                "<triggers><trigger id=\"count\" type=\"ExamplePlugin.CountTrigger,ExamplePlugin\"><times>2</times><interval_ms>200</interval_ms></trigger></triggers>\n" +
                "<tasks><task trigger=\"count\"><action id=\"machine\" type=\"ExamplePlugin.MachineAction, ExamplePlugin\">x</action>" +
                "<query id=\"lines\" datasource=\"notes\">alpha</query>" +
                "<log>count $count.Count$ on $machine.MachineName$: line $lines.Number$ $lines.Line$</log></task></tasks>");
            using (var run = new AgentRun(config))
            {
                Directory.CreateDirectory(run.PathOf("plugins"));
                // The plugin is copied from the plugins folder next to the test assembly.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "ExamplePlugin.dll"), run.PathOf("plugins/ExamplePlugin.dll"));
                File.WriteAllText(run.PathOf("notes.txt"), "beta one\nalpha two\n");

                // Start rather than RunToExit, because the repeating trigger keeps the agent going
                // while the test waits on the log.
                run.Start();

                Assert.True(run.WaitForLog("count 2 on " + Environment.MachineName + ": line 2 alpha two"), run.Log);
                // The first firing must have logged exactly once.
                Assert.Equal(1, run.Count("count 1 on"));
            }
        }
    }
}
