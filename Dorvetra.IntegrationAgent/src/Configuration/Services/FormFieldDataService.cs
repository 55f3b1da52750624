/*
 * Pulls the field values of one workflow instance's data forms from a REST API, optionally filters
 * them, and flattens them into a DataTable. It can also save that table to a SQLite or SQL Server
 * data source and download uploaded files to a local folder. GetFormFieldDataAndStore is the entry
 * point. It stores the config, connection and base URL in fields that every later request helper
 * reads, so it must run before any of them. Data flows from the instance's object list, through
 * paged field requests per form and the per-form filters, into the table, then into storage and
 * downloads.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    public class FormFieldDataService : IFormFieldDataService
    {
        /// <summary>
        /// Set on each call to GetFormFieldDataAndStore and shared by all request helpers below, so
        /// one instance serves one call at a time.
        /// </summary>
        private IConfigSettings _config;
        private IApiConnection _connection { get; set; }
        private string _baseurl { get; set; }

        private const string TABLE_FIELD_DATA = "FieldData";

        /// <summary>
        /// The query's Query member is JSON that is parsed into an InstanceQuery. Rows are saved
        /// only when the named data source exists in config and the table has columns. The table is
        /// returned whether or not it was saved.
        /// </summary>
        public DataTable GetFormFieldDataAndStore(Bali1Query q, IConfigSettings config, IApiConnection connection, string baseurl)
        {
            _config = config;
            _baseurl = baseurl;
            _connection = connection;
            
            // Fetch from Bali DOX
            var instanceQuery = JsonConvert.DeserializeObject<InstanceQuery>(q.Query.ToString());
            DataTable table = GetFormFieldData(instanceQuery);

            //save to datasource
            if (q.Datasource != null)
            {
	            if (_config.DataSources.ContainsKey(q.Datasource.Source) && table.Columns.Count > 0)
	            {
	                var dataSource = _config.DataSources[q.Datasource.Source];
		            // The adapter name is compared case-insensitively; any adapter other than
		            // sqlite or mssql stores nothing.
		            if(dataSource.Adapter.ToLower() == "sqlite")
		            {
		                // The target table is created first, so the first run against an empty
		                // database can insert rows.
		                CreateFormDataTableIfNotExists_sqlite(dataSource, q.Datasource.ObjectName);
			            SQLiteHelper.SaveDataToTable(dataSource, q.Datasource.ObjectName, table, instanceQuery);
		            }
		            else if (dataSource.Adapter.ToLower() == "mssql")
		            {
			            CreateFormDataTableIfNotExists_mssql(dataSource, q.Datasource.ObjectName);
			            SQLHelper.SaveDataToTable(_config, dataSource, q.Datasource.ObjectName, table, instanceQuery);
		            }
	            }
            }
            // Downloading reads the rows of the returned table and does not depend on whether they
            // were stored.
            if(instanceQuery.DownloadFiles)
            {
                DownloadFiles(table);
            }
            return table;
        }

        private DataTable GetFormFieldData(InstanceQuery formFieldQuery)
        {
            var list = new List<FormFieldResult>();
            var instanceObjects = GetInstanceObjects(formFieldQuery.InstanceId);

            foreach (var instanceObject in instanceObjects)
            {
                // Only objects typed "dataform" that carry a DataId contribute fields; all other
                // objects are skipped.
                if(instanceObject.Type != "dataform" || instanceObject.DataId == null)
                {
                    continue;
                }

                var form = formFieldQuery.Forms.FirstOrDefault(f => f.DataId == instanceObject.DataId);
                
                // An empty Forms list means every data form is taken unfiltered; a non-empty list
                // restricts output to the listed DataIds and supplies each one's filters.
                if(formFieldQuery.Forms.Any() && form == null)
                {
                    continue;
                }
                
                var fields = GetFormFields(instanceObject.Id, form?.FieldFilters);

                // Each field is stamped with its instance and form, so rows from different forms
                // stay distinct and fill the table's three-column primary key.
                foreach (var field in fields)
                {
                    field.InstanceId = formFieldQuery.InstanceId;
                    field.DataId = instanceObject.DataId;
                }

                list.AddRange(fields);
            }
            
            var table = list.ToDataTable();
            table.TableName = TABLE_FIELD_DATA;
            return table;
        }

        /// <summary>
        /// The response is an envelope whose Data member holds the object list. Any exception
        /// yields an empty list, which produces an empty table rather than an error.
        /// </summary>
        private List<FormResult> GetInstanceObjects(string instanceId)
        {
            try
            {
                var path = "/api/v1.0/instances/" + instanceId + "/objects";
                var url = _baseurl + path;
                dynamic json = JsonConvert.DeserializeObject<object>(_connection.Request(url));
                return JsonConvert.DeserializeObject<List<FormResult>>(json.Data.ToString());
            }
            catch (Exception)
            {
            }
            return new List<FormResult>();
        }

        /// <summary>
        /// Pages of 200 are requested until an empty page comes back. For example, 450 fields take
        /// requests at start 0, 200, 400 and 600, and the last one returns nothing. Filters apply
        /// only after all pages are collected.
        /// </summary>
        private List<FormFieldResult> GetFormFields(string id, List<FieldFilterQuery> fieldFilters)
        {
            int start = 0;
            const int max = 200;
            List<FormFieldResult> allFields = new List<FormFieldResult>();
            List<FormFieldResult> results;
            int count = 0;
            do
            {
                results = GetFormFields(id, start + (count++ * max), max);
                allFields.AddRange(results);
            }
            while (results.Count != 0);
            
            return GetFilteredFields(allFields, fieldFilters);
        }

        /// <summary>
        /// Unlike GetInstanceObjects, this has no catch, so request or parse errors propagate to
        /// the caller.
        /// </summary>
        private List<FormFieldResult> GetFormFields(string id, int start, int max)
        {
            var path = $"/api/v1.0/objects/{id}/fields?start={start}&max={max}";
            var url = _baseurl + path;
            dynamic json = JsonConvert.DeserializeObject<object>(_connection.Request(url));
            return JsonConvert.DeserializeObject<List<FormFieldResult>>(json.Data.ToString());
        }

        /// <summary>
        /// A field is kept if it meets at least one "or" rule (when any exist) and every "and"
        /// rule; rules with any other scope are ignored. Example: or Name startswith "A", or Name
        /// equal "B", and FieldType notequal "x" keeps a field named "Apple" of type "y".
        /// </summary>
        private List<FormFieldResult> GetFilteredFields(List<FormFieldResult> allFields, List<FieldFilterQuery> fieldFilters)
        {
            if (fieldFilters == null || fieldFilters.Count == 0)
            {
                // no filters applied
                return allFields;
            }

            List<FormFieldResult> filteredFields = new List<FormFieldResult>();
            foreach(var field in allFields)
            {
                //fulfill all "or" conditions
                var fulfilled = false;
                var orRules = fieldFilters.Where(a => a.Scope.ToLower() == "or");
                foreach(var rule in orRules)
                {
                    if (RuleFulfilled(field, rule))
                    {
                        fulfilled = true;
                        break;
                    }
                }
                // With no "or" rules this check passes and only the "and" rules decide.
                if(fieldFilters.Any(a => a.Scope.ToLower() == "or") && !fulfilled)
                {
                    continue;
                }

                //fulfill all "and" conditions
                fulfilled = true;
                var andRules = fieldFilters.Where(a => a.Scope.ToLower() == "and");
                foreach (var rule in andRules)
                {
                    if (!RuleFulfilled(field, rule))
                    {
                        fulfilled = false;
                        break;
                    }
                }
                if (fulfilled)
                {
                    filteredFields.Add(field);
                }

            }
            return filteredFields;
        }

        private bool RuleFulfilled(FormFieldResult field, FieldFilterQuery rule)
        {
            // rule.Name must be a property name of FormFieldResult; the value is read by
            // reflection and compared as a string.
            string val = field.GetType().GetProperty(rule.Name).GetValue(field).ToString();
            if (rule.Operator.ToLower() == "startswith")
            {
                return val.StartsWith(rule.Value);
            }
            if (rule.Operator.ToLower() == "equal")
            {
                return val.Equals(rule.Value);
            }
            if (rule.Operator.ToLower() == "notequal")
            {
                return !val.Equals(rule.Value);
            }
            if (rule.Operator.ToLower() == "contains")
            {
                return val.Contains(rule.Value);
            }
            // Operators are matched case-insensitively, and an unknown operator counts as
            // satisfied, so it never excludes a field.
            return true;
        }

        private void DownloadFiles(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                if (row["FieldType"].ToString() == "fileuploadfield")
                {
                    // An upload value is the original file name, one separator character, then a
                    // 36-character GUID. For example, a 47-character value gives the name
                    // "report.pdf", the extension ".pdf" and the GUID from its last 36 characters.
                    var val = row["Value"].ToString();

                    //has meaningful data
                    if(val.Length >= 37)
                    {
                        //extract filename that bali adds behind a guid
                        var fileName = val.Substring(0, val.Length - 37);
                        var dotIndex = fileName.LastIndexOf('.');
                        var ext = dotIndex >= 0 ? fileName.Substring(dotIndex) : "";

                        //guid that was appended to the original filename
                        var objectId = val.Substring(val.Length - 36, 36);

                        // Files go to an "attachments" folder relative to the current working
                        // directory, named by GUID plus the original extension.
                        var attachmentsDir = Path.GetFullPath("attachments");
                        var targetPath = Path.GetFullPath(Path.Combine(attachmentsDir, objectId + ext));
                        // The resolved path must sit directly in the attachments folder; a GUID or
                        // extension containing separators or ".." moves it elsewhere, and that row
                        // is skipped.
                        if (!string.Equals(Path.GetDirectoryName(targetPath), attachmentsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // File.Create overwrites an existing file with the same GUID and
                        // extension.
                        Directory.CreateDirectory("attachments");
                        using (Stream input = GetBaliFileStream(objectId))
                        using (Stream output = File.Create(targetPath))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The connection's Ticket is sent as a header. A non-success status makes GetResponse
        /// throw, which ends DownloadFiles. The caller disposes the returned stream.
        /// </summary>
        private Stream GetBaliFileStream(string objectId)
        {
            var path = "/api/v1.0/objects/" + objectId + "/file";
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(_baseurl + path);
            req.Method = "GET";
            req.Headers.Add("Ticket", _connection.Ticket);
            var response = (HttpWebResponse)req.GetResponse();
            return response.GetResponseStream();
        }
        
        private void CreateFormDataTableIfNotExists_sqlite(IDataSource dataSource, string tableName)
        {
            // Doubling "]" keeps the name valid inside square brackets. The key columns match the
            // values stamped on each field.
            var quotedName = tableName?.Replace("]", "]]");
            var query = $@"
create table if not exists [{quotedName}] (
    [InstanceId] text,
    [DataId] text,
    [Id] text,
    [Name] text,
    [FieldType] text,
    [Value] text,
    [FieldTypeNamespace] text,
    primary key([InstanceId],[DataId],[Id])
)";
	        SQLiteHelper.Query(dataSource, query);
        }
        
        private void CreateFormDataTableIfNotExists_mssql(IDataSource datasource, string tableName)
        {
            var quotedName = tableName?.Replace("]", "]]");
            // The name is escaped twice, once as a string literal for the lookup and once as a
            // bracketed identifier. The existence check looks only in the dbo schema.
            var literalName = tableName?.Replace("'", "''");
            // InstanceId is a uniqueidentifier here, so stored instance IDs must parse as GUIDs,
            // while SQLite accepts any text.
            var query = $@"
if not exists (select null from information_schema.tables where table_schema = 'dbo' and table_name='{literalName}')
begin
	CREATE TABLE [{quotedName}] (
	    [InstanceId] uniqueidentifier,
	    [DataId] nvarchar(256),
	    [Id] varchar(256),
	    [Name] nvarchar(128),
	    [FieldType] varchar(64),
	    [Value] nvarchar(max),
	    [FieldTypeNamespace] varchar(256),
	    PRIMARY KEY([InstanceId],[DataId],[Id])
    )
end";
            datasource.Query(_config, query);
        }
    }
}
