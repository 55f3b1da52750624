/*
 * Runs JalneRex end to end against a local mail server fixture and a SOAP server fixture, then
 * checks the log or the mail folders. Each test builds a config from data sources, variables and a
 * task fired by a once trigger, and passes it to AgentRun.Config. It then runs the agent until it
 * exits. The callws tests create AgentRun with no config and call WriteConfig later, because
 * CallWs must first write the SOAP template into the run's folder and put that path into the step.
 */
using System.IO;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The imap adapter against dovecot, and callws and invokewebservice against the SOAP stand-in,
    /// each through JalneRex.exe under mono; then the rules they rest on.
    /// </summary>
    public class MailSoapJobTests
    {
        /// <summary>
        /// A minimal message: one header, a blank line, then the body text.
        /// </summary>
        private const string Plain = "Content-Type: text/plain\r\n\r\nhello\r\n";

        /// <summary>
        /// The once trigger named start fires the single task job, so each run performs the actions
        /// one time and exits.
        /// </summary>
        private static string OnceTask(string actions) =>
            "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>\n" +
            "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>";

        /// <summary>
        /// Connects in plain text to the fixture's port on the loopback address, with secure set to
        /// false.
        /// </summary>
        private static string Imap(int port) =>
            "<datasources><datasource id=\"mail\" adapter=\"imap\"><host>127.0.0.1</host><username>alice</username>" +
            "<password>pw</password><port>" + port + "</port><secure>false</secure></datasource></datasources>\n";

        /// <summary>
        /// The arguments alternate name and value, so the count must be even. For example, ("who",
        /// "alfa") gives one variable who with value alfa.
        /// </summary>
        private static string Variables(params string[] nameValues)
        {
            var xml = "<variables>";
            for (int i = 0; i < nameValues.Length; i += 2)
                xml += "<variable name=\"" + nameValues[i] + "\">" + nameValues[i + 1] + "</variable>";
            return xml + "</variables>\n";
        }

        /// <summary>
        /// A callws step "ws" posting the template (the inside of an Upper call) with the SOAPAction
        /// header the stand-in requires; attributes null leaves the content type to its default.
        /// </summary>
        private static string CallWs(AgentRun run, SoapServer soap, string upper, string outputs, string attributes = "")
        {
            // The envelope is written to template.xml in the run folder. The fragment goes inside
            // an Upper element in the urn:jalnerex:calc namespace.
            File.WriteAllText(run.PathOf("template.xml"), "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<soap:Body><Upper xmlns=\"urn:jalnerex:calc\">" + upper + "</Upper></soap:Body></soap:Envelope>");
            // With null attributes, the contenttype attribute and any extra attributes are left
            // out altogether. The c prefix is declared for urn:jalnerex:calc so output XPaths such
            // as //c:UpperResult resolve.
            return $"<callws id=\"ws\" url=\"{soap.Url}\" templatefilepath=\"{run.PathOf("template.xml")}\" " +
                (attributes == null ? "" : "contenttype=\"text/xml; charset=utf-8\" " + attributes) + ">" +
                "<header name=\"Empty\"/><header name=\"SOAPAction\">\"urn:jalnerex:calc/Upper\"</header><namespace prefix=\"c\">urn:jalnerex:calc</namespace>" +
                outputs + "</callws>";
        }

        [Fact]
        public void ImapQueryReadsMailFromOneSenderSavesItsAttachmentAndMovesIt()
        {
            // The fixture is built with "Archive", the folder the test later lists.
            using (var mail = new Dovecot("Archive"))
            {
                // Bob's message is multipart, with an HTML body part and a plain text README
                // attachment.
                mail.Deliver("Bob <bob@example.com>", "Report", "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
                    "--b\r\nContent-Type: text/html\r\n\r\n<p>Total <b>42</b></p>\r\n" +
                    "--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"README\"\r\n\r\nread me\r\n--b--\r\n");
                // Carol's message must be left alone by the sender filter.
                mail.Deliver("Carol <carol@example.com>", "Other", Plain);
                mail.Start();
                // The query keeps mail from bob only, asks for attachments and sendername, and
                // moves what it reads to Archive.
                using (var run = new AgentRun(AgentRun.Config(Imap(mail.Port) + OnceTask(
                    "<query id=\"m\" datasource=\"mail\" fields=\"attachments,sendername\">filterfrom=bob@example.com,movetofolder=Archive</query>" +
                    "<log>from $m.sender$ ($m.sendername$) about $m.subject$: $m.body$ saved $m.attachments$</log>"))))
                {
                    run.RunToExit();
                    var saved = Directory.GetFiles(run.Folder, "README", SearchOption.AllDirectories);
                    Assert.Single(saved);
                    Assert.Equal("read me", File.ReadAllText(saved[0]).Trim());
                    // The HTML is reduced to "Total 42". The sender is the bare address, the
                    // display name fills sendername, and attachments holds the saved file's path.
                    Assert.Contains("from bob@example.com (Bob) about Report: Total 42 saved " + saved[0], run.Log);
                    Assert.Single(mail.Messages("Archive"));
                    // Archive holds Bob's message while the inbox keeps Carol's.
                    Assert.Single(mail.Messages(""));
                }
            }
        }

        [Fact]
        public void ImapQueryTakesUnseenUndeletedMailAndMarksItSeen()
        {
            using (var mail = new Dovecot())
            {
                // Only this message is delivered without a flag argument, and it is the only one
                // the test expects to be read.
                mail.Deliver("bob@example.com", "new from bob", Plain);
                mail.Deliver("bob@example.com", "read before", Plain, "S");
                mail.Deliver("bob@example.com", "deleted", Plain, "T");
                mail.Start();
                // Query c runs on the same mailbox right after b and with an empty movetofolder.
                using (var run = new AgentRun(AgentRun.Config(Imap(mail.Port) + OnceTask(
                    "<query id=\"b\" datasource=\"mail\">movetofolder=</query><log>b: $b.subject$</log>" +
                    "<query id=\"c\" datasource=\"mail\">movetofolder=</query>"))))
                {
                    run.RunToExit();
                    Assert.Contains("b: new from bob", run.Log);
                    Assert.Equal(1, run.Count("The query returned 1 rows."));
                    // b returns one row and c returns none, so reading the message in b keeps c
                    // from taking it again.
                    Assert.Equal(1, run.Count("The query returned 0 rows."));
                }
            }
        }

        [Fact]
        public void CallWsPostsTheFilledTemplateAndReadsTheReplyByXPath()
        {
            using (var soap = new SoapServer())
            using (var run = new AgentRun(null))
            {
                // who fills the template as "alfa ordered", and the reply is read back with the c
                // prefix.
                run.WriteConfig(AgentRun.Config(Variables("who", "alfa") + OnceTask(
                    CallWs(run, soap, "<text>$variables.who$ ordered</text>", "<outputparam name=\"reply\">//c:UpperResult</outputparam>") +
                    "<log>reply: $ws.reply$</log>")));
                run.RunToExit();
                Assert.Contains("reply: ALFA ORDERED", run.Log);
            }
        }

        [Fact]
        public void CallWsRepeatsForAndMultiNodesAndFillsTheNodesAfterThem()
        {
            // Repeated nodes go to the end of their parent, with their variables filled; a for stops at
            // its first empty clone.
            using (var soap = new SoapServer())
            using (var run = new AgentRun(null))
            {
                run.WriteConfig(AgentRun.Config(Variables("item1", "a", "item2", "b", "item3", "c", "item4", "d", "tail", "z", "list", "x; y") +
                    OnceTask(CallWs(run, soap,
                        "<dorvetra_for from=\"2\" to=\"3\"><text>$variables.item#n$</text></dorvetra_for><text>$variables.tail$</text>" +
                        "<dorvetra_multi values=\"$variables.list$\" separator=\";\"><text>$variables.tail$-#v</text></dorvetra_multi>" +
                        "<dorvetra_for from=\"1\" to=\"9\"><text>$variables.item#n$</text></dorvetra_for>",
                        "<outputparam name=\"sent\">//c:UpperResult</outputparam>") + "<log>sent: $ws.sent$</log>")));
                run.RunToExit();
                // The fixed tail text stays first as Z. Then come B and C from items 2 to 3, and
                // Z-X and Z-Y from the two list values. Last come A to D from the second for,
                // which stops at item5 because no such variable is set.
                Assert.Contains("sent: Z,B,C,Z-X,Z-Y,A,B,C,D\n", run.Log);
            }
        }

        [Fact]
        public void CallWsSendsAccentedLettersWithTheDefaultContentType()
        {
            using (var soap = new SoapServer())
            using (var run = new AgentRun(null))
            {
                // Passing null for attributes leaves out the explicit content type, so the
                // accented letters must survive with the default one.
                run.WriteConfig(AgentRun.Config(OnceTask(CallWs(run, soap, "<text>smörgås</text>",
                    "<outputparam name=\"reply\">//c:UpperResult</outputparam>", null) + "<log>reply: $ws.reply$</log>")));
                run.RunToExit();
                Assert.Contains("reply: SMÖRGÅS\n", run.Log);
            }
        }

        [Fact]
        public void CallWsOutputParamsJoinTakeTheFirstOrSplitTheMatches()
        {
            using (var soap = new SoapServer())
            using (var run = new AgentRun(null))
            {
                // Three text nodes give three UpperResult matches. The other two outputparams read
                // the same matches as "all", one with multiple First and one with multiple split,
                // while reverse is set.
                run.WriteConfig(AgentRun.Config(OnceTask(CallWs(run, soap, "<text>a</text><text>b</text><text>c</text>",
                    "<outputparam name=\"all\">//c:UpperResult</outputparam>" +
                    "<outputparam name=\"first\" multiple=\"First\">//c:UpperResult</outputparam>" +
                    "<outputparam name=\"each\" multiple=\"split\">//c:UpperResult</outputparam>", "reverse=\"true\"") +
                    "<log>all=$ws.all$ first=$ws.first$ each=$ws.each1$ $ws.each2$ $ws.each3$</log>")));
                run.RunToExit();
                // all joins the matches as C,B,A. First still gives A, and split numbers A, B and
                // C as each1 to each3.
                Assert.Contains("all=C,B,A first=A each=A B C", run.Log);
            }
        }

        [Fact]
        public void InvokeWebServiceCallsAnOperationOfTheServiceItsWsdlDescribes()
        {
            // servicename and methodname pick the Add operation from the WSDL at the server's URL.
            // a comes from the variable first and b is 40, so the result is 2 + 40 = 42.
            using (var soap = new SoapServer())
            using (var run = new AgentRun(AgentRun.Config(Variables("first", "2") + OnceTask(
                $"<invokewebservice id=\"ws\" uri=\"{soap.Url}\" servicename=\"CalcSoapClient\" methodname=\"Add\">" +
                "<param name=\"a\">$variables.first$</param><param name=\"b\">40</param></invokewebservice>" +
                "<log>sum is $ws.Result$</log>"))))
            {
                run.RunToExit();
                Assert.Contains("sum is 42", run.Log);
            }
        }
    }
}
