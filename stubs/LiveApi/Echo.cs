// Stands in for a plain web endpoint of the Live REST API: /echo needs no ticket and answers any
// method with one flat JSON object built from the request.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        static void RegisterEcho()
        {
            Map("*", "/echo", Echo, true);
        }

        /// <summary>
        /// Properties: method, path, every header and query parameter, and the fields of a JSON
        /// object or form body (nested JSON as text) or else the body as "body"; all strings.
        /// </summary>
        static object Echo(Call call)
        {
            var reply = new JObject { ["method"] = call.Method, ["path"] = call.Path };
            foreach (var key in call.Headers.AllKeys)
            {
                reply[key] = call.Headers[key];
            }
            foreach (var key in call.Query.AllKeys)
            {
                reply[key ?? "query"] = call.Query[key];
            }

            if (call.ContentType.IndexOf("form", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var form = call.Form();
                foreach (var key in form.AllKeys)
                {
                    reply[key] = form[key];
                }
            }
            else if (call.IsJson && call.Json() is JObject json)
            {
                foreach (var property in json.Properties())
                {
                    reply[property.Name] = property.Value is JContainer ? property.Value.ToString(Formatting.None) : (string)property.Value;
                }
            }
            else if (call.Body.Length > 0)
            {
                reply["body"] = call.Text;
            }
            return reply;
        }
    }
}
