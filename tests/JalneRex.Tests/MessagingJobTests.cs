using System;
using System.Threading;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The messaging jobs, each through JalneRex.exe against the hub and Twitter stand-ins and rabbitmq-server.
    /// </summary>
    [Collection("rabbitmq")]
    public class MessagingJobTests
    {
        /// <summary>
        /// One rabbitmq-server is shared by the collection, and xUnit runs the tests of a
        /// collection one after another.
        /// </summary>
        private readonly RabbitServer _rabbit;

        public MessagingJobTests(RabbitServer rabbit)
        {
            _rabbit = rabbit;
        }

        /// <summary>
        /// The config lines that point the agent at a hub stand-in, with the API key "k1".
        /// </summary>
        internal static string Hub(ServerProcess hub) =>
            "<apikey>k1</apikey><apiusername>agent</apiusername><apipassword>pw</apipassword>\n" +
            "<signalhuburl>http://127.0.0.1:" + hub.Port + "/</signalhuburl>\n";

        [Fact]
        public void SignalActionReachesTheSubscribedTriggerWhichAcknowledges()
        {
            using (var hub = ServerProcess.Stub("SignalHub"))
            using (var run = new AgentRun(AgentRun.Config(Hub(hub) +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger><trigger id=\"news\" type=\"signal\"></trigger></triggers>\n" +
                "<tasks><task trigger=\"start\"><signal message=\"news\"><param name=\"headline\">rates are up</param></signal></task>\n" +
                "<task trigger=\"news\"><log>news: $news.headline$</log></task></tasks>")))
            {
                run.Start();
                Assert.True(run.WaitForLog("news: rates are up"), run.Log);
                // The signal is acknowledged only after the triggered task has run.
                Assert.True(hub.WaitForOutput("Ack(\"k1:news\""), hub.Output);
            }
        }

        [Fact]
        public void SignalReplyReachesTheReplyQueueWithItsCorrelationId()
        {
            using (var hub = ServerProcess.Stub("SignalHub"))
            using (var run = new AgentRun(AgentRun.Config(Hub(hub) +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger><trigger id=\"ask\" type=\"signal\"></trigger>\n" +
                "<trigger id=\"back\" type=\"signal\"></trigger></triggers>\n" +
                "<tasks><task trigger=\"start\"><signal message=\"ask\"><param name=\"ReplyTo\">k1:back</param><param name=\"CorrelationId\">c-41</param></signal>\n" +
                "<signal message=\"ask\"><param name=\"ReplyTo\">k1:back</param><param name=\"CorrelationId\">c-42</param></signal></task>\n" +
                "<task trigger=\"ask\"><signalreply signal=\"ask\"><param name=\"answer\">yes</param></signalreply></task>\n" +
                "<task trigger=\"back\"><log>answer $back.answer$ to $back.ReplyTo$ for $back.CorrelationId$</log></task></tasks>")))
            {
                run.Start();
                // "c-4" matches the reply to either ask, whichever comes first.
                Assert.True(run.WaitForLog("answer yes to k1:back for c-4"), run.Log);
                // Both asks arrive together; the second runs after the first, not at the hub's redelivery 10 s later.
                Assert.True(SpinWait.SpinUntil(() => run.Count("answer yes to k1:back for c-4") == 2, 5000), run.Log);
                Assert.Contains("answer yes to k1:back for c-42", run.Log);
                // The replying task runs inside the hub's Signal event, so its reply must not wait on that event.
                Assert.True(hub.WaitForOutput("Ack(\"k1:ask\"", 20), hub.Output + run.Log);
                Assert.True(hub.WaitForOutput("Ack(\"k1:back\""), hub.Output);
            }
        }

        [Fact]
        public void SignalHubDownAtStartIsConnectedOnceItIsUp()
        {
            // Nothing listens on this port yet, so the agent starts with the hub down and must
            // still reach Running.
            int port = Servers.FreePort();
            using (var run = new AgentRun(AgentRun.Config("<apikey>k1</apikey><signalhuburl>http://127.0.0.1:" + port + "/</signalhuburl>\n" +
                "<triggers><trigger id=\"news\" type=\"signal\"></trigger></triggers>\n<tasks><task trigger=\"news\"><log>news</log></task></tasks>")))
            {
                run.Start();
                Assert.True(run.WaitForLog("Running..."), run.Log);
                // The keep-alive looks after 60 s and retries 60 s later.
                using (var hub = ServerProcess.Stub("SignalHub", "", port))
                {
                    Assert.True(run.WaitForLog("Signal hub connection reconnected", 150), run.Log);
                    // Once connected, the agent subscribes to its queues under the key k1.
                    Assert.Contains("SubscribeToQueues(\"k1\"", hub.Output);
                }
            }
        }

        [Fact]
        public void FailedSignalTaskIsDelayedAndRetried()
        {
            using (var hub = ServerProcess.Stub("SignalHub"))
            using (var run = new AgentRun(AgentRun.Config(Hub(hub) +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger>\n" +
                "<trigger id=\"job\" type=\"signal\"><retrydelay>10000</retrydelay></trigger></triggers>\n" +
                "<tasks><task trigger=\"start\"><signal message=\"job\"><param name=\"n\">7</param></signal></task>\n" +
                "<task id=\"work\" trigger=\"job\"><log>working on $job.n$</log><error id=\"stop\">not yet</error></task></tasks>")))
            {
                run.Start();
                Assert.True(run.WaitForLog("Task \"work\" FAILED"), run.Log);
                // The hub gets the parameters as escaped JSON and the delay 10000.
                Assert.True(hub.WaitForOutput("\"{\\\"n\\\":\\\"7\\\"}\", 10000)"), hub.Output);
                // Halfway through the delay there must still be only one run; the second must come
                // within 15 s more.
                Thread.Sleep(5000);
                Assert.Equal(1, run.Count("working on 7"));
                Assert.True(SpinWait.SpinUntil(() => run.Count("working on 7") == 2, 15000), run.Log);
                // A failed task is never acknowledged.
                Assert.DoesNotContain("Ack(", hub.Output);
            }
        }

        [Fact]
        public void MsmqTriggerFiresWithTheStatusInEachMessage()
        {
            using (var run = new AgentRun(AgentRun.Config(
                "<triggers><trigger id=\"inbox\" type=\"msmq\"><queue-name>inbox</queue-name><queue-host>" + _rabbit.QueueHost + "</queue-host></trigger></triggers>\n" +
                "<tasks><task trigger=\"inbox\"><log>status $inbox.tweetid$ by $inbox.screenname$ ($inbox.username$): $inbox.text$</log></task></tasks>")))
            {
                run.Start();
                Assert.True(run.WaitForLog("Running..."), run.Log);
                _rabbit.Send("inbox", "{\"id\":11,\"text\":\"first\",\"user\":{\"screen_name\":\"ann\",\"name\":\"Ann A\"}}");
                _rabbit.Send("inbox", "{\"id\":12,\"text\":\"second\",\"user\":{\"screen_name\":\"bo\",\"name\":\"Bo B\"}}");
                Assert.True(run.WaitForLog("status 12 by bo (Bo B): second"), run.Log);
                Assert.Contains("status 11 by ann (Ann A): first", run.Log);
            }
        }

        [Fact]
        public void MsmqTriggerKeepsMessagesQueuedBeforeItStartsAndAfterABadOne()
        {
            using (var run = new AgentRun(AgentRun.Config(
                "<triggers><trigger id=\"backlog\" type=\"msmq\"><queue-name>backlog</queue-name><queue-host>" + _rabbit.QueueHost + "</queue-host></trigger></triggers>\n" +
                "<tasks><task trigger=\"backlog\"><log>status $backlog.tweetid$: $backlog.text$</log></task></tasks>")))
            {
                // Sent before Start, so the trigger must take a backlog.
                _rabbit.Send("backlog", "{\"id\":21,\"text\":\"waiting\",\"user\":{\"screen_name\":\"ann\",\"name\":\"Ann A\"}}");
                run.Start();
                Assert.True(run.WaitForLog("status 21: waiting"), run.Log);
                // This message has no user; the one after it must still be processed.
                _rabbit.Send("backlog", "{\"id\":22,\"text\":\"no user\"}");
                _rabbit.Send("backlog", "{\"id\":23,\"text\":\"after\",\"user\":{\"screen_name\":\"bo\",\"name\":\"Bo B\"}}");
                Assert.True(run.WaitForLog("status 23: after"), run.Log);
            }
        }

        [Fact]
        public void TwitterTriggerStreamsMatchingStatusesIntoItsQueue()
        {
            using (var twitter = ServerProcess.Stub("TwitterApi", "ckey csecret tok toksecret"))
            using (var run = new AgentRun(AgentRun.Config(
                "<triggers><trigger id=\"stream\" type=\"twitter\"><access-token>tok</access-token><access-token-secret>toksecret</access-token-secret>\n" +
                "<customer-key>ckey</customer-key><customer-secret>csecret</customer-secret><track-keywords>#jalnerex,integration agent</track-keywords>\n" +
                "<queue-name>tweets</queue-name><queue-host>" + _rabbit.QueueHost + "</queue-host><ignore-screen-name>ourselves</ignore-screen-name>\n" +
                "<stream-url>http://127.0.0.1:" + twitter.Port + "/1.1/statuses/filter.json</stream-url></trigger>\n" +
                "<trigger id=\"tweets\" type=\"msmq\"><queue-name>tweets</queue-name><queue-host>" + _rabbit.QueueHost + "</queue-host></trigger></triggers>\n" +
                "<tasks><task trigger=\"tweets\"><log>tweet by $tweets.screenname$: $tweets.text$</log></task></tasks>")))
            {
                run.Start();
                Assert.True(twitter.WaitForOutput("streaming track=#jalnerex,integration agent"), twitter.Output + run.Log);
                using (var client = new System.Net.WebClient())
                    foreach (var post in new[] { "alice:Hello #JalneRex", "alice:nothing here", "Ourselves:our own #jalnerex", "bob:an integration agent at work" })
                        client.UploadString("http://127.0.0.1:" + twitter.Port + "/1.1/statuses/update.json",
                            "status=" + Uri.EscapeDataString(post.Split(':')[1]) + "&screen_name=" + post.Split(':')[0] + "&name=x");
                Assert.True(run.WaitForLog("tweet by bob: an integration agent at work"), run.Log);
                Assert.Contains("tweet by alice: Hello #JalneRex", run.Log);
                Assert.Equal(2, run.Count("tweet by"));
            }
        }

        [Fact]
        public void RmqSendMessagePublishesToTheSignalHubExchange()
        {
            using (var run = new AgentRun(AgentRun.Config(
                "<triggers><trigger id=\"start\" type=\"once\"></trigger>\n" +
                "<trigger id=\"inbox\" type=\"msmq\"><queue-name>rmq-inbox</queue-name><queue-host>" + _rabbit.QueueHost + "</queue-host></trigger></triggers>\n" +
                "<tasks><task id=\"publish\" trigger=\"start\"><rmqsendmessage message=\"Order\" domainobjectid=\"42\" uri=\"" + _rabbit.Uri + "\" requestreply=\"true\">\n" +
                "<param name=\"number\">1001</param></rmqsendmessage></task></tasks>")))
            {
                RabbitServer.AddRabbitMQClient(run);
                run.Start();
                Assert.True(run.WaitForLog("Task \"publish\" completed successfully"), run.Log);
                // The queue is domainobjectid:message, "42:Order". requestreply adds the ReplyTo
                // queue with ":REPLY" and a GUID correlation id. Params go as JSON strings, and
                // delivery is persistent.
                var message = _rabbit.Get("42:Order");
                Assert.Equal("{\"number\":\"1001\"}", message.Body);
                Assert.Equal("42:Order:REPLY", message.ReplyTo);
                Assert.True(Guid.TryParse(message.CorrelationId, out _));
                Assert.True(message.Persistent);
            }
        }
    }
}
