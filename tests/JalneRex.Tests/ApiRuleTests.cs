/*
 * Tests the API connection class directly, plus REST paging through a full agent run. The cases
 * are a refused login and recovery afterwards, the framing and filtering of multipart form fields
 * and of a file part, and paging over a list that fills its pages exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dorvetra.IntegrationAgent.Configuration.ApiConnection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the API jobs rest on: login, multipart framing and paging.
    /// </summary>
    public class ApiRuleTests
    {
        [Fact]
        public void ARefusedLoginLeavesTheConnectionUnconnected()
        {
            using (var api = new LiveApiServer())
            {
                // A wrong password makes Initialize throw UnauthorizedAccessException, and
                // afterwards EnsureConnection must return false and Connected must stay false.
                var connection = new ApiConnection(new UserAgentGenerator());
                Assert.Throws<UnauthorizedAccessException>(() =>
                    connection.Initialize(api.Url, LiveApiServer.ApiKey, LiveApiServer.User, "wrong", "c"));
                Assert.False(connection.EnsureConnection());
                Assert.False(connection.Connected);

                // A later Initialize with the right password must connect and hold a ticket, so
                // the failed login left no state behind that blocks a retry.
                connection.Initialize(api.Url, LiveApiServer.ApiKey, LiveApiServer.User, LiveApiServer.Password, "c", "", false);
                Assert.True(connection.EnsureConnection());
                Assert.NotNull(connection.Ticket);
            }
        }

        [Fact]
        public void MultipartFieldsAreFramedAndFiltered()
        {
            var connection = new ApiConnection(new UserAgentGenerator());
            var arguments = new Dictionary<string, string> { { "a", "1" }, { "b", "2" }, { "C", "3" } };
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "data");
            try
            {
                using (var stream = new MemoryStream())
                {
                    // The filter "a, c" keeps a and C and drops b, so fields are matched without
                    // regard to case and spaces after commas are ignored. Each part is the
                    // boundary line, a Content-Disposition line, a blank line, the value and CRLF.
                    connection.WriteMultipartFormData(stream, "BND", arguments, "a, c");
                    // The file part adds filename and Content-Type to its headers. Neither call
                    // writes a closing boundary.
                    connection.WriteMultipartFormData(stream, new FileInfo(file), "BND", "text/plain", "doc");
                    Assert.Equal(
                        "--BND\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\n1\r\n" +
                        "--BND\r\nContent-Disposition: form-data; name=\"C\"\r\n\r\n3\r\n" +
                        "--BND\r\nContent-Disposition: form-data; name=\"doc\"; filename=\"" + Path.GetFileName(file) + "\"\r\n" +
                        "Content-Type: text/plain\r\n\r\ndata\r\n",
                        Encoding.UTF8.GetString(stream.ToArray()));
                }

                using (var stream = new MemoryStream())
                {
                    // An empty filter keeps all three fields, so splitting on the boundary line
                    // gives 3 parts.
                    connection.WriteMultipartFormData(stream, "BND", arguments, "");
                    Assert.Equal(3, Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { "--BND\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RestPagingGoesOnUntilAShortPage()
        {
            using (var api = new LiveApiServer())
            {
                var rows = new JArray();
                for (int i = 0; i < 100; i++)
                    rows.Add(new JObject { ["n"] = i.ToString() });
                // A list of exactly two pages.
                api.Call("POST", "/api/lists/even", rows.ToString(), "application/json");
                // Traced: with 100 rows in two full pages, the query returns 100 only if the
                // paging stops at the short third page with no rows, neither looping nor dropping
                // rows.
                var config = AgentRun.Config(api.ConfigElements() +
                    "<datasources><datasource id=\"rest\" adapter=\"rest\"></datasource></datasources>" +
                    "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>" +
                    "<tasks><task id=\"a\" trigger=\"start\"><query id=\"list\" datasource=\"rest\">/lists/even</query></task></tasks>", "");
                using (var run = new AgentRun(config))
                {
                    run.RunToExit();
                    Assert.Contains("The query returned 100 rows.", run.Log);
                }
            }
        }
    }
}
