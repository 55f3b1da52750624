/*
 * Keeps the API address and login values given to Initialize, logs in by posting them form-encoded
 * to the login path, and stores the returned ticket. Every call then funnels into the byte-array
 * Send, which waits ApiDelay, sets a User-Agent naming the calling action type, adds the ticket
 * header when there is one and writes a body for methods other than GET and HEAD. The public
 * request methods differ mainly in how they build the address, content type and body: RequestAPI
 * appends to the full API address, the JSON methods to its scheme and authority. Initialize must
 * run before RequestAPI, the JSON methods or a login, since the address is only set there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Dorvetra.IntegrationAgent.Extensibility;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.ApiConnection
{
    /// <summary>
    /// Connection to the Live REST API: logs in for a ticket, which every later request carries in
    /// a "Ticket" header.
    /// </summary>
    public class ApiConnection : IApiConnection
    {
        private readonly UserAgentGenerator _userAgentGenerator;
        private string _apiUrl;
        private string _apiKey;
        private string _apiUsername;
        private string _apiPassword;
        private string _configurationId;
        /// <summary>
        /// Extra form pairs appended as they stand to the login body.
        /// </summary>
        private string _apiArgs;

        public ApiConnection(UserAgentGenerator userAgentGenerator)
        {
            _userAgentGenerator = userAgentGenerator;
        }

        /// <summary>
        /// Milliseconds to pause before each call, so the API is not flooded.
        /// </summary>
        public int ApiDelay { get; set; }

        public bool Connected
        {
            get { return !string.IsNullOrEmpty(Ticket); }
        }

        public string Ticket { get; private set; }

        /// <summary>
        /// With shouldEnsureConnection the login happens here, and a failed one throws.
        /// </summary>
        public void Initialize(string apiUrl, string apiKey, string apiUsername, string apiPassword, string configurationId,
            string apiArgs = "", bool shouldEnsureConnection = true)
        {
            _apiUrl = apiUrl;
            _apiKey = apiKey;
            _apiUsername = apiUsername;
            _apiPassword = apiPassword;
            _configurationId = configurationId;
            _apiArgs = apiArgs;
            // Clearing the ticket makes a re-initialized connection log in again with the new
            // values instead of keeping the old session.
            Ticket = null;

            if (shouldEnsureConnection)
                Login();
        }

        /// <summary>
        /// Logs in when there is no ticket yet; false when that login fails.
        /// </summary>
        public bool EnsureConnection()
        {
            if (Connected)
                return true;

            // Any exception from Login, including the refused-login one, is dropped here so the
            // caller gets false instead.
            try
            {
                Login();
            }
            catch (Exception)
            {
            }

            return Connected;
        }

        private void Login()
        {
            // Each login value is URL-encoded so an ampersand or equals sign in a password cannot
            // split the form; _apiArgs is not encoded, only stripped of leading ampersands, so
            // with apiArgs "&a=1" the body ends in the configurationid pair followed by "&a=1".
            string parameters = "apikey=" + HttpUtility.UrlEncode(_apiKey) +
                "&username=" + HttpUtility.UrlEncode(_apiUsername) +
                "&password=" + HttpUtility.UrlEncode(_apiPassword) +
                "&configurationid=" + HttpUtility.UrlEncode(_configurationId) +
                (string.IsNullOrEmpty(_apiArgs) ? "" : "&" + _apiArgs.TrimStart('&'));

            TicketEntity ticket;
            try
            {
                ticket = JsonConvert.DeserializeObject<TicketEntity>(
                    Send(_apiUrl.TrimEnd('/') + "/login", "application/x-www-form-urlencoded", "POST", parameters, null, null));
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                ticket = null;
            }

            if (ticket == null || !ticket.success || string.IsNullOrEmpty(ticket.Ticket))
                throw new UnauthorizedAccessException("The API refused the login of \"" + _apiUsername + "\"");

            Ticket = ticket.Ticket;
        }

        public string Request(string url, string contentType = "application/x-www-form-urlencoded", string httpMethod = "GET",
            string parameters = "", Type typeOfAction = null, string ticket = null)
        {
            // An explicit ticket overrides the stored one; null falls back to it.
            return Send(url, contentType, httpMethod, parameters, typeOfAction, ticket ?? Ticket);
        }

        public string RequestAPI(string pathAndQuery, string httpMethod, string parameters, Type typeOfAction,
            string contentType = "application/x-www-form-urlencoded")
        {
            // A trailing slash on the configured address is trimmed so a path starting with a
            // slash is not doubled; no ticket is passed, so the stored one is sent.
            return Request(_apiUrl.TrimEnd('/') + pathAndQuery, contentType, httpMethod, parameters, typeOfAction);
        }

        public string MultipartFormRequest(string url, Dictionary<string, string> parameters, Type typeOfAction, string paramFilters,
            bool includeAttachments, Dictionary<string, string> attachments, string ticket = null)
        {
            // The boundary is the current time in ticks as hexadecimal behind ten dashes; each
            // part starts with two more dashes and the boundary.
            string mimeBoundary = "----------" + DateTime.Now.Ticks.ToString("x");
            using (var body = new MemoryStream())
            {
                if (parameters != null)
                    WriteMultipartFormData(body, mimeBoundary, parameters, paramFilters);

                if (includeAttachments && attachments != null)
                {
                    // Each key is a file's path and its value the form field the file is sent under.
                    foreach (var attachment in attachments)
                    {
                        var file = new FileInfo(attachment.Key);
                        WriteMultipartFormData(body, file, mimeBoundary, MimeMapping.GetMimeMapping(file.Name), attachment.Value);
                    }
                }

                // The closing delimiter, the boundary with two dashes on each side, follows the
                // last part and marks the end of the body.
                var end = Encoding.UTF8.GetBytes("--" + mimeBoundary + "--\r\n");
                body.Write(end, 0, end.Length);

                return Send(url, "multipart/form-data; boundary=" + mimeBoundary, "POST", body.ToArray(), typeOfAction, ticket ?? Ticket);
            }
        }

        public string PostXml(string url, string xml, string ticket = null)
        {
            return Request(url, "text/xml; charset=utf-8", "POST", xml, null, ticket);
        }

        public void WriteMultipartFormData(Stream stream, FileInfo file, string mimeBoundary, string mimeType, string formKey)
        {
            // Only the file name, not its folder, goes into the part header.
            var header = Encoding.UTF8.GetBytes("--" + mimeBoundary + "\r\n" +
                "Content-Disposition: form-data; name=\"" + formKey + "\"; filename=\"" + file.Name + "\"\r\n" +
                "Content-Type: " + mimeType + "\r\n\r\n");
            stream.Write(header, 0, header.Length);

            var content = File.ReadAllBytes(file.FullName);
            stream.Write(content, 0, content.Length);
            stream.Write(new byte[] { 13, 10 }, 0, 2);
        }

        /// <summary>
        /// Writes one form field per argument; paramFilters, when given, is a comma separated list of
        /// the argument names to send, and the others are left out.
        /// </summary>
        public void WriteMultipartFormData(Stream stream, string mimeBoundary, Dictionary<string, string> arguments, string paramFilters)
        {
            // With "a, b,,c" the filter list is a, b and c, since empty entries are dropped and
            // names trimmed; a null or empty value leaves it empty and every argument is sent.
            var filters = (paramFilters ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();

            // Names match ignoring case; values are written as they are, without encoding.
            foreach (var argument in arguments.Where(a => filters.Count == 0 || filters.Contains(a.Key, StringComparer.OrdinalIgnoreCase)))
            {
                var field = Encoding.UTF8.GetBytes("--" + mimeBoundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"" + argument.Key + "\"\r\n\r\n" +
                    argument.Value + "\r\n");
                stream.Write(field, 0, field.Length);
            }
        }

        public T JsonRequest<T>(string url, string httpMethod, Type typeOfAction)
        {
            // An empty body is passed, so GET sends none and other methods send zero bytes; the
            // reply is deserialized into T.
            return JsonConvert.DeserializeObject<T>(Request(GetJsonUrl(url), "application/json", httpMethod, "", typeOfAction));
        }

        public void JsonRequest(string url, string httpMethod, Type typeOfAction, object body = null)
        {
            // A null body gives an empty string, which Send turns into no body for GET and a
            // zero-length one otherwise; the reply is discarded.
            Request(GetJsonUrl(url), "application/json", httpMethod, body == null ? "" : JsonConvert.SerializeObject(body), typeOfAction);
        }

        /// <summary>
        /// JSON paths such as /api/v1.0/... are taken from the API address's scheme and authority.
        /// </summary>
        private string GetJsonUrl(string url)
        {
            // The port is kept, while any path and query of the configured address are dropped
            // before url is appended.
            return new Uri(_apiUrl).GetLeftPart(UriPartial.Authority) + url;
        }

        private string Send(string url, string contentType, string httpMethod, string parameters, Type typeOfAction, string ticket)
        {
            // Null or empty parameters become a null body, left for the overload below to handle.
            return Send(url, contentType, httpMethod, string.IsNullOrEmpty(parameters) ? null : Encoding.UTF8.GetBytes(parameters), typeOfAction, ticket);
        }

        private string Send(string url, string contentType, string httpMethod, byte[] body, Type typeOfAction, string ticket)
        {
            if (ApiDelay > 0)
                Thread.Sleep(ApiDelay);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = httpMethod;
            request.ContentType = contentType;
            request.UserAgent = _userAgentGenerator.Generate(typeOfAction);
            // The header is added only for a non-empty ticket, which is how Login posts without
            // one.
            if (!string.IsNullOrEmpty(ticket))
                request.Headers.Add("Ticket", ticket);

            // GET and HEAD requests cannot carry a body; every other method sends one, DELETE too,
            // with a length even when it is empty.
            if (httpMethod.ToUpper() != "GET" && httpMethod.ToUpper() != "HEAD")
            {
                body = body ?? new byte[0];
                request.ContentLength = body.Length;
                using (var requestStream = request.GetRequestStream())
                    requestStream.Write(body, 0, body.Length);
            }

            // A non-success status makes GetResponse throw a WebException, which Login relies on
            // to spot a 401; otherwise the whole reply is returned as text.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
