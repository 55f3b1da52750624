using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration;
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
        private static T Read<T>(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        [Fact]
        public void ConfigReadingAppliesDefaults()
        {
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

            Assert.True(config.ConfigSettings.Enabled);
            Assert.False(config.ConfigSettings.Debug);
            Assert.Equal(0, config.ConfigSettings.ApiDelay);
            Assert.Equal("/data", config.ConfigSettings.Variables["folder"]);

            Assert.True(config.Triggers["t"].Enabled);
            Assert.True(config.Triggers["t"].Log);
            Assert.Equal("00:00:05", config.Triggers["t"].Settings["period"]);
            Assert.False(config.Triggers["off"].Enabled);
            Assert.False(config.Triggers["off"].Log);
            Assert.Equal("1", config.Triggers["off"].Settings["x"]);
            Assert.Equal("a.xml", config.ConfigSettings.DataSources["d"].Settings["uri"]);

            var tasks = new List<Task>(config.Tasks);
            Assert.Equal(new[] { "a", "b" }, new[] { tasks[0].Id, tasks[1].Id });
            Assert.True(tasks[0].Enabled && tasks[0].Log);
            Assert.False(tasks[1].Enabled || tasks[1].Log);
            Assert.Equal(2, tasks[0].Actions.Count);
            Assert.False(new List<IAction>(tasks[0].Actions)[1].Enabled);
        }

        [Fact]
        public void VariablesTakeTheFirstRowOfTheNamedResult()
        {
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

            Assert.Equal("Hi O'Brien", VariableHelper.ProcessVariables(results, "Hi $people.name$"));
            Assert.Equal("'O''Brien'", VariableHelper.ProcessVariables(results, "'$#sqldata#people.name$'"));
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$people.missing$]"));
            Assert.Equal("$other.name$", VariableHelper.ProcessVariables(results, "$other.name$"));
            Assert.Equal("failed: disk full", VariableHelper.ProcessVariables(results, "failed: $failureresulttext$"));
            Assert.Equal("failed: disk full", VariableHelper.ProcessVariables(results, "failed: $failedActionText$", null));
            Assert.Equal("O'Brien/O'Brien", VariableHelper.ProcessVariables(results, "$people.name$/$people.name$", null));
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$none.name$]"));
            Assert.Equal("[]", VariableHelper.ProcessVariables(results, "[$none.name$]", null));
            table.Rows[0][0] = "say \"hi\" \\";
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
                var task = Read<Task>($@"<task id=""t"">
  <log logfile=""{file}"">one</log>
  <log logfile=""{file}"">two</log>
  <error id=""stop"">broken</error>
  <log logfile=""{file}"">three</log>
</task>");
                var settings = new ConfigSettings { ApplicationPath = folder };

                var result = task.GetInstance(settings).Run();

                Assert.False(result.Success);
                Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(file));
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
            var task = Read<Task>(@"<task id=""t"">
  <query datasource=""nowhere"">//x</query>
</task>");
            var result = task.GetInstance(new ConfigSettings { ApplicationPath = Path.GetTempPath() }).Run();

            Assert.False(result.Success);
            Assert.Contains(result.Data.ActionResults.Keys, k => k.StartsWith("generated_action_id_"));
        }
    }
}
