using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// createesabinvoice through JalneRex.exe: the invoice goes to the invoice web service stand-in
    /// (stubs/SoapService, POST /invoices) and its outcome to the instance in the API stand-in.
    /// </summary>
    public class InvoiceJobTests
    {
        /// <summary>
        /// Runs an agent whose task reads the invoice row (lines 1 and 2, line 3 empty) for
        /// instance I1 and creates the invoice; returns the fields of the instance's form F1.
        /// </summary>
        private static string CreateInvoice(LiveApiServer api, string wsUrl, string line2Price, out AgentRun run, string businessId = "B7")
        {
            // F1's object id is kept so its fields can be read back after the run.
            var formId = JObject.Parse(api.Call("POST", "/api/instances", "id=I1&dataid=F1"))["Items"][0]["Id"].ToString();
            run = new AgentRun(null);
            // Row elements are named fakturaunderlag.<field>, with a line number suffix for line
            // fields. The business id reappears in the order value the tests expect.
            var row = "<Instance_ObjectID>I1</Instance_ObjectID><fakturaunderlag.aonr_affarsid>" + businessId + "</fakturaunderlag.aonr_affarsid>" +
                "<fakturaunderlag.aonr_kundref>Kim</fakturaunderlag.aonr_kundref><fakturaunderlag.aonr_kundrefnr>R1</fakturaunderlag.aonr_kundrefnr>" +
                "<fakturaunderlag.aonr_omfattning>Repairs</fakturaunderlag.aonr_omfattning>";
            var lines = new[] { new[] { "A1", "2", "10,5" }, new[] { "A2", "1", line2Price }, new[] { "", "", "" } };
            // Index i writes suffix i + 1. For i = 1 this gives fakturaunderlag.AO2 = A2 and
            // fakturaunderlag.apris2 = line2Price. momskod 25 and Spec work are the same on every
            // line.
            for (int i = 0; i < lines.Length; i++)
                foreach (var (name, value) in new[] { ("AO", lines[i][0]), ("antal", lines[i][1]), ("apris", lines[i][2]), ("momskod", "25"), ("Spec", "work") })
                    row += $"<fakturaunderlag.{name}{i + 1}>{value}</fakturaunderlag.{name}{i + 1}>";
            File.WriteAllText(run.PathOf("rows.xml"), "<rows><row>" + row + "</row></rows>");
            // queryid_1 and queryid_2 both name the single rows query. instanceid is filled from
            // the row through $rows.Instance_ObjectID$, and the config is not in debug mode.
            run.WriteConfig(AgentRun.Config(api.ConfigElements() +
                "<datasources><datasource id=\"rows\" adapter=\"xml\"><uri>rows.xml</uri></datasource></datasources>" +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers><tasks><task id=\"job\" trigger=\"start\">" +
                "<query id=\"rows\" datasource=\"rows\">//row</query>" +
                $"<createesabinvoice id=\"inv\" queryid_1=\"rows\" queryid_2=\"rows\" instanceid=\"$rows.Instance_ObjectID$\" wsurl=\"{wsUrl}\" " +
                "formdataid=\"F1\" statusfieldid=\"status\" invoiceprelimianryfieldid=\"order\" errorfieldid=\"error\"></createesabinvoice>" +
                "</task></tasks>", ""));
            // Waits up to 90 seconds for the agent to exit before the fields are read.
            run.RunToExit(seconds: 90);
            // Returns F1's fields as raw JSON, which the tests match by substring.
            return api.Call("GET", "/api/objects/" + formId + "/fields");
        }

        [Fact]
        public void CreatesTheInvoiceAndWritesItsOrderNumberAndStatusToTheInstance()
        {
            using (var api = new LiveApiServer())
            using (var soap = new SoapServer())
            {
                // SoapServer's Url ends in /calc; replacing that part points the action at
                // /invoices on the same server.
                var fields = CreateInvoice(api, soap.Url.Replace("/calc", "/invoices"), "4", out var run);
                using (run)
                {
                    // With business id B7, the order value is expected as 1-B7-2, and the status
                    // as SKAPAD.
                    Assert.Contains("\"Name\":\"order\",\"Value\":\"1-B7-2\"", fields);
                    Assert.Contains("\"Name\":\"status\",\"Value\":\"SKAPAD\"", fields);
                    Assert.Contains("invoiceCreated", api.Call("GET", "/api/instances/I1"));
                    Assert.Contains("was created successfully", run.Log);
                }
            }
        }

        [Fact]
        public void AnInvoiceWithAccentedLettersReachesTheServiceUnchanged()
        {
            using (var api = new LiveApiServer())
            using (var soap = new SoapServer())
            {
                // Sö7 carries a non-ASCII letter that must come back intact in the order value.
                // Call reads the fields with UTF-8 set on its client.
                var fields = CreateInvoice(api, soap.Url.Replace("/calc", "/invoices"), "4", out var run, "Sö7");
                using (run)
                {
                    Assert.Contains("\"Name\":\"order\",\"Value\":\"1-Sö7-2\"", fields);
                }
            }
        }

        [Fact]
        public void ARefusedInvoiceMarksTheInstanceFailedWithTheErrorAndSendsTheFailureMessage()
        {
            // A price the service cannot read makes it refuse the invoice.
            using (var api = new LiveApiServer())
            using (var soap = new SoapServer())
            {
                var fields = CreateInvoice(api, soap.Url.Replace("/calc", "/invoices"), "x", out var run);
                using (run)
                {
                    Assert.Contains("\"Name\":\"status\",\"Value\":\"FEL\"", fields);
                    // The error field is expected to hold the failed call's text, including the
                    // status (500).
                    Assert.Contains("(500)", fields);
                    // No order field may be written for a refused invoice.
                    Assert.DoesNotContain("\"order\"", fields);
                    Assert.Contains("invoiceFailed", api.Call("GET", "/api/instances/I1"));
                }
            }
        }
    }
}
