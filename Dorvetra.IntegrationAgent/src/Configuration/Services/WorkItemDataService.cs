/*
 * Fetches the tasks of one workflow instance from a web API, returns them as a DataTable and, when
 * the query names a configured data source, creates the target table if needed and saves the rows
 * to SQLite or SQL Server. GetWorkitemDataAndStore is the only public method; it stores the
 * config, connection and base URL in fields that the private helpers read. The table is returned
 * whether it is stored or not.
 */
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    public class WorkItemDataService : IWorkItemDataService
    {
        IConfigSettings _config;
        const string TABLE_WORKITEM_DATA = "WorkitemData";
        IApiConnection _connection { get; set; }
        string _baseurl { get; set; }

        public DataTable GetWorkitemDataAndStore(Bali1Query q, IConfigSettings config, IApiConnection connection, string baseurl)
        {
            _config = config;
            _baseurl = baseurl;
            _connection = connection;

            var instanceQuery = JsonConvert.DeserializeObject<InstanceQuery>(q.Query.ToString());
            DataTable dt = GetWorkitemData(instanceQuery);
            // Nothing is stored if the query has no datasource, its Source key isn't configured,
            // or the result has no columns; an adapter other than sqlite or mssql (any letter
            // case) also stores nothing.
            if (q.Datasource != null && _config.DataSources.ContainsKey(q.Datasource.Source) && dt.Columns.Count > 0)
            {
                var ds = _config.DataSources[q.Datasource.Source];
                if (ds.Adapter.ToLower() == "sqlite")
                {
                    CreateWorkitemTableIfNotExists_sqlite(ds, q.Datasource.ObjectName);
                    SQLiteHelper.SaveDataToTable(ds, q.Datasource.ObjectName, dt, instanceQuery);
                }
                else if (ds.Adapter.ToLower() == "mssql")
                {
                    CreateWorkitemTableIfNotExists_mssql(ds, q.Datasource.ObjectName);
                    SQLHelper.SaveDataToTable(_config, ds, q.Datasource.ObjectName, dt, instanceQuery);
                }
            }
            return dt;
        }
        DataTable GetWorkitemData(InstanceQuery workitemQuery)
        {
            var workitemList = GetWorkitems(workitemQuery.InstanceId);
            // Stamps each task with the queried instance, so every row fills the InstanceId column
            // of the stored table.
            workitemList.ForEach(a => {
                a.InstanceId = workitemQuery.InstanceId;
            });
            var dt = DataTableHelper.ToDataTable(workitemList);
            dt.TableName = TABLE_WORKITEM_DATA;
            return dt;
        }
        List<WorkitemResult> GetWorkitems(string instanceId)
        {
            // For instance id abc this builds base URL + "/api/v1.0/instances/abc/tasks"; the
            // tasks are read from the Data property of the response envelope.
            var apipath = $"/api/v1.0/instances/{instanceId}/tasks";
            var requrl = _baseurl + apipath;
            dynamic envelope = JsonConvert.DeserializeObject(_connection.Request(requrl));
            return JsonConvert.DeserializeObject<List<WorkitemResult>>(envelope.Data.ToString());
        }
        void CreateWorkitemTableIfNotExists_sqlite(IDataSource dataSource, string tableName)
        {
            // Doubled double quotes keep the name a single quoted SQLite identifier, so a"b
            // becomes "a""b".
            var safeName = tableName?.Replace("\"", "\"\"");
            var query = $@"
create table if not exists ""{safeName}"" (
    [InstanceId] text,
    [Id] text,
    [Name] text,
    [Status] text,
    [CreatedDate] text,
    [CompletedDate] text, 
    [CompletedBy] text,
    [DeadlineDate] text,
    primary key([Id])
)";
            SQLiteHelper.Query(dataSource, query);
        }
        void CreateWorkitemTableIfNotExists_mssql(IDataSource datasource, string tableName)
        {
            // The name is escaped two ways: ]] for the bracketed identifier in CREATE TABLE and ''
            // for the string literal in the dbo existence check.
            var safeName = tableName?.Replace("]", "]]");
            var safeLiteral = tableName?.Replace("'", "''");
            var query = $@"
if not exists (select null from information_schema.tables where table_schema = 'dbo' and table_name='{safeLiteral}')
begin
	CREATE TABLE [{safeName}] (
	    [InstanceId] uniqueidentifier,
	    [Id] uniqueidentifier,
	    [Name] nvarchar(256),
	    [Status] varchar(20),
	    [CreatedDate] datetime,
	    [CompletedDate] datetime,
	    [CompletedBy] nvarchar(100),
	    [DeadlineDate] datetime,
	    PRIMARY KEY([Id])
    )
end";
            datasource.Query(_config, query);
        }
    }
}
