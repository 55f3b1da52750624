/*
 * Drives the agent end to end from XML configurations and checks what it writes to its log. Each
 * test builds a configuration with AgentRun.Config. It then either passes that to the AgentRun
 * constructor or writes it into the run's folder later. Jobs on a once trigger are run to exit.
 * Long-running triggers such as timers, folders and function keys are started instead, and the
 * test polls the log. The log text is what proves that a trigger fired, an action ran, or a
 * handler was picked for the right outcome.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The program's own jobs, each through JalneRex.exe under mono.
    /// </summary>
    public class ProgramJobTests
    {
        /// <summary>
        /// These are two order rows for the XML adapter test, and the first row's number and
        /// customer are the values that test expects to see substituted into its log line.
        /// </summary>
        private const string Orders =
            "<orders><order><number>1001</number><customer>Alfa AB</customer></order>" +
            "<order><number>1002</number><customer>Beta AB</customer></order></orders>";

        /// <summary>
        /// Wraps the given actions in a task with id job bound to one once trigger named start, so
        /// tests can assert on the fixed text Task "job" in the log.
        /// </summary>
        private static string OnceTask(string actions) =>
            "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>\n" +
            "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>";

        [Fact]
        public void OnceTriggerRunsItsTaskAndLogsTheResult()
        {
            using (var run = new AgentRun(AgentRun.Config(OnceTask("<log>hello from the once trigger</log>"))))
            {
                // A once trigger lets the agent finish on its own, so this waits for the process
                // to exit instead of polling the log.
                run.RunToExit();
                Assert.Contains("hello from the once trigger", run.Log);
                Assert.Contains("Task \"job\" completed successfully", run.Log);
            }
            // agent.xml written on one line, the trigger and an action self-closing
            using (var run = new AgentRun(null))
            {
                // Newlines are stripped so the whole config sits on one line, with self-closing
                // elements and a one-second delay between the first and second log lines, which
                // must parse the same as the multi-line form.
                File.WriteAllText(run.PathOf("agent.xml"), AgentRun.Config("<triggers><trigger id=\"go\" type=\"once\"/></triggers>" +
                    "<tasks><task id=\"job\" trigger=\"go\"><log>first line</log><delay delaytimeseconds=\"1\"/><log>second line</log><log>third line</log></task></tasks>").Replace("\n", ""));
                run.RunToExit();
                Assert.Contains("first line", run.Log);
                Assert.Contains("second line", run.Log);
                Assert.Contains("third line", run.Log);
                Assert.Contains("Task \"job\" completed successfully", run.Log);
            }
        }

        [Fact]
        public void HelpListsTheSwitches()
        {
            using (var run = new AgentRun(null))
            {
                // The help text is taken from the value RunToExit returns rather than from Log.
                var output = run.RunToExit("-?");
                Assert.Contains("-service", output);
                Assert.Contains("-uninstall", output);
            }
        }

        [Fact]
        public void ManualTriggerFiresOnItsFunctionKey()
        {
            // $byhand.who$ reads the who value declared on the trigger, so the expected log line
            // is fired by operator.
            var config = AgentRun.Config(
                "<triggers><trigger id=\"byhand\" type=\"manual\"><who>operator</who></trigger></triggers>\n" +
                "<tasks><task trigger=\"byhand\"><log>fired by $byhand.who$</log></task></tasks>");
            using (var run = new AgentRun(config))
            {
                // The run is started with terminal: true, and the returned process's standard
                // input is used below to type keys.
                var process = run.Start(terminal: true);
                // No key is typed until the agent has logged Running..., so the triggers are set
                // up before the first press.
                Assert.True(run.WaitForLog("Running..."), run.Log);
                // F1 is typed until the agent has read it: keys typed while Mono sets up the
                // terminal are lost.
                for (int i = 0; i < 20 && !run.Log.Contains("fired by operator"); i++)
                {
                    // ESC O P is the escape sequence a VT100-style terminal sends for F1.
                    process.StandardInput.Write("\u001bOP");
                    process.StandardInput.Flush();
                    Thread.Sleep(1000);
                }
                Assert.Contains("fired by operator", run.Log);
            }
        }

        [Fact]
        public void TimerWithoutPeriodFiresOnce()
        {
            // This timer trigger has no period element, only a log child, and the test expects
            // exactly one run.
            var config = AgentRun.Config(
                "<triggers><trigger id=\"tick\" type=\"timer\"><log>true</log></trigger></triggers>\n" +
                "<tasks><task trigger=\"tick\"><log>tick ran</log></task></tasks>");
            using (var run = new AgentRun(config))
            {
                run.Start();
                Assert.True(run.WaitForLog("tick ran"), run.Log);
                // The extra three seconds give any repeat of the timer time to appear in the log
                // before the count is checked.
                Thread.Sleep(3000);
                Assert.Equal(1, run.Count("tick ran"));
            }
        }

        [Fact]
        public void TimerWithPeriodRepeats()
        {
            var config = AgentRun.Config(
                "<triggers><trigger id=\"tick\" type=\"timer\"><period>00:00:01</period></trigger></triggers>\n" +
                "<tasks><task trigger=\"tick\"><log>tick ran</log></task></tasks>");
            using (var run = new AgentRun(config))
            {
                run.Start();
                Assert.True(run.WaitForLog("tick ran"), run.Log);
                // With a one-second period, three runs should come in about three seconds. The
                // twenty-second deadline only bounds a slow start, and the loop stops as soon as
                // the count reaches three.
                var until = System.DateTime.Now.AddSeconds(20);
                while (run.Count("tick ran") < 3 && System.DateTime.Now < until)
                    Thread.Sleep(200);
                Assert.True(run.Count("tick ran") >= 3, run.Log);
            }
        }

        [Fact]
        public void FolderTriggerFiresOnANewFile()
        {
            using (var run = new AgentRun(null))
            {
                // The inbox must exist before the config is written because the config holds its
                // full path, which is why this run is constructed with null and WriteConfig is
                // called afterwards.
                var inbox = Directory.CreateDirectory(run.PathOf("inbox")).FullName;
                run.WriteConfig(AgentRun.Config(
                    "<triggers><trigger id=\"drop\" type=\"folder\"><folder>" + inbox + "</folder><delay_ms>200</delay_ms></trigger></triggers>\n" +
                    "<tasks><task trigger=\"drop\"><log>new file $drop.File$</log></task></tasks>"));
                run.Start();
                Assert.True(run.WaitForLog("Running..."), run.Log);
                // The pause after Running... gives the folder watcher time to start before the
                // file appears; the trigger itself waits delay_ms of 200.
                Thread.Sleep(1000);
                File.WriteAllText(Path.Combine(inbox, "order.txt"), "1001");
                // $drop.File$ expands to the full path of the new file, so the expected line joins
                // the inbox path and order.txt.
                Assert.True(run.WaitForLog("new file " + Path.Combine(inbox, "order.txt")), run.Log);
            }
        }

        [Fact]
        public void SuccessAndErrorHandlersRunForTheirOutcome()
        {
            // Both tasks hang off the same once trigger. Task good must reach only its success
            // handler, and task bad only its error handler, where $failedActionText$ becomes the
            // error action's text.
            var config = AgentRun.Config(
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>\n<tasks>" +
                "<task id=\"good\" trigger=\"start\"><log>working</log>" +
                "<on event=\"success\"><log>success handler ran</log></on><on event=\"error\"><log>wrong handler</log></on></task>" +
                "<task id=\"bad\" trigger=\"start\"><error id=\"stop\">broken on purpose</error>" +
                "<on event=\"error\"><log>error handler saw $failedActionText$</log></on></task></tasks>");
            using (var run = new AgentRun(config))
            {
                run.RunToExit();
                Assert.Contains("success handler ran", run.Log);
                Assert.Contains("error handler saw broken on purpose", run.Log);
                Assert.DoesNotContain("wrong handler", run.Log);
            }
        }

        [Fact]
        public void ConfigLevelErrorActionsRunAfterATaskWithoutItsOwnHandlerFails()
        {
            // The on element sits after the tasks and outside any task, so the failing task has no
            // handler of its own and the config-level one is expected to run.
            var config = AgentRun.Config(
                OnceTask("<error id=\"stop\">disk full</error>") +
                "\n<on event=\"error\"><log>config handler saw $failedActionText$</log></on>");
            using (var run = new AgentRun(config))
            {
                run.RunToExit();
                Assert.Contains("config handler saw disk full", run.Log);
            }
        }

        [Fact]
        public void FailureOfAnActionWithoutIdIsReported()
        {
            // The error action has no id, and the test checks that its text still reaches both the
            // FAILED line and the task's own error handler.
            var config = AgentRun.Config(OnceTask("<log>working</log><error>disk full</error>" +
                "<on event=\"error\"><log>error handler saw $failedActionText$</log></on>"));
            using (var run = new AgentRun(config))
            {
                run.RunToExit();
                // The \s* lets any whitespace sit between FAILED: and the message.
                Assert.Matches("Task \"job\" FAILED: \\s*disk full", run.Log);
                Assert.Contains("error handler saw disk full", run.Log);
            }
        }

        [Fact]
        public void DelayAndSleepPauseTheTask()
        {
            // Each pause is two seconds, since delaytimeseconds counts seconds and timeout counts
            // milliseconds, so the run must take at least 4000 ms in total.
            var config = AgentRun.Config(OnceTask(
                "<log>before</log><delay delaytimeseconds=\"2\">x</delay><sleep timeout=\"2000\">x</sleep><log>after</log>"));
            using (var run = new AgentRun(config))
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                run.RunToExit();
                Assert.Contains("after", run.Log);
                Assert.Contains("completed successfully", run.Log);
                Assert.True(watch.ElapsedMilliseconds >= 4000);
            }
        }

        [Fact]
        public void QueryReadsRowsFromTheXmlAdapter()
        {
            // The uri is relative, so orders.xml is written into the run's folder through PathOf
            // before the run. The query //order selects both order elements, and $orders.number$
            // is expected to take its value from the first row.
            var config = AgentRun.Config(
                "<datasources><datasource id=\"orders\" adapter=\"xml\"><uri>orders.xml</uri></datasource></datasources>\n" +
                OnceTask("<query id=\"orders\" datasource=\"orders\">//order</query><log>first order $orders.number$ for $orders.customer$</log>"));
            using (var run = new AgentRun(config))
            {
                File.WriteAllText(run.PathOf("orders.xml"), Orders);
                run.RunToExit();
                Assert.Contains("first order 1001 for Alfa AB", run.Log);
                Assert.Contains("The query returned 2 rows", run.Log);
            }
        }
    }
}
