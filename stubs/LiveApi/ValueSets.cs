// Stands in for the Live REST API's value sets and extended value lists. A value set holds the type
// instances of a type namespace ({key, name, description}, one per key), put in and taken out at
// most 100 values a request. An extended value list of a domain is a table of rows, each a key
// followed by its values, read whole and changed by a PATCH of insert, update and delete operations
// on "/data/<key>".
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        const int MaxValuesPerRequest = 100;

        static readonly Dictionary<string, List<JObject>> ValueSets = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, List<JArray>> ExtendedValueLists = new Dictionary<string, List<JArray>>(StringComparer.OrdinalIgnoreCase);

        static void RegisterValueSets()
        {
            Map("GET", "/types/(?<ns>[^/]+)/typeinstances", c => ValueSet(c["ns"]).Select(v => new { Key = v["key"], Name = v["name"], Description = v["description"] }));
            Map("POST", "/domains/(?<domain>[^/]+)/valuesets", c => ChangeValues(c, true));
            Map("DELETE", "/domains/(?<domain>[^/]+)/valuesets", c => ChangeValues(c, false));
            Map("GET", "/domains/(?<domain>[^/]+)/extendedvaluelists/(?<id>[^/]+)", c => new JObject { ["data"] = new JArray(ValueList(c)) });
            Map("PATCH", "/domains/(?<domain>[^/]+)/extendedvaluelists/(?<id>[^/]+)", PatchValueList);
        }

        static List<JObject> ValueSet(string ns)
        {
            if (!ValueSets.TryGetValue(ns, out var values))
            {
                ValueSets[ns] = values = new List<JObject>();
            }
            return values;
        }

        /// <summary>
        /// The body {"Namespace":..,"Values":[{"key":..,"name":..,"description":..}]} adds or
        /// replaces the values by key, or removes the keys.
        /// </summary>
        static object ChangeValues(Call call, bool add)
        {
            var body = Body(call);
            var posted = (body["Values"] ?? new JArray()).OfType<JObject>().ToList();
            if (posted.Count > MaxValuesPerRequest)
            {
                throw new ApiError(400, "At most " + MaxValuesPerRequest + " values a request");
            }

            var values = ValueSet((string)body["Namespace"] ?? throw new ApiError(400, "A Namespace is wanted"));
            foreach (var value in posted)
            {
                values.RemoveAll(v => (string)v["key"] == (string)value["key"]);
                if (add)
                {
                    values.Add(value);
                }
            }
            return new { success = true, Count = posted.Count };
        }

        static List<JArray> ValueList(Call call)
        {
            var name = call["domain"] + "/" + call["id"];
            if (!ExtendedValueLists.TryGetValue(name, out var rows))
            {
                ExtendedValueLists[name] = rows = new List<JArray>();
            }
            return rows;
        }

        /// <summary>
        /// Applies [{"opt":"insert|update|delete","path":"/data/<key>","values":[..]}] in order; an
        /// insert of a key that is there, or an update or delete of one that is not, is refused.
        /// </summary>
        static object PatchValueList(Call call)
        {
            var rows = ValueList(call);
            var operations = call.Json() as JArray ?? throw new ApiError(400, "A JSON array of operations is wanted");
            foreach (JObject operation in operations)
            {
                var path = (string)operation["path"] ?? "";
                var key = path.StartsWith("/data/") ? path.Substring(6) : throw new ApiError(400, "No row path: " + path);
                var row = rows.FirstOrDefault(r => (string)r[0] == key);
                var opt = (string)operation["opt"];
                if ((opt == "insert") != (row == null) || !new[] { "insert", "update", "delete" }.Contains(opt))
                {
                    throw new ApiError(row == null ? 404 : 409, "Cannot " + opt + " row " + key);
                }

                var values = new JArray(new JValue(key), (operation["values"] as JArray ?? new JArray()).Children());
                if (opt == "insert")
                {
                    rows.Add(values);
                }
                else if (opt == "update")
                {
                    rows[rows.IndexOf(row)] = values;
                }
                else
                {
                    rows.Remove(row);
                }
            }
            return new { success = true, Count = operations.Count };
        }
    }
}
