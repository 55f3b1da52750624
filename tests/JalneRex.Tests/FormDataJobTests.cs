/*
 * Runs the form data actions end to end. Each test builds an agent config around a once trigger
 * and runs it to exit. It runs against a LiveApiServer when one is given and in debug mode
 * otherwise. It then reads what the actions stored in the run's forms.sqlite through Rows. The
 * bali1 and getbalilist tests first put instances, fields and lists into the server through Call.
 * The pivot tests instead fill sqlite themselves with Rows and dump the pivot result back into it.
 * Run, Bali, Rows and Sources are internal so FormDataRuleTests can use them through a static
 * import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The form data jobs: the bali1 adapter's four query types and getbalilist against the API
    /// stand-in, and the two pivots, each storing into or reading from a sqlite datasource.
    /// </summary>
    public class FormDataJobTests
    {
        /// <summary>
        /// Every run gets these two sources. Bali queries name db as their Source, and Rows opens
        /// SQLite/forms.sqlite, which the tests read as the file of this db source named forms.
        /// Renaming one side breaks every read-back.
        /// </summary>
        internal const string Sources = "<datasource id=\"bali\" adapter=\"bali1\"></datasource><datasource id=\"db\" adapter=\"sqlite\"><datasource>forms</datasource></datasource>";

        /// <summary>
        /// Picks the native sqlite3 provider for Microsoft.Data.Sqlite once, before any test opens
        /// a connection in Rows.
        /// </summary>
        static FormDataJobTests()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
        }

        /// <summary>
        /// Runs the actions once, against the API when one is given and in debug mode without.
        /// </summary>
        internal static AgentRun Run(LiveApiServer api, string actions, AgentRun run = null)
        {
            // A caller passes its own AgentRun to seed files first or to run several times in one
            // directory. getbalilist runs three times on one run, and the fields test reuses its
            // directory for a.txt.
            run = run ?? new AgentRun(null);
            // API elements are added only when api is given. Without one, the attribute
            // debug="true" goes to Config instead of an empty string. The task is bound to the
            // once trigger start and holds the caller's actions verbatim.
            run.WriteConfig(AgentRun.Config((api == null ? "" : api.ConfigElements()) + "<datasources>" + Sources + "</datasources>" +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>" +
                "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>", api == null ? "debug=\"true\"" : ""));
            // Blocks until the agent exits, so the caller can read run.Log or the database
            // straight after.
            run.RunToExit();
            return run;
        }

        /// <summary>
        /// The query JSON is concatenated in raw and unescaped, so type, table and id must not
        /// contain quotes. Bali("instancedata", "Instances", "{\"InstanceId\":\"I1\"}") gives a
        /// query on source bali whose body is
        /// {"Type":"instancedata","Datasource":{"Source":"db","ObjectName":"Instances"},"Query":{"InstanceId":"I1"}}.
        /// Two queries in one task need distinct ids.
        /// </summary>
        internal static string Bali(string type, string table, string query, string id = "q") =>
            "<query id=\"" + id + "\" datasource=\"bali\">{\"Type\":\"" + type + "\",\"Datasource\":{\"Source\":\"db\",\"ObjectName\":\"" + table + "\"},\"Query\":" + query + "}</query>";

        /// <summary>
        /// The rows of a query on the run's sqlite database, each as its values joined by '|'.
        /// </summary>
        internal static List<string> Rows(AgentRun run, string sql)
        {
            // The folder must exist before the connection can create forms.sqlite. The pivot tests
            // call Rows before any agent has stored anything.
            Directory.CreateDirectory(run.PathOf("SQLite"));
            var rows = new List<string>();
            // Pooling=false releases the file when the connection is disposed, so the agent
            // process started next can open the same database.
            using (var connection = new SqliteConnection("Data Source=" + run.PathOf("SQLite/forms.sqlite") + ";Pooling=false"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The text may hold several statements separated by semicolons, which the seeding
                // calls use to create and fill a table in one call. Statements that return no rows
                // simply add nothing to the list.
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
            }
            return rows;
        }

        [Fact]
        public void Bali1FormFieldDataStoresTheFieldsAndDownloadsTheFiles()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // Items[0].Id of the creation response is kept as the form object's id, the one
                // the attachment field is added to below.
                var formId = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=F1&color=red"))["Items"][0]["Id"].ToString();
                File.WriteAllText(run.PathOf("a.txt"), "attached");
                using (var client = new WebClient())
                {
                    // This upload uses its own WebClient, so it logs in here for a Ticket header
                    // instead of using the ticket that Call keeps.
                    client.Headers["Ticket"] = JObject.Parse(api.Call("POST", "/api/login", "apikey=" + LiveApiServer.ApiKey + "&username=" + LiveApiServer.User + "&password=" + LiveApiServer.Password))["Ticket"].ToString();
                    client.UploadFile(api.Url + "/instances/I1/objects", run.PathOf("a.txt"));
                }
                // The uploaded file is read as the instance's second object, index 1.
                var fileId = JObject.Parse(api.Call("GET", "/api/instances/I1"))["Objects"][1]["Id"].ToString();
                // The field value is the file name and the object id joined by an underscore. The
                // download below is expected at attachments/<fileId>.txt, keyed by that id and
                // keeping the .txt extension.
                api.Call("POST", "/api/objects/" + formId + "/fields", "attachment=a.txt_" + fileId);

                // Reuses run so that a.txt and the attachments folder share one directory.
                // DownloadFiles asks the query to fetch the files as well as store the fields.
                Run(api, Bali("formfielddata", "FieldData", "{\"InstanceId\":\"I1\",\"DownloadFiles\":true}"), run);
                // Ordering by Name puts attachment before color. The field types are expected as
                // fileuploadfield and textfield.
                Assert.Equal(new[] { "I1|F1|attachment|a.txt_" + fileId + "|fileuploadfield", "I1|F1|color|red|textfield" },
                    Rows(run, "select InstanceId, DataId, Name, Value, FieldType from FieldData order by Name"));
                Assert.Equal("attached", File.ReadAllText(run.PathOf("attachments/" + fileId + ".txt")));
            }
        }

        [Fact]
        public void Bali1InstanceDataStoresTheInstance()
        {
            using (var api = new LiveApiServer())
            {
                api.Call("POST", "/api/instances", "id=I1&name=Order 7");
                // The run from Run is disposed after the check. A newly created instance is
                // expected with status Active.
                using (var run = Run(api, Bali("instancedata", "Instances", "{\"InstanceId\":\"I1\"}")))
                    Assert.Equal(new[] { "I1|Order 7|Active" }, Rows(run, "select InstanceId, Name, Status from Instances"));
            }
        }

        [Fact]
        public void Bali1WorkItemDataStoresTheTasks()
        {
            using (var api = new LiveApiServer())
            {
                api.Call("POST", "/api/instances", "id=I1");
                api.Call("POST", "/api/instances/I1/tasks", "name=Approve&deadline=2030-01-01");
                // The task's name, status Open and deadline string are expected to reach the Tasks
                // table unchanged.
                using (var run = Run(api, Bali("workitemdata", "Tasks", "{\"InstanceId\":\"I1\"}")))
                    Assert.Equal(new[] { "I1|Approve|Open|2030-01-01" }, Rows(run, "select InstanceId, Name, Status, DeadlineDate from Tasks"));
            }
        }

        [Fact]
        public void Bali1FormFieldChangesStoresTheChangesAndThePosition()
        {
            using (var api = new LiveApiServer())
            {
                // The instance id here is assigned by the server, so it is read from InstanceId
                // and built into the expected rows.
                var instanceId = JObject.Parse(api.Call("POST", "/api/instances", "app=A1&dataid=F1&color=red&size=L"))["InstanceId"].ToString();
                // Only changes of application A1 in form F1 are asked for. Each field given at
                // creation counts as one change.
                using (var run = Run(api, Bali("formfieldchanges", "Changes", "{\"ApplicationIds\":[\"A1\"],\"FormFieldDataIds\":[\"F1\"]}")))
                {
                    // color and size become changes 1 and 2, in the order the fields were given.
                    Assert.Equal(new[] { "1|" + instanceId + "|F1|color|red", "2|" + instanceId + "|F1|size|L" },
                        Rows(run, "select Id, InstanceId, DataFormDataId, DataFormFieldName, Value from Changes order by Id"));
                    // Changes_Meta keeps LastPosition, the highest change id stored (2 here).
                    // FormDataRuleTests shows a later run continuing from it.
                    Assert.Equal(new[] { "2" }, Rows(run, "select Value from Changes_Meta where Key = 'LastPosition'"));
                }
            }
        }

        [Fact]
        public void GetBaliListStoresTheListsRowsAndLaterOnlyTheNewOnes()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // The definition has Name at DataIndex 2, a Hidden column Secret at 3, and
                // Instance_CombinedStatus at 1 with Datatype complex. The assert below expects the
                // stored rows as object id, status word and name. Secret is left out, and the
                // complex status is reduced to its StatusWord.
                api.Call("POST", "/api/lists/L1/definition", "{\"Type\":\"Instances\",\"Columns\":[" +
                    "{\"DataIndex\":2,\"Name\":\"Instance_Name\",\"Heading\":\"Name\"},{\"DataIndex\":3,\"Name\":\"Secret\",\"Heading\":\"Secret\",\"Hidden\":true}," +
                    "{\"DataIndex\":1,\"Name\":\"Instance_CombinedStatus\",\"Datatype\":\"complex\",\"Heading\":\"Status\"}]}", "application/json");
                // Every row starts three days back and carries the same Secret and status. The
                // second row's name holds an apostrophe, which must survive the insert into
                // sqlite.
                Func<string, string, string> row = (id, name) => "{\"Instance_ObjectID\":\"" + id + "\",\"Instance_Name\":\"" + name + "\",\"Secret\":\"x\"," +
                    "\"Instance_StartDate\":\"" + DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",\"Instance_CombinedStatus\":{\"StatusWord\":\"Open\"}}";
                api.Call("POST", "/api/lists/L1", "[" + row("a", "Alfa") + "," + row("b", "O'Neil") + "]", "application/json");
                // A run reads up to its start, to the second: a row of that same second comes next time.
                Thread.Sleep(1000);
                // The same action is used for both runs, so the second run must find the list's
                // stored state from the first.
                var action = "<getbalilist id=\"list\" listid=\"L1\" sqlitedatasource=\"db\" url=\"" + api.Url + "\"></getbalilist>";

                Run(api, action, run);
                Assert.Contains("2 rows were fetched", run.Log);
                Assert.Equal(new[] { "a|Open|Alfa", "b|Open|O'Neil" }, Rows(run, "select * from List_L1 order by 1"));

                // Only row c is added. The second run must fetch just that one row, and the table
                // must grow to 3, so rows are appended rather than replaced.
                api.Call("POST", "/api/lists/L1", row("c", "Cesar"), "application/json");
                Thread.Sleep(1000);
                Run(api, action, run);
                Assert.Contains("1 rows were fetched", run.Log);
                Assert.Equal(3, Rows(run, "select * from List_L1").Count);
                // List keeps a single lastRun row for L1 even after two runs.
                Assert.Single(Rows(run, "select lastRun from List where listId = 'L1'"));

                // Without listid the action refuses to run and logs the error asserted below.
                Run(api, "<getbalilist id=\"list\" sqlitedatasource=\"db\" url=\"" + api.Url + "\"></getbalilist>", run);
                Assert.Contains("Error: The action requires data in parameter ListId", run.Log);
            }
        }

        [Fact]
        public void PivotDataFormTurnsStoredFieldsIntoOneRowPerInstance()
        {
            using (var run = new AgentRun(null))
            {
                // FieldData is filled directly; I2 has a color but no size.
                Rows(run, "create table FieldData (InstanceId, DataId, Id, Value); insert into FieldData values ('I1','F1','color','red'), ('I1','F1','size','L'), ('I2','F1','color','blue')");
                // The query renames its columns to instanceId, dataIdFieldId (DataId and Id joined
                // by a dot, e.g. F1.color) and value, the shape pivotdataform reads. dumpquery
                // stores the pivot in db as table Pivoted.
                Run(null, "<query id=\"fields\" datasource=\"db\">select InstanceId instanceId, DataId || '.' || Id dataIdFieldId, Value value from FieldData</query>" +
                    "<pivotdataform id=\"pivot\" queryid=\"fields\"></pivotdataform><dumpquery id=\"Pivoted\" queryid=\"pivot\" format=\"sqlite\" datasource=\"db\"></dumpquery>", run);
                // Square brackets quote the dotted column names. I2's missing size reads back
                // empty.
                Assert.Equal(new[] { "I1|red|L", "I2|blue|" }, Rows(run, "select instanceId, [F1.color], [F1.size] from Pivoted order by 1"));
            }
        }

        [Fact]
        public void PivotFormChangesKeepsTheLatestValueOfEachField()
        {
            using (var run = new AgentRun(null))
            {
                // The Id 4 row is inserted before Id 3. I1's color is set twice, red at Id 1 and
                // green at Id 3, and only green is expected to remain.
                Rows(run, "create table Changes (Id integer, ApplicationId, InstanceId, DataFormDataId, DataFormFieldName, Value);" +
                    "insert into Changes values (1,'A1','I1','F1','color','red'), (2,'A1','I2','F1','color','blue'), (4,'A1','I1','F1','size','L'), (3,'A1','I1','F1','color','green')");
                Run(null, "<query id=\"changes\" datasource=\"db\">select * from Changes</query>" +
                    "<pivotformchanges id=\"pivot\" queryid=\"changes\" targettablename=\"Orders\"></pivotformchanges><dumpquery id=\"Pivoted\" queryid=\"pivot\" format=\"sqlite\" datasource=\"db\"></dumpquery>", run);
                // select * gives instanceId followed by the field columns. I2 never had a size, so
                // its last value is empty.
                Assert.Equal(new[] { "I1|green|L", "I2|blue|" }, Rows(run, "select * from Pivoted order by 1"));
            }
        }
    }
}
