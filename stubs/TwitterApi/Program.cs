// Stands in for Twitter's filter stream (POST /1.1/statuses/filter.json), which cannot be had. It checks the request's
// OAuth 1.0 HMAC-SHA1 signature against the keys on its command line, then streams, one JSON line each, the statuses
// posted to POST /1.1/statuses/update.json (form fields status, screen_name, name) that match the stream's track.
// Usage: TwitterApi.exe PORT CONSUMER_KEY CONSUMER_SECRET TOKEN TOKEN_SECRET
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TwitterApi
{
    class Listener
    {
        // The track keywords: any comma-separated phrase matches when all its words are in the text.
        public string[][] Phrases;
        public BlockingCollection<string> Lines = new BlockingCollection<string>();
    }

    static class Program
    {
        static string[] Keys;
        static readonly List<Listener> Listeners = new List<Listener>();
        static long LastId = 1000;

        static void Main(string[] args)
        {
            Keys = args;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", int.Parse(args[0])));
            listener.Start();
            Console.WriteLine("Twitter stream listening on http://127.0.0.1:{0}/1.1/statuses/filter.json", args[0]);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/1.1/statuses/filter.json":
                        if (!Signed(context.Request, form))
                        {
                            Console.WriteLine("filter.json: bad signature");
                            Reply(response, 401, "{\"errors\":[{\"code\":32,\"message\":\"Could not authenticate you.\"}]}");
                            return;
                        }
                        Stream(response, form["track"] ?? "");
                        return;
                    // Update.json accepts any request without a signature check and takes the
                    // author's screen_name and name from the form, unlike Twitter, which requires
                    // a signed request and writes the status as the authenticated account.
                    case "/1.1/statuses/update.json":
                        var status = new JObject
                        {
                            ["id"] = Interlocked.Increment(ref LastId),
                            ["text"] = form["status"],
                            ["user"] = new JObject { ["screen_name"] = form["screen_name"], ["name"] = form["name"] }
                        };
                        status["id_str"] = status["id"].ToString();
                        string line = status.ToString(Newtonsoft.Json.Formatting.None);
                        lock (Listeners)
                            foreach (var l in Listeners.Where(l => Matches(l.Phrases, form["status"] ?? "")))
                                l.Lines.Add(line);
                        Reply(response, 200, line);
                        return;
                    default:
                        Reply(response, 404, "{}");
                        return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} failed: {1}", context.Request.Url.AbsolutePath, e.Message);
            }
        }

        static void Reply(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// Writes each matching status as it is posted, and a blank keep-alive line every 30 seconds,
        /// until the client goes away.
        /// </summary>
        static void Stream(HttpListenerResponse response, string track)
        {
            var listener = new Listener
            {
                Phrases = track.Split(',').Select(p => p.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length > 0).ToArray()
            };
            Console.WriteLine("filter.json: streaming track={0}", track);
            lock (Listeners)
                Listeners.Add(listener);
            response.StatusCode = 200;
            response.ContentType = "application/json";
            response.SendChunked = true;
            try
            {
                while (true)
                {
                    string line;
                    listener.Lines.TryTake(out line, 30000);
                    byte[] bytes = Encoding.UTF8.GetBytes((line ?? "") + "\r\n");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.OutputStream.Flush();
                }
            }
            catch (Exception)
            {
                lock (Listeners)
                    Listeners.Remove(listener);
                Console.WriteLine("filter.json: client left");
            }
        }

        static bool Matches(string[][] phrases, string text)
        {
            var words = new HashSet<string>(Regex.Split(text.ToLowerInvariant(), @"[^\w#@]+").SelectMany(w => new[] { w, w.TrimStart('#', '@') }));
            return phrases.Any(p => p.All(words.Contains));
        }

        /// <summary>
        /// Checks the Authorization header: the keys must be ours and oauth_signature must be the HMAC-SHA1 of the
        /// signature base string (method, URL, and the sorted, encoded form, query and oauth_ parameters).
        /// </summary>
        static bool Signed(HttpListenerRequest request, NameValueCollection form)
        {
            // The signature is the only thing checked: oauth_timestamp and oauth_nonce are never
            // looked at, so an old or repeated request is accepted, unlike Twitter, which refuses
            // requests whose timestamp is too far from its own clock.
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("OAuth "))
                return false;
            var oauth = header.Substring(6).Split(',').Select(p => p.Trim().Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Trim('"')));
            if (!oauth.ContainsKey("oauth_signature") || oauth["oauth_consumer_key"] != Keys[1] || oauth["oauth_token"] != Keys[3]
                || oauth["oauth_signature_method"] != "HMAC-SHA1")
                return false;

            var parameters = oauth.Where(p => p.Key != "oauth_signature").Select(p => new[] { p.Key, p.Value }).ToList();
            foreach (var collection in new[] { form, request.QueryString })
                foreach (string name in collection.AllKeys.Where(k => k != null))
                    parameters.AddRange(collection.GetValues(name).Select(v => new[] { name, v }));
            string normalized = string.Join("&", parameters.Select(p => new[] { Encode(p[0]), Encode(p[1]) })
                .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal).Select(p => p[0] + "=" + p[1]));
            string url = request.Url.GetLeftPart(UriPartial.Path);
            string signatureBase = request.HttpMethod.ToUpperInvariant() + "&" + Encode(url) + "&" + Encode(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(Keys[2]) + "&" + Encode(Keys[4]))))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))) == oauth["oauth_signature"];
        }

        static string Encode(string text)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                result.Append(char.IsLetterOrDigit((char)b) && b < 128 || "-._~".IndexOf((char)b) >= 0 ? ((char)b).ToString() : "%" + b.ToString("X2"));
            return result.ToString();
        }
    }
}
