// Stands in for the maker's signal hub, a SignalR 2 server that no package serves. It speaks SignalR 2 long polling
// under http://127.0.0.1:PORT/signalr/ with one hub, "SignalHub": the agent invokes SubscribeToQueues, Ping, Ack,
// DelayMessage, SendMessage and SendReply, and the hub calls Signal, RequestReply and Error on the client.
// Usage: SignalHub.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalHub
{
    /// <summary>
    /// A queue is named "apiKey:name" and is served to the connection that last subscribed to it.
    /// </summary>
    class Queue
    {
        public string ConnectionId;
        public int Ttl;
        public List<Message> Messages = new List<Message>();
    }

    class Message
    {
        public string Tag, Data, ReplyTo, CorrelationId;
        public DateTime Due = DateTime.MinValue, Expires = DateTime.MaxValue, InFlightUntil = DateTime.MinValue;
    }

    static class Program
    {
        static readonly object Lock = new object();
        static readonly Dictionary<string, Queue> Queues = new Dictionary<string, Queue>();
        // Client calls waiting for each connection's next poll.
        static readonly Dictionary<string, List<JObject>> Outboxes = new Dictionary<string, List<JObject>>();
        static readonly TimeSpan Redelivery = TimeSpan.FromSeconds(10);
        static long LastTag, Cursor;

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", int.Parse(args[0])));
            listener.Start();
            Console.WriteLine("Signal hub listening on http://127.0.0.1:{0}/signalr", args[0]);
            new Thread(Deliver) { IsBackground = true }.Start();
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string token = context.Request.QueryString["connectionToken"], reply = "";
            try
            {
                switch (context.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last())
                {
                    case "negotiate":
                        // The connection token and connection id are one GUID here, while SignalR
                        // 2 gives a protected token that differs from the connection id.
                        token = Guid.NewGuid().ToString();
                        lock (Lock)
                            Outboxes[token] = new List<JObject>();
                        reply = JsonConvert.SerializeObject(new
                        {
                            Url = "/signalr", ConnectionToken = token, ConnectionId = token, KeepAliveTimeout = (double?)null,
                            DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false, ProtocolVersion = "2.1",
                            TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                        });
                        break;
                    case "connect":
                        Known(token);
                        reply = "{\"C\":\"0\",\"S\":1,\"M\":[]}";
                        break;
                    case "start":
                        Known(token);
                        reply = "{\"Response\":\"started\"}";
                        break;
                    case "poll":
                    case "reconnect":
                        reply = Poll(token);
                        break;
                    case "send":
                        Known(token);
                        string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                        reply = Invoke(token, JObject.Parse(HttpUtility.ParseQueryString(form)["data"]));
                        break;
                    case "abort":
                        Disconnect(token);
                        break;
                    default:
                        throw new KeyNotFoundException("No such resource");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} failed: {1}", context.Request.Url.AbsolutePath, e.Message);
                context.Response.StatusCode = e is KeyNotFoundException ? 404 : 500;
                reply = e.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Known(string token)
        {
            lock (Lock)
                if (token == null || !Outboxes.ContainsKey(token))
                    throw new KeyNotFoundException("Unknown connection " + token);
        }

        /// <summary>
        /// Holds the poll until the hub has calls for this connection, at most 20 seconds.
        /// </summary>
        static string Poll(string token)
        {
            Known(token);
            var until = DateTime.Now.AddSeconds(20);
            lock (Lock)
            {
                // A poll is held for at most 20 seconds here, though negotiate announces a
                // ConnectionTimeout of 110; SignalR 2 holds a long poll for up to that timeout.
                while (Outboxes.ContainsKey(token) && Outboxes[token].Count == 0 && DateTime.Now < until)
                    Monitor.Wait(Lock, until - DateTime.Now);
                var calls = Outboxes.ContainsKey(token) ? Outboxes[token].ToList() : new List<JObject>();
                if (Outboxes.ContainsKey(token))
                    Outboxes[token].Clear();
                // The messageId cursor the client sends with each poll is ignored: every reply
                // gets the next counter value and the outbox is emptied when the reply is built.
                // SignalR 2 instead sends the messages after the client's cursor, so a client that
                // misses a poll reply gets those calls again; here they are lost.
                return new JObject { ["C"] = (++Cursor).ToString(), ["M"] = new JArray(calls) }.ToString(Formatting.None);
            }
        }

        static void Disconnect(string token)
        {
            lock (Lock)
            {
                Outboxes.Remove(token);
                foreach (var queue in Queues.Values.Where(q => q.ConnectionId == token))
                {
                    queue.ConnectionId = null;
                    queue.Messages.ForEach(m => m.InFlightUntil = DateTime.MinValue);
                }
                Monitor.PulseAll(Lock);
            }
            Console.WriteLine("Connection {0} closed", token);
        }

        static void Call(string token, string method, params object[] args)
        {
            if (token != null && Outboxes.ContainsKey(token))
            {
                Outboxes[token].Add(new JObject { ["H"] = "SignalHub", ["M"] = method, ["A"] = JArray.FromObject(args) });
                Monitor.PulseAll(Lock);
            }
        }

        /// <summary>
        /// Runs one hub method from a send request and returns the SignalR reply {"I":id,"R":result}.
        /// </summary>
        static string Invoke(string token, JObject invocation)
        {
            var a = (JArray)invocation["A"];
            string method = (string)invocation["M"];
            Console.WriteLine("{0}({1})", method, string.Join(", ", a.Select(t => t.ToString(Formatting.None))));
            object result = null;
            lock (Lock)
            {
                switch (method)
                {
                    case "SubscribeToQueues":
                        // "id#ttl,id#ttl": one queue "apiKey:id" per id, whose messages live ttl ms (0: no limit).
                        var names = new List<string>();
                        foreach (string entry in ((string)a[3]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] parts = entry.Split('#');
                            string name = (string)a[0] + ":" + parts[0];
                            if (!Queues.ContainsKey(name))
                                Queues[name] = new Queue();
                            Queues[name].ConnectionId = token;
                            Queues[name].Ttl = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                            names.Add(name);
                        }
                        result = string.Join(",", names);
                        break;
                    case "Ping":
                        result = ((string)a[0]).Split(',').All(n => Queues.ContainsKey(n) && Queues[n].ConnectionId == token);
                        break;
                    case "Ack":
                    case "DelayMessage":
                        string origin = (string)a[method == "Ack" ? 0 : 3], tag = (string)a[method == "Ack" ? 1 : 4];
                        var message = Queues.ContainsKey(origin) ? Queues[origin].Messages.FirstOrDefault(m => m.Tag == tag) : null;
                        if (message == null)
                            Call(token, "Error", string.Format("{0}: no message {1} in {2}", method, tag, origin));
                        else if (method == "Ack")
                            Queues[origin].Messages.Remove(message);
                        else
                        {
                            message.Data = (string)a[5];
                            message.Due = DateTime.Now.AddMilliseconds((int)a[6]);
                            message.InFlightUntil = DateTime.MinValue;
                        }
                        break;
                    case "SendMessage":
                        result = Enqueue((string)a[0] + ":" + (string)a[3], (string)a[4], (int)a[5], null, null);
                        break;
                    case "SendReply":
                        result = Enqueue((string)a[3], (string)a[5], (int)a[6], (string)a[3], (string)a[4]);
                        break;
                    default:
                        return new JObject { ["I"] = invocation["I"], ["E"] = "No hub method " + method }.ToString(Formatting.None);
                }
            }
            var reply = new JObject { ["I"] = invocation["I"] };
            if (result != null)
                reply["R"] = JToken.FromObject(result);
            return reply.ToString(Formatting.None);
        }

        /// <summary>
        /// Puts a message on a queue that a client has subscribed to; false when there is no such queue.
        /// The message lives the smaller positive one of its own and the queue's ttl (ms).
        /// </summary>
        static bool Enqueue(string name, string data, int ttl, string replyTo, string correlationId)
        {
            if (!Queues.ContainsKey(name))
                return false;
            var queue = Queues[name];
            var message = new Message { Tag = (++LastTag).ToString(), Data = data, ReplyTo = replyTo, CorrelationId = correlationId };
            int lifetime = new[] { ttl, queue.Ttl }.Where(t => t > 0).DefaultIfEmpty(0).Min();
            if (lifetime > 0)
                message.Expires = DateTime.Now.AddMilliseconds(lifetime);
            queue.Messages.Add(message);
            Monitor.PulseAll(Lock);
            return true;
        }

        /// <summary>
        /// Hands due messages to their queue's client: a reply (one with a correlation id) by RequestReply,
        /// others by Signal. A message not acknowledged within the redelivery time goes out again.
        /// </summary>
        static void Deliver()
        {
            while (true)
            {
                lock (Lock)
                {
                    var now = DateTime.Now;
                    foreach (var pair in Queues)
                    {
                        pair.Value.Messages.RemoveAll(m => m.Expires <= now);
                        foreach (var m in pair.Value.Messages.Where(m => m.Due <= now && m.InFlightUntil <= now && pair.Value.ConnectionId != null))
                        {
                            if (m.CorrelationId != null)
                                Call(pair.Value.ConnectionId, "RequestReply", m.Data, pair.Key, m.Tag, m.ReplyTo, m.CorrelationId);
                            else
                                Call(pair.Value.ConnectionId, "Signal", m.Data, pair.Key, m.Tag);
                            m.InFlightUntil = now + Redelivery;
                        }
                    }
                    Monitor.Wait(Lock, 250);
                }
            }
        }
    }
}
