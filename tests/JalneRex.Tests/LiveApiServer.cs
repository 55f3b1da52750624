using System;
using System.Net;

namespace JalneRex.Tests
{
    /// <summary>
    /// Starts the Live API stand-in (stubs/LiveApi) on a free loopback port and stops it by its PID.
    /// </summary>
    public sealed class LiveApiServer : ServerProcess
    {
        public const string ApiKey = "test-key";
        public const string User = "agent";
        public const string Password = "secret";

        private string _ticket;

        public string Root => "http://127.0.0.1:" + Port;
        public string Url => Root + "/api";

        public LiveApiServer()
        {
            StartStub("LiveApi", ApiKey + " " + User + " " + Password);
        }

        /// <summary>
        /// The agent.xml elements that point a config at this server.
        /// </summary>
        public string ConfigElements() =>
            "<apiurl>" + Url + "</apiurl><apikey>" + ApiKey + "</apikey><apiusername>" + User +
            "</apiusername><apipassword>" + Password + "</apipassword>";

        /// <summary>
        /// A call with a ticket of the test's own, to set up or read the server's state.
        /// </summary>
        public string Call(string method, string path, string body = null, string contentType = "application/x-www-form-urlencoded")
        {
            using (var client = new WebClient())
            {
                if (_ticket == null)
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    var login = client.UploadString(Url + "/login", "apikey=" + ApiKey + "&username=" + User + "&password=" + Password);
                    _ticket = Newtonsoft.Json.Linq.JObject.Parse(login)["Ticket"].ToString();
                }
                client.Headers["Ticket"] = _ticket;
                client.Encoding = System.Text.Encoding.UTF8;
                if (method == "GET")
                    return client.DownloadString(Root + path);
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadString(Root + path, method, body ?? "");
            }
        }
    }
}
