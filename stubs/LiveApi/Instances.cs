// Stands in for the Live REST API's instances: instances of apps, their objects (forms holding field
// values, and files), their tasks, and the messages sent to apps and instances.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace LiveApi
{
    partial class Api
    {
        class Instance
        {
            public string Id;
            public string AppId;
            public string Name;
            public string Status = "Active";
            public string StartDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            public List<Workitem> Tasks = new List<Workitem>();
            public List<ApiObject> Objects = new List<ApiObject>();
            public List<object> Messages = new List<object>();
        }

        class ApiObject
        {
            public string Id;
            public string DataId;
            public string ObjectClass;
            public string FileName;
            public string FileType;
            [JsonIgnore]
            public byte[] Content;
            public int? Length => Content?.Length;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        class Workitem
        {
            public string Id;
            public string Name;
            public string Status = "Open";
            public string CreatedDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            public string DeadlineDate;
        }

        static readonly Dictionary<string, Instance> Instances = new Dictionary<string, Instance>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, ApiObject> Objects = new Dictionary<string, ApiObject>(StringComparer.OrdinalIgnoreCase);

        static void RegisterInstances()
        {
            Map("POST", "/instances", CreateInstance);
            Map("GET", "/instances/(?<id>[^/]+)", c => Find(Instances, c["id"]));
            Map("POST", "/instances/(?<id>[^/]+)", SendToInstance);
            Map("GET", "/instances/(?<id>[^/]+)/objects", c => Page(Find(Instances, c["id"]).Objects.Select(o => new { o.Id, o.DataId, o.ObjectClass, Type = o.Content == null ? "dataform" : "file", Name = o.FileName ?? o.DataId }), c));
            Map("POST", "/instances/(?<id>[^/]+)/objects", AddObjects);
            Map("GET", "/instances/(?<id>[^/]+)/tasks", c => Page(Find(Instances, c["id"]).Tasks, c));
            Map("POST", "/instances/(?<id>[^/]+)/tasks", AddTask);
            Map("GET", "/objects/(?<id>[^/]+)/fields", c => Page(Find(Objects, c["id"]).Fields.Select(f => new { Id = f.Key, Name = f.Key, f.Value, FieldType = FieldType(f.Value) }), c));
            Map("POST", "/objects/(?<id>[^/]+)/fields", UpdateFields);
            Map("GET", "/objects/(?<id>[^/]+)/file", GetFile);
            Map("POST", "/apps/(?<app>[^/]+)", SendToApp);
            Map("GET", "/apps/(?<app>[^/]+)/instances", c => Page(Instances.Values.Where(i => string.Equals(i.AppId, c["app"], StringComparison.OrdinalIgnoreCase)).Select(i => new { i.Id, i.AppId, i.Name }), c));
        }

        static T Find<T>(Dictionary<string, T> store, string id)
        {
            return store.TryGetValue(id, out var found) ? found : throw new ApiError(404, "Nothing has the id " + id);
        }

        /// <summary>
        /// A form object holding the fields but dataid, or a file object holding a file.
        /// </summary>
        static ApiObject AddObject(Instance instance, string dataId, NameValueCollection fields = null, Part file = null)
        {
            var obj = new ApiObject { Id = NewId(), DataId = dataId, ObjectClass = file == null ? "Form" : "File", FileName = file?.FileName, FileType = file?.ContentType, Content = file?.Data };
            instance.Objects.Add(obj);
            Objects[obj.Id] = obj;
            if (fields != null)
            {
                SetFields(obj, fields);
            }
            return obj;
        }

        static int SetFields(ApiObject obj, NameValueCollection fields)
        {
            var keys = fields.AllKeys.Where(k => !k.Equals("dataid", StringComparison.OrdinalIgnoreCase)).ToList();
            keys.ForEach(k => RecordChange(obj, k, obj.Fields[k] = fields[k]));
            return keys.Count;
        }

        /// <summary>
        /// Form fields id, app and name (all optional) make the instance; with a field dataid the
        /// other fields go into a form object with that DataId.
        /// </summary>
        static object CreateInstance(Call call)
        {
            var form = call.Form();
            var id = string.IsNullOrEmpty(form["id"]) ? NewId() : form["id"];
            if (Instances.ContainsKey(id))
            {
                throw new ApiError(409, "Instance " + id + " exists");
            }

            var instance = Instances[id] = new Instance { Id = id, AppId = form["app"], Name = form["name"] };
            if (form["dataid"] != null)
            {
                form.Remove("id");
                form.Remove("app");
                form.Remove("name");
                AddObject(instance, form["dataid"], form);
            }
            return new { success = true, InstanceId = id, Items = instance.Objects };
        }

        /// <summary>
        /// Each file of a multipart body becomes a file object (DataId: the part's name); a form
        /// body becomes one form object (DataId: its field dataid).
        /// </summary>
        static object AddObjects(Call call)
        {
            var instance = Find(Instances, call["id"]);
            var form = call.Form();
            var items = call.Files().Select(f => AddObject(instance, f.Name, file: f)).ToList();
            if (!call.IsMultipart && form.Count > 0)
            {
                items.Add(AddObject(instance, form["dataid"], form));
            }
            return new { success = items.Count > 0, InstanceId = instance.Id, Items = items };
        }

        /// <summary>
        /// A value ending in "_" and the id of a file object names that file: a file upload field.
        /// </summary>
        static string FieldType(string value)
        {
            return value != null && value.Length >= 37 && Objects.TryGetValue(value.Substring(value.Length - 36), out var file) && file.Content != null ? "fileuploadfield" : "textfield";
        }

        /// <summary>
        /// Form fields name and deadline make an open task of the instance.
        /// </summary>
        static object AddTask(Call call)
        {
            var instance = Find(Instances, call["id"]);
            var form = call.Form();
            var task = new Workitem { Id = NewId(), Name = form["name"], DeadlineDate = form["deadline"] };
            instance.Tasks.Add(task);
            return new { success = true, InstanceId = instance.Id, TaskId = task.Id };
        }

        static object UpdateFields(Call call)
        {
            var obj = Find(Objects, call["id"]);
            var count = SetFields(obj, call.Form());
            return new { success = count > 0, ObjectId = obj.Id, Updated = count };
        }

        static object GetFile(Call call)
        {
            var obj = Find(Objects, call["id"]);
            return obj.Content == null
                ? throw new ApiError(404, "Object " + obj.Id + " holds no file")
                : new Reply { ContentType = obj.FileType ?? "application/octet-stream", Body = obj.Content };
        }

        static string MessageName(Call call)
        {
            var name = call.Query["message"];
            return string.IsNullOrEmpty(name) ? throw new ApiError(400, "A message name is required") : name;
        }

        /// <summary>
        /// A message to an app starts a new instance of it: the form fields go into a form object
        /// (DataId: the message name) and each attached file into a file object.
        /// </summary>
        static object SendToApp(Call call)
        {
            var message = MessageName(call);
            var form = call.Form();
            var instance = new Instance { Id = NewId(), AppId = call["app"], Name = message };
            Instances[instance.Id] = instance;
            if (form.Count > 0)
            {
                AddObject(instance, message, form);
            }
            call.Files().ForEach(f => AddObject(instance, f.Name, file: f));
            instance.Messages.Add(new { Name = message, Fields = form.AllKeys.ToDictionary(k => k, k => form[k]), Files = call.Files().Select(f => f.FileName) });
            return new { success = true, InstanceId = instance.Id, Items = instance.Objects };
        }

        /// <summary>
        /// A message to an instance is recorded on it; posted fields go into a new form object
        /// (DataId: the message name), named in createdObjects as &lt;ro objectId="..."/&gt;.
        /// </summary>
        static object SendToInstance(Call call)
        {
            var instance = Find(Instances, call["id"]);
            var message = MessageName(call);
            var form = call.Form();
            instance.Messages.Add(new { Name = message, Fields = form.AllKeys.ToDictionary(k => k, k => form[k]) });

            var created = new List<string>();
            if (form.Count > 0)
            {
                created.Add(new XElement("ro", new XAttribute("objectId", AddObject(instance, message, form).Id)).ToString());
            }
            return new { success = true, InstanceId = instance.Id, createdObjects = created, performedWorkitems = new string[0] };
        }
    }
}
