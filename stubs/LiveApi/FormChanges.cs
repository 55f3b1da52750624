// Stands in for the Live REST API's export of form changes: every field value set on a form object is
// recorded as a change at the next position, and the changes after a position are exported a page at
// a time for the given applications and form DataIds.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        class FormChange
        {
            public int Id;
            public string ApplicationId;
            public string InstanceId;
            public string DataFormId;
            public string DataFormDataId;
            public string DataFormFieldName;
            public string Value;
            public string DisplayValue;
        }

        static readonly List<FormChange> FormChanges = new List<FormChange>();

        static void RegisterFormChanges()
        {
            Map("POST", "/dataexport/formchanges", ExportFormChanges);
        }

        static void RecordChange(ApiObject obj, string field, string value)
        {
            var instance = Instances.Values.First(i => i.Objects.Contains(obj));
            FormChanges.Add(new FormChange
            {
                Id = FormChanges.Count + 1, ApplicationId = instance.AppId, InstanceId = instance.Id, DataFormId = obj.Id,
                DataFormDataId = obj.DataId, DataFormFieldName = field, Value = value, DisplayValue = value
            });
        }

        /// <summary>
        /// Body {LastPosition, ApplicationIds, FormFieldDataIds}; reply {LastPosition, IsAllReturned,
        /// Data}, LastPosition being the last change given (or the one asked from when none is).
        /// </summary>
        static object ExportFormChanges(Call call)
        {
            var query = call.Json() as JObject ?? throw new ApiError(400, "A JSON body is required");
            var after = (int?)query["LastPosition"] ?? 0;
            var apps = query["ApplicationIds"]?.Values<string>().ToList() ?? new List<string>();
            var dataIds = query["FormFieldDataIds"]?.Values<string>().ToList() ?? new List<string>();
            var changes = FormChanges.Where(c => c.Id > after && apps.Contains(c.ApplicationId, StringComparer.OrdinalIgnoreCase) &&
                dataIds.Contains(c.DataFormDataId, StringComparer.OrdinalIgnoreCase)).ToList();
            var page = changes.Take(MaxPageSize).ToList();
            return new { LastPosition = page.Count > 0 ? page.Last().Id : after, IsAllReturned = page.Count == changes.Count, Data = page };
        }
    }
}
