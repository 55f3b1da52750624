// Stands in for the Live REST API's lists, read a page at a time with skip and take (reply: an array
// of rows), and collections, read with start and max (reply: {"TotalCount":n,"Data":[rows]}). Rows
// are put in with a POST of JSON rows or of one row's form fields. A list may also be given a
// definition (its type and columns), and its rows read by the time they were put in (their activity).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        static readonly string[] PageParameters = { "skip", "take", "start", "max" };
        static readonly Dictionary<string, List<JObject>> Lists = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, List<JObject>> Collections = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, JObject> ListDefinitions = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<JObject, DateTime> Activity = new Dictionary<JObject, DateTime>();

        static void RegisterLists()
        {
            // Without take a list that has a definition gives it, as [{Type, Columns}].
            Map("GET", "/lists/(?<id>[^/]+)", c => c.Query["take"] == null && ListDefinitions.TryGetValue(c["id"], out var definition)
                ? new[] { definition } : (object)Filter(Rows(Lists, c["id"]), c).Skip(c.Number("skip", 0)).Take(c.Number("take", int.MaxValue)).ToList());
            Map("POST", "/lists/(?<id>[^/]+)/definition", c => ListDefinitions[c["id"]] = c.Json() as JObject ?? throw new ApiError(400, "A JSON definition is required"));
            Map("GET", "/lists/(?<id>[^/]+)/count", c => Rows(Lists, c["id"]).Count);
            Map("GET", "/lists/(?<id>[^/]+)/data", ListData);
            Map("POST", "/lists/(?<id>[^/]+)", c => AddRows(Lists, c["id"], c));
            Map("GET", "/collections/(?<name>[^/]+)", c => Page(Filter(Rows(Collections, c["name"]), c), c));
            Map("POST", "/collections/(?<name>[^/]+)", c => AddRows(Collections, c["name"], c));
        }

        static List<JObject> Rows(Dictionary<string, List<JObject>> store, string name)
        {
            return store.TryGetValue(name, out var rows) ? rows : throw new ApiError(404, "No rows named " + name);
        }

        /// <summary>
        /// Query parameters other than the paging ones keep the rows whose column of that name
        /// holds that value.
        /// </summary>
        static IEnumerable<JObject> Filter(IEnumerable<JObject> rows, Call call)
        {
            foreach (var key in call.Query.AllKeys.Where(k => k != null && !PageParameters.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                rows = rows.Where(r => r.GetValue(key, StringComparison.OrdinalIgnoreCase)?.ToString() == call.Query[key]);
            }
            return rows;
        }

        /// <summary>
        /// Rows whose activity falls in [fromActivityDate, toActivityDate), ordered by the column
        /// sortkey names, then paged with skip and take.
        /// </summary>
        static object ListData(Call call)
        {
            IEnumerable<JObject> rows = Rows(Lists, call["id"]);
            var from = call.Query["fromActivityDate"];
            var to = call.Query["toActivityDate"];
            rows = from == null ? rows : rows.Where(r => Activity[r] >= Utc(from));
            rows = to == null ? rows : rows.Where(r => Activity[r] < Utc(to));
            var sortKey = call.Query["sortkey"];
            rows = sortKey == null ? rows : rows.OrderBy(r => r[sortKey]?.ToString(Formatting.None), StringComparer.Ordinal);
            return rows.Skip(call.Number("skip", 0)).Take(call.Number("take", int.MaxValue)).ToList();
        }

        static DateTime Utc(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        static object AddRows(Dictionary<string, List<JObject>> store, string name, Call call)
        {
            var rows = ReadRows(call);
            if (!store.TryGetValue(name, out var list))
            {
                store[name] = list = new List<JObject>();
            }
            list.AddRange(rows);
            rows.ForEach(r => Activity[r] = DateTime.UtcNow);
            return new { success = rows.Count > 0, Added = rows.Count, TotalCount = list.Count };
        }
    }
}
