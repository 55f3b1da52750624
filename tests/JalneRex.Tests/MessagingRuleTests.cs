using System;
using System.Threading;
using Dorvetra.Helpers;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the messaging jobs rest on: TTLs and retry delays, queue names, OAuth signing.
    /// </summary>
    [Collection("rabbitmq")]
    public class MessagingRuleTests
    {
        private readonly RabbitServer _rabbit;

        public MessagingRuleTests(RabbitServer rabbit)
        {
            _rabbit = rabbit;
        }

        /// <summary>
        /// Subscriptions carry each signal trigger's ttl; signal sends ttl 0 and signalreply 1000 unless
        /// set. A failed task's message is delayed by 60000 when its trigger's retrydelay is less than 10000,
        /// and acknowledged (dropped) when it is -1.
        /// </summary>
        [Fact]
        public void SignalTtlsAndRetryDelays()
        {
            using (var hub = ServerProcess.Stub("SignalHub"))
            using (var run = new AgentRun(AgentRun.Config(MessagingJobTests.Hub(hub) +
                "<triggers><trigger id=\"start\" type=\"once\"><replyto>k1:drop</replyto><correlationid>c</correlationid></trigger>\n" +
                "<trigger id=\"low\" type=\"signal\"><ttl>30000</ttl><retrydelay>5000</retrydelay></trigger>\n" +
                "<trigger id=\"drop\" type=\"signal\"><retrydelay>-1</retrydelay></trigger></triggers>\n" +
                "<tasks><task trigger=\"start\"><signal message=\"low\"></signal><signalreply signal=\"start\"></signalreply>\n" +
                "<signal message=\"drop\" ttl=\"5000\"></signal></task>\n" +
                "<task trigger=\"low\"><error>fails</error></task><task trigger=\"drop\"><error>fails</error></task></tasks>")))
            {
                run.Start();
                Assert.True(hub.WaitForOutput("DelayMessage(\"k1\", \"agent\", \"pw\", \"k1:low\""), hub.Output + run.Log);
                Assert.True(hub.WaitForOutput("Ack(\"k1:drop\""), hub.Output);
                Assert.Contains("SubscribeToQueues(\"k1\", \"agent\", \"pw\", \"low#30000,drop#0\")", hub.Output);
                Assert.Contains("SendMessage(\"k1\", \"agent\", \"pw\", \"low\", \"{}\", 0)", hub.Output);
                Assert.Contains("SendReply(\"k1\", \"agent\", \"pw\", \"k1:drop\", \"c\", \"{}\", 1000)", hub.Output);
                Assert.Contains("SendMessage(\"k1\", \"agent\", \"pw\", \"drop\", \"{}\", 5000)", hub.Output);
                Assert.Matches("DelayMessage\\(\"k1\", \"agent\", \"pw\", \"k1:low\", \"\\d+\", \"{}\", 60000\\)", hub.Output);
                Assert.DoesNotContain("DelayMessage(\"k1\", \"agent\", \"pw\", \"k1:drop\"", hub.Output);
            }
        }

        /// <summary>
        /// rmqsendmessage names its queue "domainobjectid:message"; a positive ttl makes the queue drop
        /// messages older than that many ms, no ttl keeps them, and without requestreply there is no ReplyTo.
        /// </summary>
        [Fact]
        public void RmqQueueNamesAndTtl()
        {
            string send = "<rmqsendmessage message=\"{0}\" domainobjectid=\"7\" uri=\"" + _rabbit.Uri + "\"{1}><param name=\"p\">{0}</param></rmqsendmessage>\n";
            using (var run = new AgentRun(AgentRun.Config("<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>\n" +
                "<tasks><task id=\"publish\" trigger=\"start\">" + string.Format(send, "Brief", " ttl=\"1000\"") + string.Format(send, "Kept", "") + "</task></tasks>")))
            {
                RabbitServer.AddRabbitMQClient(run);
                run.Start();
                Assert.True(run.WaitForLog("Task \"publish\" completed successfully"), run.Log);
                Thread.Sleep(2000);
                Assert.Null(_rabbit.Get("7:Brief").Body);
                var kept = _rabbit.Get("7:Kept");
                Assert.Equal("{\"p\":\"Kept\"}", kept.Body);
                Assert.Null(kept.ReplyTo);
            }
        }

        /// <summary>
        /// The signature base string: the query's parameters decoded and encoded again (RFC 3986) with the
        /// oauth_ ones, sorted; the URL without query, default port or upper case. The first case is the
        /// worked example of Twitter's OAuth documentation.
        /// </summary>
        [Fact]
        public void OAuthSignatureBaseString()
        {
            var oauth = new OAuthBase();
            string signature = oauth.GenerateSignature(
                new Uri("https://api.twitter.com/1.1/statuses/update.json?include_entities=true&status=Hello%20Ladies%20%2B%20Gentlemen%2C%20a%20signed%20OAuth%20request%21"),
                "xvz1evFS4wEEPTGEFPHBog", "kAcSOqF21Fu85e7zjz7ZN2U4ZRhfV3WpwPAoE3Z7kBw",
                "370773112-GmHxMAgYyLbNEtIKZeRNFsMKPR9EyMZeS9weJAEb", "LswwdoUaIvS8ltyTt5jkRh4J50vUPVVHtR2YPi5kE",
                "POST", "1318622958", "kYjzVBB8Y0ZFabxSWbWovY3uYSQ2pTgmZeNu2VS4cg", out string url, out string parameters);
            Assert.Equal("https://api.twitter.com/1.1/statuses/update.json", url);
            Assert.Equal("include_entities=true&oauth_consumer_key=xvz1evFS4wEEPTGEFPHBog&oauth_nonce=kYjzVBB8Y0ZFabxSWbWovY3uYSQ2pTgmZeNu2VS4cg" +
                "&oauth_signature_method=HMAC-SHA1&oauth_timestamp=1318622958&oauth_token=370773112-GmHxMAgYyLbNEtIKZeRNFsMKPR9EyMZeS9weJAEb" +
                "&oauth_version=1.0&status=Hello%20Ladies%20%2B%20Gentlemen%2C%20a%20signed%20OAuth%20request%21", parameters);
            Assert.Equal("hCtSmYh+iHYCEqBWrE7C7hYmtUk=", signature);

            oauth.GenerateSignature(new Uri("HTTPS://Stream.Example.com:443/filter.json?track=%23jalnerex,integration agent"),
                "ck", "cs", "t", "ts", "POST", "1", "n", out url, out parameters);
            Assert.Equal("https://stream.example.com/filter.json", url);
            Assert.EndsWith("&track=%23jalnerex%2Cintegration%20agent", parameters);
            oauth.GenerateSignature(new Uri("http://127.0.0.1:8080/filter.json"), "ck", "cs", "t", "ts", "POST", "1", "n", out url, out parameters);
            Assert.Equal("http://127.0.0.1:8080/filter.json", url);
        }
    }
}
