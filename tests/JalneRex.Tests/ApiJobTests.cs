/*
 * End-to-end tests that run the agent as its own process against a local API server, each from a
 * generated agent.xml whose one task fires on a once trigger. A test seeds data with api.Call,
 * runs the agent until it exits with RunToExit, then checks log.txt through run.Log and reads back
 * with api.Call what the agent wrote. Tests that need files beside the agent create the AgentRun
 * with no config, write those files, and only then call WriteConfig, so the paths the config names
 * already exist when the run starts.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The jobs that talk to the Live API, through JalneRex.exe against the API stand-in.
    /// </summary>
    public class ApiJobTests
    {
        /// <summary>
        /// Builds the agent.xml. api.ConfigElements() supplies the connection elements, and an
        /// empty datasources string leaves out the datasources element altogether. The actions go
        /// into one task, job, on the once trigger start, and the error handler logs
        /// $failedActionText$ so that a failing action leaves its text in log.txt. The final ""
        /// replaces the default debug="true" attributes, so the config element holds only
        /// id="test".
        /// </summary>
        private static string Config(LiveApiServer api, string datasources, string actions) =>
            AgentRun.Config(api.ConfigElements() +
                (datasources == "" ? "" : "<datasources>" + datasources + "</datasources>") +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>" +
                "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>" +
                "<on event=\"error\"><log>on error: $failedActionText$</log></on>", "");

        /// <summary>
        /// Blocks until the agent exits by itself. RunToExit throws TimeoutException, with the log
        /// in its message, after 60 seconds. The caller owns the returned run and must dispose it,
        /// which ends its processes and deletes its folder.
        /// </summary>
        private static AgentRun Run(LiveApiServer api, string datasources, string actions)
        {
            var run = new AgentRun(Config(api, datasources, actions));
            run.RunToExit();
            return run;
        }

        [Fact]
        public void StartsTriggersWhenTheApiIsReachable()
        {
            // Nested using blocks end innermost first, so the agent run is disposed before the API
            // server.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "", "<log>ran with the api</log>"))
            {
                // Both lines must appear: the agent reached its triggers, and the task's log
                // action then ran.
                Assert.Contains("Starting triggers...", run.Log);
                Assert.Contains("ran with the api", run.Log);
            }
        }

        [Fact]
        public void UnreachableApiRunsTheConfigErrorActionsWithTheErrorText()
        {
            // Built by hand because no API server exists in this test. The apiurl points at a port
            // from Servers.FreePort(), and no server is started on that port here.
            var config = AgentRun.Config("<apiurl>http://127.0.0.1:" + Servers.FreePort() + "/api</apiurl>" +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>" +
                "<tasks><task trigger=\"start\"><log>should not run</log></task></tasks>" +
                "<on event=\"error\"><log>on error: $failedActionText$</log></on>", "");
            using (var run = new AgentRun(config))
            {
                run.RunToExit();
                // $failedActionText$ expands to the connection error, which starts with the
                // configured URL. Only this prefix is checked because the port differs on each
                // run.
                Assert.Contains("on error: Error connecting to Dorvetra Live API at http://127.0.0.1:", run.Log);
                // When the connection fails, the task on the start trigger must not run.
                Assert.DoesNotContain("should not run", run.Log);
            }
        }

        [Fact]
        public void InvokeRestApiCallsAPathBelowTheApiUrl()
        {
            // pathandquery is joined below the apiurl, and the element text name=apple is the
            // request body.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "", "<invokerestapi id=\"add\" httpmethod=\"POST\" pathandquery=\"/lists/fruit\">name=apple</invokerestapi>"))
            {
                Assert.Contains("completed successfully", run.Log);
                // The list is read back through the same server; the name of its first row must be
                // apple.
                Assert.Equal("apple", JArray.Parse(api.Call("GET", "/api/lists/fruit?skip=0&take=10"))[0]["name"].ToString());
            }
        }

        [Fact]
        public void HttpRequestSendsHeadersAndTurnsAJsonReplyIntoARow()
        {
            // The get row takes its columns from the JSON reply, and $get.X-Test$ in the post body
            // reads the header value that the first request sent.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "",
                "<httprequest id=\"get\" url=\"" + api.Root + "/echo?q=1\" headers=\"X-Test=abc\" accept=\"application/json\"></httprequest>" +
                "<httprequest id=\"post\" url=\"" + api.Root + "/echo\" method=\"POST\" contenttype=\"application/json\" accept=\"application/json\">{\"name\":\"$get.X-Test$\"}</httprequest>" +
                "<log>get $get.method$ $get.q$, post $post.method$ $post.name$</log>"))
            {
                // Traced: get gives method GET and q=1 from its query string; post gives method
                // POST and name abc, which came into the body from $get.X-Test$.
                Assert.Contains("get GET 1, post POST abc", run.Log);
            }
        }

        [Fact]
        public void HttpRequestSendsAHeaderValueHoldingEqualsSigns()
        {
            // Both header values hold equals signs, one trailing and one inside.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "",
                "<httprequest id=\"get\" url=\"" + api.Root + "/echo\" headers=\"X-Key=YWI=,X-Test=a=b\" accept=\"application/json\"></httprequest>" +
                "<log>key $get.X-Key$ test $get.X-Test$</log>"))
            {
                // The test requires that each header is split only at its first equals sign: YWI=
                // keeps its trailing sign, and a=b keeps its inner one.
                Assert.Contains("key YWI= test a=b", run.Log);
            }
        }

        [Fact]
        public void RestAdapterPagesListsAndGets()
        {
            using (var api = new LiveApiServer())
            {
                // 120 rows fill more than one page, so a query returns them all only if it follows
                // the paging to the end.
                var rows = new JArray();
                for (int i = 0; i < 120; i++)
                    rows.Add(new JObject { ["n"] = i.ToString() });
                // Lists are read with skip/take and collections with start/max, so this covers
                // both layouts.
                api.Call("POST", "/api/lists/big", rows.ToString(), "application/json");
                api.Call("POST", "/api/collections/many", rows.ToString(), "application/json");
                using (var run = Run(api, "<datasource id=\"rest\" adapter=\"rest\"></datasource>",
                    "<query id=\"list\" datasource=\"rest\">/lists/big</query><query id=\"coll\" datasource=\"rest\">/collections/many</query>"))
                {
                    Assert.Contains("Queried datasource \"rest\" successfully. The query returned 120 rows.", run.Log);
                    // Count counts occurrences that do not overlap, so 2 means each of the two
                    // queries logged the full 120.
                    Assert.Equal(2, run.Count("The query returned 120 rows."));
                }
            }
        }

        [Fact]
        public void RestAdapterDownloadsAFileAndPostsAForm()
        {
            // Started with no config so that report.txt exists before the first WriteConfig. The
            // same folder then serves two runs with different configs.
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // Creates instance I1 with data F1; the file upload below adds to its objects.
                var instance = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=F1"));
                File.WriteAllText(run.PathOf("report.txt"), "file body");
                // First run: the post datasource sets method POST. The query text holds the path
                // before | and the form body name=pear after it.
                run.WriteConfig(Config(api, "<datasource id=\"rest\" adapter=\"rest\"></datasource><datasource id=\"post\" adapter=\"rest\"><method>POST</method></datasource>",
                    "<query id=\"q\" datasource=\"post\">/collections/posted|name=pear</query>"));
                run.RunToExit();
                // The posted row must be the first entry of the collection's Data.
                Assert.Equal("pear", JObject.Parse(api.Call("GET", "/api/collections/posted?start=0&max=10"))["Data"][0]["name"].ToString());

                // The file is uploaded directly with a login ticket, not through the agent, so
                // that the second run has a file to download.
                var upload = new System.Net.WebClient();
                upload.Headers["Ticket"] = LoginTicket(api);
                upload.UploadFile(api.Url + "/instances/I1/objects", run.PathOf("report.txt"));
                // The second entry of the instance's Objects is taken as the uploaded file.
                var fileId = JObject.Parse(api.Call("GET", "/api/instances/I1"))["Objects"][1]["Id"].ToString();
                var target = run.PathOf("downloaded.txt");
                // Second run: the part after | is a local path, and the file's body must land
                // there.
                run.WriteConfig(Config(api, "<datasource id=\"rest\" adapter=\"rest\"></datasource>",
                    "<query id=\"q\" datasource=\"rest\">/objects/" + fileId + "/file|" + target + "</query>"));
                run.RunToExit();
                Assert.Equal("file body", File.ReadAllText(target));
            }
        }

        /// <summary>
        /// Posts the key, user and password as a form-url-encoded body and returns the Ticket field
        /// of the JSON reply.
        /// </summary>
        private static string LoginTicket(LiveApiServer api)
        {
            using (var client = new System.Net.WebClient())
            {
                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return JObject.Parse(client.UploadString(api.Url + "/login",
                    "apikey=" + LiveApiServer.ApiKey + "&username=" + LiveApiServer.User + "&password=" + LiveApiServer.Password))["Ticket"].ToString();
            }
        }

        [Fact]
        public void RestObjectsAdapterListsAnInstancesObjects()
        {
            using (var api = new LiveApiServer())
            {
                // Items[0].Id is the id that the restobjects query must list for I1.
                var id = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=F1"))["Items"][0]["Id"].ToString();
                using (var run = Run(api, "<datasource id=\"objects\" adapter=\"restobjects\"></datasource>",
                    "<query id=\"objs\" datasource=\"objects\">/instances/I1/objects</query><log>object $objs.Id$</log>"))
                {
                    // $objs.Id$ expands to the Id column of the first row the query returned.
                    Assert.Contains("object " + id, run.Log);
                }
            }
        }

        [Fact]
        public void ApplicationMessageAdapterReadsEveryUnreadMessage()
        {
            using (var api = new LiveApiServer())
            {
                var rows = new JArray();
                // Posts 150 messages to the queue named orders, which the datasource body names.
                for (int i = 0; i < 150; i++)
                    rows.Add(new JObject { ["order"] = "o" + i });
                api.Call("POST", "/api/applicationmessages/orders", rows.ToString(), "application/json");
                using (var run = Run(api,
                    "<datasource id=\"msgs\" adapter=\"applicationmessage\"><queryurl>" + api.Url + "/v1.0/applicationmessages</queryurl>" +
                    "<method>POST</method><body>{\"queueName\":\"orders\"}</body></datasource>",
                    "<query id=\"m\" datasource=\"msgs\">x</query><log>first $m.order$</log>"))
                {
                    // All 150 must come back from one query.
                    Assert.Contains("The query returned 150 rows.", run.Log);
                    // The first row must be o0, so the messages keep the order in which they were
                    // posted.
                    Assert.Contains("first o0", run.Log);
                }
            }
        }

        [Fact]
        public void UpdateFormFieldWritesAFieldOfTheInstancesForm()
        {
            using (var api = new LiveApiServer())
            {
                var id = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=F1"))["Items"][0]["Id"].ToString();
                // &amp; is XML escaping for the ampersand.
                using (var run = Run(api, "", "<updateformfield instanceid=\"I1\"><param formid=\"F1\" fieldid=\"status\">done &amp; dusted</param>\n</updateformfield>"))
                {
                    // The stored JSON Value must hold a plain &, so the escaped text is decoded
                    // before the field is written.
                    Assert.Contains("\"Value\":\"done & dusted\"", api.Call("GET", "/api/objects/" + id + "/fields"));
                }
            }
        }

        [Fact]
        public void SendMessageSendsQueryRowsWithAttachmentsAndDeletesThem()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // The attachment sits in its own folder out, so that its removal after sending can
                // be checked.
                Directory.CreateDirectory(run.PathOf("out"));
                File.WriteAllText(run.PathOf("out/a.txt"), "attached");
                // Each row of rows.xml gives one message: the name goes into $rows.name$, and the
                // attachments column holds the file's full path.
                File.WriteAllText(run.PathOf("rows.xml"), "<rows><row><name>Alfa</name><attachments>" + run.PathOf("out/a.txt") + "</attachments></row></rows>");
                run.WriteConfig(Config(api, "<datasource id=\"rows\" adapter=\"xml\"><uri>rows.xml</uri></datasource>",
                    "<query id=\"rows\" datasource=\"rows\">//row</query>" +
                    "<sendmessage queryid=\"rows\" applicationid=\"A1\" message=\"new\" includeattachments=\"true\"><param name=\"customer\">$rows.name$</param>\n<attachment name=\"document\">x</attachment>\n</sendmessage>"));
                run.RunToExit();
                // Data[0] is the instance that the message to A1 started; its JSON must hold both
                // the param value and the attached file's name.
                var instanceId = JObject.Parse(api.Call("GET", "/api/apps/A1/instances"))["Data"][0]["Id"].ToString();
                var instance = api.Call("GET", "/api/instances/" + instanceId);
                Assert.Contains("Alfa", instance);
                Assert.Contains("a.txt", instance);
                // The folder must be gone after sending, so it is removed together with the
                // attachment it held.
                Assert.False(Directory.Exists(run.PathOf("out")));
            }
        }

        [Fact]
        public void SendMessageTakesAVariableApplicationIdAtARootApiUrl()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // The application id comes from the row, $rows.app$ = A3, not from a literal.
                File.WriteAllText(run.PathOf("rows.xml"), "<rows><row><app>A3</app></row></rows>");
                // One sendmessage is bound to the query and one is not; the second still resolves
                // $rows.app$ from the query's result. Replace moves the apiurl from api.Url to
                // api.Root plus a slash, so the API is configured at its root.
                run.WriteConfig(Config(api, "<datasource id=\"rows\" adapter=\"xml\"><uri>rows.xml</uri></datasource>",
                    "<query id=\"rows\" datasource=\"rows\">//row</query><sendmessage queryid=\"rows\" applicationid=\"$rows.app$\" message=\"new\"><param name=\"n\">1</param>\n</sendmessage>" +
                    "<sendmessage applicationid=\"$rows.app$\" message=\"new\"><param name=\"n\">2</param>\n</sendmessage>").Replace(api.Url, api.Root + "/"));
                run.RunToExit();
                // Both messages must reach A3, giving 2 instances.
                Assert.Equal(2, JObject.Parse(api.Call("GET", "/api/apps/A3/instances"))["Data"].Count());
            }
        }

        [Fact]
        public void SendMessageToAnApplicationStartsAnInstance()
        {
            // $sent.InstanceId$ reads the InstanceId column of the sendmessage's own result.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "", "<sendmessage id=\"sent\" applicationid=\"A2\" message=\"start\"><param name=\"customer\">Beta</param>\n</sendmessage><log>instance $sent.InstanceId$</log>"))
            {
                // The instance that the message to A2 started must be the one named in the log,
                // and it must hold the param value Beta.
                var instanceId = JObject.Parse(api.Call("GET", "/api/apps/A2/instances"))["Data"][0]["Id"].ToString();
                Assert.Contains("instance " + instanceId, run.Log);
                Assert.Contains("Beta", api.Call("GET", "/api/instances/" + instanceId));
            }
        }

        [Fact]
        public void SendMessageToAnInstanceFillsItsTemplateAndSendsTheMessage()
        {
            using (var api = new LiveApiServer())
            {
                // I1 is created with data T1, and Items[0].Id is the object whose fields the
                // template param T1 must fill.
                var formId = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=T1"))["Items"][0]["Id"].ToString();
                using (var run = Run(api, "", "<sendmessage instanceid=\"I1\" message=\"approve\"><param name=\"template\">T1</param>\n<param name=\"comment\">looks good</param>\n</sendmessage>"))
                {
                    // The comment param must land in the template's fields, and the message name
                    // approve in the instance.
                    Assert.Contains("looks good", api.Call("GET", "/api/objects/" + formId + "/fields"));
                    Assert.Contains("approve", api.Call("GET", "/api/instances/I1"));
                }
            }
        }

        [Fact]
        public void UploadFileToInstanceAddsTheFile()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                api.Call("POST", "/api/instances", "id=I1&dataid=F1");
                File.WriteAllText(run.PathOf("upload.txt"), "12345");
                // Each file row holds the full path of the file to upload.
                File.WriteAllText(run.PathOf("files.xml"), "<files><file><path>" + run.PathOf("upload.txt") + "</path></file></files>");
                run.WriteConfig(Config(api, "<datasource id=\"files\" adapter=\"xml\"><uri>files.xml</uri></datasource>",
                    "<query id=\"files\" datasource=\"files\">//file</query><uploadfiletoinstance id=\"up\" queryid=\"files\" instanceid=\"I1\"></uploadfiletoinstance>"));
                run.RunToExit();
                // The action logs its id-less name with Successful, and the instance must then
                // list upload.txt.
                Assert.Contains("uploadfiletoinstance - Successful", run.Log);
                Assert.Contains("upload.txt", api.Call("GET", "/api/instances/I1"));
            }
        }

        [Fact]
        public void SendXmlMessagePostsItsXml()
        {
            // The element's XML content, <invoice>, is the body posted to the url.
            using (var api = new LiveApiServer())
            using (var run = Run(api, "", "<sendxmlmessage id=\"xml\" url=\"" + api.Url + "/messages/xml\"><invoice><number>7</number></invoice></sendxmlmessage>"))
            {
                // The log must show the posted root element name, invoice, in JSON, and the server
                // must have stored the body with <number>7</number>.
                Assert.Contains("\"root\":\"invoice\"", run.Log);
                Assert.Contains("<number>7</number>", api.Call("GET", "/api/messages/xml"));
            }
        }
    }
}
