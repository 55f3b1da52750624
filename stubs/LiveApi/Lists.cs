// Stands in for the Live REST API's lists, read a page at a time with skip and take (reply: an array
// of rows), and collections, read with start and max (reply: {"TotalCount":n,"Data":[rows]}). Rows
// are put in with a POST of JSON rows or of one row's form fields.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        static readonly string[] PageParameters = { "skip", "take", "start", "max" };
        static readonly Dictionary<string, List<JObject>> Lists = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, List<JObject>> Collections = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);

        static void RegisterLists()
        {
            Map("GET", "/lists/(?<id>[^/]+)", c => Filter(Rows(Lists, c["id"]), c).Skip(c.Number("skip", 0)).Take(c.Number("take", int.MaxValue)).ToList());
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

        static object AddRows(Dictionary<string, List<JObject>> store, string name, Call call)
        {
            var rows = ReadRows(call);
            if (!store.TryGetValue(name, out var list))
            {
                store[name] = list = new List<JObject>();
            }
            list.AddRange(rows);
            return new { success = rows.Count > 0, Added = rows.Count, TotalCount = list.Count };
        }
    }
}
