/*
 * Unit tests, run inside the test process, of the agent's config model, variable expansion and
 * task running. Read deserializes a fragment with XmlSerializer on a worker task and fails after
 * 20 seconds, so a reader that never ends fails the test instead of hanging it. The reading tests
 * cover defaults, elements written on one line, and self-closing or empty elements. The last tests
 * build a Task from XML, run it through GetInstance(settings).Run(), and check its results and
 * side effects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration;
using Dorvetra.IntegrationAgent.Configuration.Actions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the program's jobs rest on: reading agent.xml, variables, and running actions.
    /// </summary>
    public class CoreRuleTests
    {
        /// <summary>
        /// Returns the deserialized T. If the read itself throws, Result rethrows it wrapped in an
        /// AggregateException.
        /// </summary>
        private static T Read<T>(string xml)
        {
            // A reader that stops advancing spins for ever: a read that takes long fails.
            var read = System.Threading.Tasks.Task.Run(() =>
            {
                using (var reader = XmlReader.Create(new StringReader(xml)))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            });
            Assert.True(read.Wait(20000), "reading " + typeof(T).Name + " does not end");
            return read.Result;
        }

        [Fact]
        public void ConfigReadingAppliesDefaults()
        {
            // Edge cases are mixed in: a non-numeric apidelay, element names in other case (URI,
            // Period), empty elements, an unknown action, and disabled items.
            var config = Read<Config>(@"<config id=""c"">
  <apidelay>not a number</apidelay>
  <variables>
    <variable name=""folder"">/data</variable>
  </variables>
  <datasources>
    <datasource id=""d"" adapter=""xml"">
      <empty/>
      <URI>a.xml</URI>
    </datasource>
  </datasources>
  <triggers>
    <trigger id=""t"" type=""timer"">
      <Period>00:00:05</Period>
    </trigger>
    <trigger id=""off"" type=""manual"" enabled=""false"" log=""false"">
      <empty/>
      <x>1</x>
    </trigger>
  </triggers>
  <tasks>
    <task id=""a"" trigger=""t"">
      <log>one</log>
      <unknownaction>skipped</unknownaction>
      <log enabled=""false"">two</log>
    </task>
    <task id=""b"" trigger=""t"" enabled=""false"" log=""false"">
      <log>three</log>
    </task>
  </tasks>
</config>");

            // Enabled and debug that are not set default to true and false, an apidelay that does
            // not parse falls back to 0, and variables are keyed by their name attribute.
            Assert.True(config.ConfigSettings.Enabled);
            Assert.False(config.ConfigSettings.Debug);
            Assert.Equal(0, config.ConfigSettings.ApiDelay);
            Assert.Equal("/data", config.ConfigSettings.Variables["folder"]);

            Assert.True(config.Triggers["t"].Enabled);
            Assert.True(config.Triggers["t"].Log);
            // Settings are stored under lower-case names: Period is found as period, and URI as
            // uri.
            Assert.Equal("00:00:05", config.Triggers["t"].Settings["period"]);
            Assert.False(config.Triggers["off"].Enabled);
            Assert.False(config.Triggers["off"].Log);
            // Unknown child elements of a trigger, such as x, are kept as settings under their own
            // name.
            Assert.Equal("1", config.Triggers["off"].Settings["x"]);
            Assert.Equal("a.xml", config.ConfigSettings.DataSources["d"].Settings["uri"]);

            var tasks = new List<Task>(config.Tasks);
            Assert.Equal(new[] { "a", "b" }, new[] { tasks[0].Id, tasks[1].Id });
            Assert.True(tasks[0].Enabled && tasks[0].Log);
            Assert.False(tasks[1].Enabled || tasks[1].Log);
            // Two actions, not three: the unknown action is skipped, and the disabled log is kept
            // with Enabled false.
            Assert.Equal(2, tasks[0].Actions.Count);
            Assert.False(new List<IAction>(tasks[0].Actions)[1].Enabled);
        }

        [Fact]
        public void ConfigWrittenOnOneLineLoadsEveryElement()
        {
            // Written with no whitespace between elements. Both configs and each of their triggers
            // must load, so no element is swallowed when it starts directly after an end tag.
            var agent = Read<AgentConfig>("<agent><config id=\"a\"><triggers><trigger id=\"x\" type=\"once\"></trigger></triggers></config>" +
                "<config id=\"b\"><triggers><trigger id=\"y\" type=\"once\"></trigger></triggers></config></agent>");
            Assert.Equal("x", agent.Configs["a"].Triggers.Keys.Single());
            Assert.Equal("y", agent.Configs["b"].Triggers.Keys.Single());

            // Each repeated child is written twice back to back, so each list or dictionary reader
            // must go on to the second entry; the asserts check the second entry, or both.
            var config = Read<Config>("<config id=\"c\"><apiurl>http://127.0.0.1/</apiurl><apikey>k</apikey>" +
                "<variables><variable name=\"a\">1</variable><variable name=\"b\">2</variable></variables>" +
                "<datasources><datasource id=\"d\" adapter=\"xml\"><uri>a.xml</uri><xslt>b.xslt</xslt></datasource><datasource id=\"e\" adapter=\"xml\"><uri>e.xml</uri></datasource></datasources>" +
                "<triggers><trigger id=\"t\" type=\"timer\"><period>00:00:05</period><duetime>00:00:01</duetime></trigger></triggers>" +
                "<tasks><task id=\"a\" trigger=\"t\"><log>one</log><log>two</log>" +
                "<query id=\"q\" datasource=\"d\" filtered=\"true\"><text>//x</text><filters><equals field=\"f\">1</equals><equals field=\"g\">2</equals><notequals field=\"h\">3</notequals></filters></query>" +
                "<signal message=\"m\"><param name=\"p\">1</param><param name=\"q\">2</param></signal>" +
                "<signalreply signal=\"s\"><param name=\"p\">1</param><param name=\"q\">2</param></signalreply>" +
                "<rmqsendmessage message=\"m\"><param name=\"p\">1</param><param name=\"q\">2</param></rmqsendmessage>" +
                "<sendmessage message=\"m\"><param name=\"p\">1</param><param name=\"q\">2</param><attachment name=\"x\">x</attachment><attachment name=\"y\">y</attachment></sendmessage>" +
                "<updateformfield instanceid=\"i\"><param fieldid=\"p\">1</param><param fieldid=\"q\">2</param></updateformfield>" +
                "<invokewebservice uri=\"u\"><param name=\"p\">1</param><param name=\"q\">2</param></invokewebservice>" +
                "<callws url=\"u\"><header name=\"p\">1</header><header name=\"q\">2</header><outputparam name=\"o\">/a</outputparam><outputparam name=\"r\">/b</outputparam><namespace prefix=\"n\">urn:n</namespace><namespace prefix=\"m\">urn:m</namespace></callws>" +
                "<filter cacheid=\"c\"><equals field=\"p\">1</equals><equals field=\"q\">2</equals></filter>" +
                "<cache cacheid=\"c\"><field name=\"p\">1</field><field name=\"q\">2</field></cache>" +
                "<directoryusersync><field name=\"p\">1</field><field name=\"q\">2</field></directoryusersync>" +
                "<directorygroupsync><field name=\"p\">1</field><field name=\"q\">2</field></directorygroupsync>" +
                "<directoryusergroupsync><field name=\"p\">1</field><field name=\"q\">2</field></directoryusergroupsync>" +
                "<replicatevalueset><field name=\"p\">1</field><field name=\"q\">2</field></replicatevalueset>" +
                "<addgroupsforuser><group>g1</group><group>g2</group></addgroupsforuser>" +
                "</task><task id=\"b\" trigger=\"t\"><log>three</log></task></tasks></config>");

            Assert.Equal("k", config.ConfigSettings.ApiKey);
            Assert.Equal("2", config.ConfigSettings.Variables["b"]);
            Assert.Equal("b.xslt", config.ConfigSettings.DataSources["d"].Settings["xslt"]);
            Assert.Equal("e.xml", config.ConfigSettings.DataSources["e"].Settings["uri"]);
            Assert.Equal("00:00:01", config.Triggers["t"].Settings["duetime"]);
            var tasks = new List<Task>(config.Tasks);
            Assert.Equal(new[] { "a", "b" }, tasks.ConvertAll(t => t.Id));
            // Actions keep document order: 0 and 1 are the logs, 2 the query, and then one per
            // element up to addgroupsforuser at 16.
            var actions = new List<IAction>(tasks[0].Actions);
            Assert.Equal("two", ((LogAction)actions[1]).LogText);
            var query = (QueryAction)actions[2];
            // Filters are grouped by FilterType, with keys in document order: f and g are under
            // Equals, h under NotEquals.
            Assert.Equal(new[] { "f", "g" }, query.FilterOperators[QueryAction.FilterType.Equals].Keys);
            Assert.Equal("h", query.FilterOperators[QueryAction.FilterType.NotEquals].Keys.Single());
            Assert.Equal("2", ((SignalAction)actions[3]).Params["q"]);
            Assert.Equal("2", ((SignalReplyAction)actions[4]).Params["q"]);
            Assert.Equal("2", ((RabbitMQSendMessageAction)actions[5]).Params["q"]);
            var send = (SendMessageAction)actions[6];
            Assert.Equal("2", send.Params["q"]);
            Assert.Equal(new[] { "x", "y" }, send.Attachments);
            // Form field values are a list read by position, so [1] is the second param, q.
            Assert.Equal("q", ((UpdateFormFieldAction)actions[7]).FormFieldValues[1].FieldId);
            Assert.Equal("2", ((InvokeWebServiceAction)actions[8]).Params["q"]);
            var callws = (CallWSAction)actions[9];
            Assert.Equal(new[] { "p", "q" }, callws.Headers.Keys);
            Assert.Equal(2, callws.OutputParams.Count);
            Assert.Equal("urn:m", callws.Namespaces["m"]);
            Assert.Equal("2", ((FilterAction)actions[10]).Operators["q"]);
            Assert.Equal("2", ((CacheAction)actions[11]).Fields["q"]);
            Assert.Equal("2", ((DirectoryUserSyncAction)actions[12]).Fields["q"]);
            Assert.Equal("2", ((DirectoryGroupSyncAction)actions[13]).Fields["q"]);
            Assert.Equal("2", ((DirectoryUserGroupSyncAction)actions[14]).Fields["q"]);
            Assert.Equal("2", ((ReplicateValueSetAction)actions[15]).Fields["q"]);
            Assert.Equal(new[] { "g1", "g2" }, ((AddGroupsForUserAction)actions[16]).Groups);
        }

        [Fact]
        public void SelfClosingAndEmptyElementsAreReadForTheirAttributes()
        {
            // Mixes self-closing elements, an element holding only a comment, filters written
            // before text, params with no text, and unknown children named other; each reader must
            // skip these and still reach the next sibling.
            var config = Read<Config>(@"<config id=""c"">
  <variables>
    <!-- none yet -->
  </variables>
  <triggers>
    <trigger id=""go"" type=""once""/>
  </triggers>
  <tasks>
    <task id=""a"" trigger=""go"">
      <delay delaytimeseconds=""2""/>
      <query id=""q"" datasource=""d"" filtered=""true"">
        <filters><equals field=""f"">1</equals></filters>
        <text>//x</text>
      </query>
      <signal message=""m"" ttl=""5""><param name=""e""/><other/></signal>
      <signalreply signal=""s""><param name=""e""/><other/></signalreply>
      <rmqsendmessage message=""m""><param name=""e""/><other/></rmqsendmessage>
      <join id=""j"" left=""l"" right=""r""><on left=""a"" right=""b""/></join>
      <generatefile id=""g""><param key=""k"" value=""v""/></generatefile>
      <sendmessage message=""m""><attachment name=""x""/></sendmessage>
      <on event=""error"">
        <createfile id=""f"" queryid=""q"" filename=""out.xml""/>
      </on>
      <parseplocklista id=""p"" file=""list.txt"">content</parseplocklista>
      <log>after</log>
    </task>
  </tasks>
</config>");

            Assert.Equal("once", config.Triggers["go"].Type);
            var task = new List<Task>(config.Tasks)[0];
            var actions = new List<IAction>(task.Actions);
            // Traced indexes: delay 0, query 1, signal 2, signalreply 3, rmqsendmessage 4, join 5,
            // generatefile 6, sendmessage 7, parseplocklista 8, log 9. The on element takes no
            // slot in Actions; it becomes the task's error handler.
            Assert.Equal(2, ((DelayAction)actions[0]).DelayTimeSeconds);
            Assert.Equal("f", ((QueryAction)actions[1]).FilterOperators[QueryAction.FilterType.Equals].Keys.Single());
            Assert.Equal(5, ((SignalAction)actions[2]).TTL);
            Assert.Equal("b", ((JoinAction)actions[5]).Ons.Single().Right);
            Assert.Equal("v", ((GenerateFileAction)actions[6]).ValueReplacements.Single().Value);
            Assert.Equal("x", ((SendMessageAction)actions[7]).Attachments.Single());
            Assert.Equal("after", ((LogAction)actions[9]).LogText);
            // The handler is found under its event name. Its single self-closing createfile still
            // reads its attributes and defaults Enabled to true.
            var createFile = (CreateFileAction)new List<IAction>(((OnAction)task.Handlers["error"]).Actions).Single();
            Assert.True(createFile.Enabled);
            Assert.Equal("out.xml", createFile.FileName);

            // The self-closing field e and the unknown other are skipped, so only p and q remain,
            // in order.
            var users = Read<ReplicateUsersAction>("<replicateusers><field name=\"e\"/><other/><field name=\"p\">1</field><field name=\"q\">2</field></replicateusers>");
            Assert.Equal(new[] { "p", "q" }, users.Fields.Keys);
        }

        [Fact]
        public void VariablesTakeTheFirstRowOfTheNamedResult()
        {
            // Two rows: only the first row is used, so Second never appears in any expansion.
            var table = new DataTable();
            table.Columns.Add("name");
            table.Rows.Add("O'Brien");
            table.Rows.Add("Second");
            var results = new Dictionary<string, IActionResult>
            {
                { "people", new ActionResult { Success = true, Data = table } },
                { "stop", new ActionResult { Success = false, ResultText = "disk full" } },
                { "none", new ActionResult { Success = true, Data = table.Clone() } }
            };

            // $result.column$ takes that column from the first row of the named result.
            Assert.Equal("Hi O'Brien", VariableHelper.ProcessVariables(results, "Hi $people.name$"));
            // The #sqldata# prefix doubles single quotes for a SQL literal: O'Brien becomes
            // O''Brien.
            Assert.Equal("'O''Brien'", VariableHelper.ProcessVariables(results, "'$#sqldata#people.name$'"));
            // A missing column expands to empty text, while a token naming an unknown result is
            // left as written.
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$people.missing$]"));
            Assert.Equal("$other.name$", VariableHelper.ProcessVariables(results, "$other.name$"));
            // Both $failureresulttext$ and $failedActionText$ give the ResultText of the failed
            // result, disk full.
            Assert.Equal("failed: disk full", VariableHelper.ProcessVariables(results, "failed: $failureresulttext$"));
            Assert.Equal("failed: disk full", VariableHelper.ProcessVariables(results, "failed: $failedActionText$", null));
            // Every occurrence of a token is replaced, not just the first.
            Assert.Equal("O'Brien/O'Brien", VariableHelper.ProcessVariables(results, "$people.name$/$people.name$", null));
            // Clone copies the columns but no rows, so a result with no rows expands to empty
            // text.
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$none.name$]"));
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$none.name$]", null));
            table.Rows[0][0] = "say \"hi\" \\";
            // With content type application/json, quotes and backslashes in the value are escaped:
            // say "hi" \ becomes say \"hi\" \\.
            Assert.Equal("{\"q\":\"say \\\"hi\\\" \\\\\"}", VariableHelper.ProcessVariables(results, "{\"q\":\"$people.name$\"}", null, "application/json"));
        }

        [Fact]
        public void ActionsRunInOrderAndStopAtTheFirstFailure()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "out.txt");
            try
            {
                // Three log lines go to one file, with an error action between the second and the
                // third.
                var task = Read<Task>($@"<task id=""t"">
  <log logfile=""{file}"">one</log>
  <log logfile=""{file}"">two</log>
  <error id=""stop"">broken</error>
  <log logfile=""{file}"">three</log>
</task>");
                var settings = new ConfigSettings { ApplicationPath = folder };

                // Actions run in order, and the task stops at the first one that fails.
                var result = task.GetInstance(settings).Run();

                Assert.False(result.Success);
                // Only one and two were written, so the log after the error never ran.
                Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(file));
                // Results are keyed by action id, and the error action's text broken becomes its
                // ResultText.
                Assert.Equal("broken", result.Data.ActionResults["stop"].ResultText);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnActionThatThrowsFailsTheTaskUnderAGeneratedKey()
        {
            // The query names a datasource that is not configured, and it has no id.
            var task = Read<Task>(@"<task id=""t"">
  <query datasource=""nowhere"">//x</query>
</task>");
            var result = task.GetInstance(new ConfigSettings { ApplicationPath = Path.GetTempPath() }).Run();

            Assert.False(result.Success);
            // The thrown error fails the task, and its result is stored under a key beginning with
            // generated_action_id_ because the action had no id.
            Assert.Contains(result.Data.ActionResults.Keys, k => k.StartsWith("generated_action_id_"));
        }
    }
}
