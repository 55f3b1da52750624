/*
 * Fetches one instance record from a remote API by its id, turns it into a one-row DataTable, and
 * optionally saves it to a configured SQLite or SQL Server data source. GetInstanceDataAndStore is
 * the entry point. It first stores the config, connection and base URL in fields that the private
 * helpers read later, so it must run before they are used. When a target is given, the table is
 * created if it is absent before the row is handed to the save helper.
 */
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    public class InstanceDataService : IInstanceDataService
    {
        private IConfigSettings _config;

        private const string TABLE_INSTANCE_DATA = "InstanceData";

        /// <summary>
        /// Reset on every GetInstanceDataAndStore call and read afterwards by GetInstanceObject.
        /// </summary>
        private IApiConnection _connection { get; set; }
        private string _baseurl { get; set; }

        public DataTable GetInstanceDataAndStore(Bali1Query q, IConfigSettings config, IApiConnection connection, string baseurl)
        {
            _config = config;
            _baseurl = baseurl;
            _connection = connection;
            // The raw query is turned back into JSON text and parsed as an InstanceQuery; only its
            // InstanceId is used below.
            var query = JsonConvert.DeserializeObject<InstanceQuery>(q.Query.ToString());
            DataTable table = GetInstanceData(query);
            // Saving is skipped when no datasource is named, its Source key is not configured, or
            // the table has no columns. An adapter other than sqlite or mssql (compared
            // case-insensitively) also saves nothing. The table is returned in every case.
            if (q.Datasource != null && _config.DataSources.ContainsKey(q.Datasource.Source) && table.Columns.Count > 0)
            {
                IDataSource datasource = _config.DataSources[q.Datasource.Source];
                if (datasource.Adapter.ToLower() == "sqlite")
                {
                    CreateInstanceTableIfNotExists_sqlite(datasource, q.Datasource.ObjectName);
                    SQLiteHelper.SaveDataToTable(datasource, q.Datasource.ObjectName, table, query);
                }
                else if (datasource.Adapter.ToLower() == "mssql")
                {
                    CreateInstanceTableIfNotExists_mssql(datasource, q.Datasource.ObjectName);
                    SQLHelper.SaveDataToTable(_config, datasource, q.Datasource.ObjectName, table, query);
                }
            }
            return table;
        }
        private DataTable GetInstanceData(InstanceQuery instanceQuery)
        {
            List<InstanceResult> lstInstanceResult = new List<InstanceResult>();
            // A single result goes into the list, so the DataTable always has exactly one row.
            InstanceResult instanceResult = GetInstanceObject(instanceQuery.InstanceId);
            lstInstanceResult.Add(instanceResult);
            DataTable table = lstInstanceResult.ToDataTable();
            table.TableName = TABLE_INSTANCE_DATA;
            return table;
        }
        private InstanceResult GetInstanceObject(string instanceId)
        {
            // For example, base "X" and id "abc" give "X/api/v1.0/instances/abc", so the base URL
            // should carry no trailing slash.
            string apiPath = $"/api/v1.0/instances/{instanceId}";
            string requestUrl = _baseurl + apiPath;
            return JsonConvert.DeserializeObject<InstanceResult>(_connection.Request(requestUrl));
        }
        #region Save data to datasource
        //Save to sqlite
        private void CreateInstanceTableIfNotExists_sqlite(IDataSource dataSource, string tableName)
        {
            // Doubling "]" keeps the name inside the bracketed identifier, so "a]b" becomes
            // [a]]b].
            string safeTableName = tableName?.Replace("]", "]]");
            string query = $@"
create table if not exists [{safeTableName}] (
    [InstanceId] text,
    [ParentInstanceId] text,
    [ReferenceId] text,
    [Name] text,
    [ParentInstanceName] text,
    [Status] text,
    [StartDate] text,
    [StartedBy] text,
    [CompletedDate] text,
    primary key([InstanceId])
)";
            SQLiteHelper.Query(dataSource, query);
        }

        //Save to mssql
        private void CreateInstanceTableIfNotExists_mssql(IDataSource datasource, string tableName)
        {
            string safeTableName = tableName?.Replace("]", "]]");
            // The name is also used as a string literal in the existence check, so single quotes
            // are doubled: o'k becomes 'o''k'. The check only looks in the dbo schema.
            string tableNameLiteral = tableName?.Replace("'", "''");
            string query = $@"
if not exists (select null from information_schema.tables where table_schema = 'dbo' and table_name='{tableNameLiteral}')
begin
	CREATE TABLE [{safeTableName}] (
	    [InstanceId] uniqueidentifier,
	    [ParentInstanceId] varchar(36),
	    [ReferenceId] nvarchar(256),
	    [Name] nvarchar(256),
	    [ParentInstanceName] nvarchar(256),
	    [Status] varchar(20),
	    [StartDate] datetime,
	    [StartedBy] nvarchar(200),
	    [CompletedDate] datetime,
	    PRIMARY KEY([InstanceId])
    )
end";
            datasource.Query(_config, query);
        }
        #endregion
    }
}
