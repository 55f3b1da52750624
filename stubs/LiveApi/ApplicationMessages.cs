// Stands in for the Live REST API's application messages: messages put in a queue are fetched a page
// at a time, and a fetched message is marked read and not given out again.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        class ApplicationMessage
        {
            public string Id;
            public string QueueName;
            public string Message;
            public DateTime Created;
            public bool Read;
        }

        static readonly List<ApplicationMessage> ApplicationMessages = new List<ApplicationMessage>();

        static void RegisterApplicationMessages()
        {
            Map("POST", "/applicationmessages", FetchMessages);
            Map("GET", "/applicationmessages", FetchMessages);
            Map("POST", "/applicationmessages/(?<queue>[^/]+)", PostMessages);
        }

        static IEnumerable<ApplicationMessage> InQueue(string queue)
        {
            return ApplicationMessages.Where(m => string.IsNullOrEmpty(queue) || string.Equals(m.QueueName, queue, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each posted row becomes one message, whose Message is a JSON table of that row.
        /// </summary>
        static object PostMessages(Call call)
        {
            var rows = ReadRows(call);
            ApplicationMessages.AddRange(rows.Select(r => new ApplicationMessage
            {
                Id = NewId(),
                QueueName = call["queue"],
                Message = new JArray(r).ToString(Formatting.None),
                Created = DateTime.Now
            }));
            return new { success = rows.Count > 0, Added = rows.Count };
        }

        /// <summary>
        /// The body {"queueName":..,"take":n} (or the same query parameters) picks the queue (none:
        /// every queue) and the page size (default 100); the reply is an array of unread messages.
        /// </summary>
        static object FetchMessages(Call call)
        {
            var body = call.Json() as JObject ?? new JObject();
            var queue = (string)body.GetValue("queueName", StringComparison.OrdinalIgnoreCase) ?? call.Query["queueName"];
            var take = (int?)body.GetValue("take", StringComparison.OrdinalIgnoreCase) ?? call.Number("take", 100);

            var page = InQueue(queue).Where(m => !m.Read).Take(take).ToList();
            page.ForEach(m => m.Read = true);
            return page.Select(m => new { m.Id, m.QueueName, m.Message, m.Created });
        }
    }
}
