// Stands in for the Live REST API that the agent logs in to and calls. This file holds the core: the
// listener on 127.0.0.1, the login, the ticket check, the routing table and the helpers the areas
// share. Each area keeps its state and handlers in its own file and adds its routes in a static
// method whose name starts with "Register", which Main finds and calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        // Pages asked for with start and max are cut to this size, so paging shows with few rows.
        const int MaxPageSize = 100;

        // Every handler runs under this lock, so the areas' state needs no locking of its own.
        static readonly object Gate = new object();
        static readonly List<(string Method, Regex Pattern, Func<Call, object> Handler, bool Public)> Routes =
            new List<(string Method, Regex Pattern, Func<Call, object> Handler, bool Public)>();
        static readonly HashSet<string> Tickets = new HashSet<string>();
        static string _apiKey;
        static string _username;
        static string _password;

        static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: LiveApi.exe <port> <apikey> <username> <password>");
                return 1;
            }
            _apiKey = args[1];
            _username = args[2];
            _password = args[3];

            foreach (var register in typeof(Api).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Register")))
            {
                register.Invoke(null, null);
            }

            var prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);

            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        /// <summary>
        /// Adds a route; the pattern is matched case-insensitively against the whole path, after
        /// "/api" and a version segment such as "/v1.0" are taken off. Method "*" takes any method.
        /// </summary>
        static void Map(string method, string pattern, Func<Call, object> handler, bool isPublic = false)
        {
            Routes.Add((method, new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handler, isPublic));
        }

        static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            // Mono's listener answers a POST or PUT without Content-Length with 411 and still hands
            // it on: such a request must change nothing.
            if (request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null && (request.HttpMethod == "POST" || request.HttpMethod == "PUT"))
            {
                Console.WriteLine("Refused: no Content-Length");
                return;
            }

            Reply reply;
            try
            {
                reply = Handle(new Call(request));
            }
            catch (ApiError e)
            {
                reply = Reply.Json(e.Text == null ? new JObject { ["success"] = false } : new JObject { ["success"] = false, ["error"] = e.Text }, e.Status);
            }
            catch (Exception e)
            {
                reply = Reply.Json(new JObject { ["success"] = false, ["error"] = e.Message }, 500);
            }

            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            response.Close();
        }

        static Reply Handle(Call call)
        {
            if (call.Method == "POST" && call.Path.EndsWith("/login", StringComparison.OrdinalIgnoreCase))
            {
                return Login(call.Form());
            }

            var route = Routes.FirstOrDefault(r => (r.Method == "*" || r.Method == call.Method) && r.Pattern.IsMatch(call.Path));
            lock (Gate)
            {
                if (!route.Public && !Tickets.Contains(call.Headers["Ticket"] ?? ""))
                {
                    throw new ApiError(401);
                }
                if (route.Handler == null)
                {
                    throw new ApiError(404, "No route for " + call.Method + " " + call.Path);
                }

                call.Match = route.Pattern.Match(call.Path);
                var result = route.Handler(call);
                return result as Reply ?? Reply.Json(JToken.FromObject(result));
            }
        }

        static Reply Login(NameValueCollection form)
        {
            if (form["apikey"] != _apiKey || form["username"] != _username || form["password"] != _password)
            {
                throw new ApiError(401);
            }

            var ticket = NewId();
            lock (Gate)
            {
                Tickets.Add(ticket);
            }
            return Reply.Json(JToken.FromObject(new { success = true, Ticket = ticket, WebTicket = NewId() }));
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// One page of items as {"TotalCount":n,"Data":[...]}, chosen by the start and max query
        /// parameters.
        /// </summary>
        static object Page<T>(IEnumerable<T> items, Call call)
        {
            var all = items.ToList();
            var max = Math.Min(call.Number("max", MaxPageSize), MaxPageSize);
            return new { TotalCount = all.Count, Data = all.Skip(call.Number("start", 0)).Take(max).ToList() };
        }

        /// <summary>
        /// Rows from a body: a JSON array of objects, one JSON object, or one row from form fields.
        /// </summary>
        static List<JObject> ReadRows(Call call)
        {
            if (call.IsJson)
            {
                var json = call.Json();
                return json is JArray array ? array.OfType<JObject>().ToList() : json is JObject row ? new List<JObject> { row } : new List<JObject>();
            }

            var form = call.Form();
            return form.Count == 0 ? new List<JObject>() : new List<JObject> { JObject.FromObject(form.AllKeys.ToDictionary(k => k, k => form[k])) };
        }
    }

    /// <summary>
    /// A request read in full: the path without "/api" and the version, the query, headers and body.
    /// </summary>
    class Call
    {
        public readonly string Method;
        public readonly string Path;
        public readonly string ContentType;
        public readonly NameValueCollection Query;
        public readonly NameValueCollection Headers;
        public readonly byte[] Body;
        public Match Match;

        public Call(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            var path = Regex.Replace(Uri.UnescapeDataString(request.Url.AbsolutePath), "^/api(?=/|$)", "", RegexOptions.IgnoreCase);
            path = Regex.Replace(path, @"^/v\d+(\.\d+)*(?=/|$)", "", RegexOptions.IgnoreCase).TrimEnd('/');
            Path = path == "" ? "/" : path;
            ContentType = request.ContentType ?? "";
            Query = request.QueryString;
            Headers = request.Headers;
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                Body = body.ToArray();
            }
        }

        /// <summary>
        /// The value of a named group of the route's pattern.
        /// </summary>
        public string this[string group] => Match.Groups[group].Value;

        public string Text => Encoding.UTF8.GetString(Body).TrimStart('\uFEFF');

        public bool IsMultipart => ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase);

        public bool IsJson => ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0 || Text.TrimStart().StartsWith("{") || Text.TrimStart().StartsWith("[");

        public int Number(string name, int fallback)
        {
            return int.TryParse(Query[name], out var number) && number >= 0 ? number : fallback;
        }

        public JToken Json()
        {
            return Text.Trim().Length == 0 ? null : JToken.Parse(Text);
        }

        /// <summary>
        /// The form fields of a url-encoded body, or the parts of a multipart body that are no files.
        /// </summary>
        public NameValueCollection Form()
        {
            var form = IsMultipart ? new NameValueCollection() : HttpUtility.ParseQueryString(Text);
            // Text without "=" would be a value under a null name.
            form.Remove(null);
            foreach (var part in IsMultipart ? Parts().Where(p => p.FileName == null) : new Part[0])
            {
                form.Add(part.Name, Encoding.UTF8.GetString(part.Data));
            }
            return form;
        }

        public List<Part> Files()
        {
            return IsMultipart ? Parts().Where(p => p.FileName != null).ToList() : new List<Part>();
        }

        /// <summary>
        /// The parts of a multipart body. Latin-1 maps each byte to one char, so the body can be
        /// split as text and each part's bytes got back unchanged.
        /// </summary>
        List<Part> Parts()
        {
            var latin1 = Encoding.GetEncoding("iso-8859-1");
            var boundary = "--" + Regex.Match(ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var parts = new List<Part>();
            foreach (var section in latin1.GetString(Body).Split(new[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                // A part is "\r\n" headers "\r\n\r\n" data "\r\n"; the last boundary is followed by "--".
                var headerEnd = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (section.StartsWith("--") || headerEnd < 0 || section.Length < headerEnd + 6)
                {
                    break;
                }

                var headers = Encoding.UTF8.GetString(latin1.GetBytes(section.Substring(0, headerEnd)));
                var file = Regex.Match(headers, "filename=\"([^\"]*)\"");
                var type = Regex.Match(headers, @"Content-Type:\s*(\S+)", RegexOptions.IgnoreCase);
                parts.Add(new Part
                {
                    Name = Regex.Match(headers, "\\bname=\"([^\"]*)\"").Groups[1].Value,
                    FileName = file.Success ? file.Groups[1].Value : null,
                    ContentType = type.Success ? type.Groups[1].Value : null,
                    Data = latin1.GetBytes(section.Substring(headerEnd + 4, section.Length - headerEnd - 6))
                });
            }
            return parts;
        }
    }

    class Part
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Data;
    }

    class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body;

        public static Reply Json(JToken json, int status = 200)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }
    }

    /// <summary>
    /// Ends a request with a status and {"success":false}, plus "error" when a text is given.
    /// </summary>
    class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Text;

        public ApiError(int status, string text = null)
        {
            Status = status;
            Text = text;
        }
    }
}
