/*
 * Pulls form field change records from a remote export endpoint page by page, resuming from a
 * position saved in a local database, and writes each page to SQLite or SQL Server.
 * GetFormFieldChangesAndStore reads the saved position, then loops: it posts the query with that
 * position, turns the returned records into a DataTable, saves the rows and the new position, and
 * gathers every page into one returned table. Each store keeps a companion "<table>_Meta" table
 * with a single 'LastPosition' key, which is created along with the data table on the first save.
 * The config, connection and base URL live in fields set at the start of
 * GetFormFieldChangesAndStore, so the API call and the MSSQL helpers rely on that call having run
 * first.
 */
using Dorvetra.IntegrationAgent.Configuration.Models;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Configuration.Models.FormFieldChanges;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Dorvetra.IntegrationAgent.Configuration.Services
{
    public class FormFieldChangesService : IFormFieldChangesService
    {
        /// <summary>
        /// Overwritten on every GetFormFieldChangesAndStore call and passed to the MSSQL query
        /// helpers.
        /// </summary>
        private IConfigSettings _config;
        private const string TABLE_FIELDCHANGES_DATA = "FieldChangesData";
        private const string ENDPOINT_URL = "/api/v1.1/dataexport/FormChanges";

        private IApiConnection _connection { get; set; }

        private string _baseurl { get; set; }

        /// <summary>
        /// Returns every row fetched in this run, across all pages, whether or not it was stored;
        /// an invalid query body gives an empty table and touches neither the API nor the store.
        /// </summary>
        public DataTable GetFormFieldChangesAndStore(Bali1Query query, IConfigSettings config, IApiConnection connection, string baseurl)
        {
            _config = config;
            _baseurl = baseurl;
            _connection = connection;

            // Looks up the data source by the name given in the query; the target table name also
            // comes from the query.
            IDataSource datasource = _config.DataSources[query.Datasource.Source];
            string tableName = query.Datasource.ObjectName;

            FormFieldChangesQuery requestBody = JsonConvert.DeserializeObject<FormFieldChangesQuery>(query.Query.ToString()); // extra toString so that markers like {date:now-60} are not overwritten

            if (!RequestBodyIsValid(requestBody))
            {
                return new DataTable();
            }

            // An adapter other than sqlite or mssql throws ArgumentException here, before any
            // request is sent.
            requestBody.LastPosition = GetLastPosition(datasource.Adapter.ToLower(), datasource, tableName);

            DataTable result = null;
            bool isAllReturned = false;

            // Ends only when the API reports that everything has been returned; each pass sends
            // the position received from the previous page.
            while (!isAllReturned) 
            {
                FormFieldChangesResult formFieldChangesResult = GetFormFieldChangesFromApi(requestBody);   

                DataTable formFieldChangesAsDataTable = ConvertToDataTable(formFieldChangesResult.Data);

                // The in-memory position moves forward even for an empty page, but the stored
                // position does not, because the save below is skipped.
                requestBody.LastPosition = formFieldChangesResult.LastPosition; 
                isAllReturned = formFieldChangesResult.IsAllReturned; 

                // Empty pages write nothing, so the tables and meta row are only created once
                // there is at least one row to store.
                if(formFieldChangesAsDataTable.Columns.Count > 0 && formFieldChangesAsDataTable.Rows.Count > 0) 
                {
                    if (datasource.Adapter.ToLower() == "sqlite")
                    {
                        SaveDataToSQLite(datasource, tableName, formFieldChangesAsDataTable);
                        // Rows are written before the position, so a saved position is recorded
                        // only after its page is in the table.
                        SetLastPositionInSQLite(datasource, tableName, formFieldChangesResult.LastPosition);
                    }
                    else if (datasource.Adapter.ToLower() == "mssql")
                    {
                        SaveDataToMSSQL(datasource, tableName, formFieldChangesAsDataTable);
                        SetLastPositionInMSSQL(datasource, tableName, formFieldChangesResult.LastPosition);
                    }
                }
                   
                // The first page is copied to start the result, and later pages are merged into
                // it. Because isAllReturned starts false, the loop body always runs at least once,
                // so result is never null on return.
                if(result == null) 
                {
                    result = formFieldChangesAsDataTable.Copy();
                }
                else 
                {
                    result.Merge(formFieldChangesAsDataTable); 
                }
            }

            return result;
        }

        /// <summary>
        /// Valid only when the body deserialized and both ApplicationIds and FormFieldDataIds are
        /// non-null and hold at least one entry.
        /// </summary>
        private bool RequestBodyIsValid(FormFieldChangesQuery formFieldChangesQuery)
        {
            if(
                formFieldChangesQuery != null &&
                formFieldChangesQuery.ApplicationIds != null &&
                formFieldChangesQuery.ApplicationIds.Count() > 0 &&
                formFieldChangesQuery.FormFieldDataIds != null &&
                formFieldChangesQuery.FormFieldDataIds.Count() > 0
            )
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Expects the adapter name already lowercased, as the caller passes it.
        /// </summary>
        private int GetLastPosition(string adapter, IDataSource datasource, string tableName)
        {
            if (adapter == "sqlite")
            {
                return GetLastPositionFromSQLite(datasource, tableName);
            }
            else if (adapter == "mssql")
            {
                return GetLastPositionFromMSSQL(datasource, tableName);
            }

            throw new ArgumentException("Unknown adapter type: " + adapter);
        }

        /// <summary>
        /// Gives every page the same table name, so the pages can be merged into one result.
        /// </summary>
        private DataTable ConvertToDataTable(List<FormFieldChangesData> data)
        {
            var dataTable = data.ToDataTable();
            dataTable.TableName = TABLE_FIELDCHANGES_DATA;

            return dataTable;
        }

        /// <summary>
        /// The serialized body carries LastPosition, so the endpoint returns records after that
        /// point together with the next position and the IsAllReturned flag.
        /// </summary>
        private FormFieldChangesResult GetFormFieldChangesFromApi(FormFieldChangesQuery requestBody)
        {
            string endpoint = _baseurl + ENDPOINT_URL;
            string data = JsonConvert.SerializeObject(requestBody);
            string jsonResponse = _connection.Request(endpoint, "application/json", "POST", data, null, null);
            return JsonConvert.DeserializeObject<FormFieldChangesResult>(jsonResponse);
        }

        /// <summary>
        /// Makes sure the data and meta tables exist before filling, so the first save of a run on
        /// an empty database succeeds.
        /// </summary>
        private void SaveDataToSQLite(IDataSource datasource, string tableName, DataTable table)
        {
            CreateFormFieldChangesTableIfNotExistsInSQLite(datasource, tableName);
            SQLiteHelper.FillTable(datasource, table, tableName, true);
        }

        /// <summary>
        /// All three statements can be repeated safely. Because Key is the primary key, INSERT OR
        /// IGNORE seeds '0' only when no LastPosition row exists, so a saved position is never
        /// reset.
        /// </summary>
        private void CreateFormFieldChangesTableIfNotExistsInSQLite(IDataSource dataSource, string tableName)
        {
            string query = @"
CREATE TABLE IF NOT EXISTS [" + EscapeIdentifier(tableName) + @"] (
    [Id] INTEGER PRIMARY KEY,
    [InstanceId] TEXT,
    [DataFormId] TEXT,
    [ApplicationId] TEXT,
    [DataFormDataId] TEXT,
    [DataFormFieldName] TEXT,
    [Value] TEXT,
    [DisplayValue] TEXT,
    [IsRedacted] INTEGER)";

            SQLiteHelper.Query(dataSource, query);

            string metaTableQuery = @"
CREATE TABLE IF NOT EXISTS [" + EscapeIdentifier(tableName) + @"_Meta] (
    [Key] TEXT,
    [Value] TEXT,
    PRIMARY KEY([Key])
)";

            SQLiteHelper.Query(dataSource, metaTableQuery);

            string setLastPositionQuery = $"INSERT OR IGNORE INTO [" + EscapeIdentifier(tableName) + $"_Meta]([Key], [Value]) VALUES('LastPosition', '0')";
            SQLiteHelper.Query(dataSource, setLastPositionQuery);
        }

        /// <summary>
        /// lastPosition is an int, so putting it straight into the SQL text can only produce a
        /// number.
        /// </summary>
        public void SetLastPositionInSQLite(IDataSource datasource, string tableName, int lastPosition)
        {
            string query = $"UPDATE [{EscapeIdentifier(tableName)}_Meta] SET [Value] = {lastPosition} WHERE [Key] = 'LastPosition'";

            SQLiteHelper.Query(datasource, query);
        }

        /// <summary>
        /// A missing meta table means nothing has been stored yet, and the message text "no such
        /// table" is mapped to position 0; any other SQLite error is rethrown.
        /// </summary>
        public int GetLastPositionFromSQLite(IDataSource datasource, string tableName)
        {
            string query = "SELECT [Value] FROM [" + EscapeIdentifier(tableName) + "_Meta] WHERE [Key] = 'LastPosition'";
            try
            {
                DataTable table = SQLiteHelper.Query(datasource, query);
                return LastPositionDataTableToInt(table);
            }
            catch (SqliteException e)
            {
                if (e.Message.ToLower().Contains("no such table"))
                {
                    return 0;
                }

                throw e;
            }
        }

        private void SaveDataToMSSQL(IDataSource datasource, string tableName, DataTable table)
        {
            CreateFormFieldChangesTableIfNotExistsInMSSQL(datasource, tableName);
            SQLHelper.FillTable(_config, datasource, table, tableName);
        }

        /// <summary>
        /// The name is escaped as a string literal inside the information_schema check and as a
        /// bracketed identifier inside CREATE TABLE, because each place uses different quoting.
        /// </summary>
        private void CreateFormFieldChangesTableIfNotExistsInMSSQL(IDataSource datasource, string tableName)
        {
            string query = @"
IF NOT EXISTS (SELECT NULL FROM information_schema.tables WHERE table_schema = 'dbo' AND table_name='" + EscapeLiteral(tableName) + @"')
BEGIN
    CREATE TABLE [dbo].[" + EscapeIdentifier(tableName) + @"](
	    [Id] [int] NOT NULL PRIMARY KEY,
	    [InstanceId] [uniqueidentifier] NOT NULL,
	    [DataFormId] [uniqueidentifier] NOT NULL,
	    [ApplicationId] [uniqueidentifier] NULL,
	    [DataFormDataId] [nvarchar](256) NULL,
	    [DataFormFieldName] [nvarchar](256) NULL,
	    [Value] [nvarchar](max) NULL,
	    [DisplayValue] [nvarchar](max) NULL,
        [IsRedacted] [bit] NOT NULL,
    )
END";

            datasource.Query(_config, query);

            string metaTableQuery = @"
IF NOT EXISTS (SELECT NULL FROM information_schema.tables WHERE table_schema = 'dbo' AND table_name='" + EscapeLiteral(tableName) + @"_Meta')
BEGIN
	CREATE TABLE [" + EscapeIdentifier(tableName) + @"_Meta] (
	    [Key] NVARCHAR(256),
        [Value] NVARCHAR(256),
        PRIMARY KEY([Key])
    )
END";

            datasource.Query(_config, metaTableQuery);

            // Seeds '0' only when the key is absent, which keeps any position that is already
            // stored.
            string setLastPositionQuery = $@"
IF NOT EXISTS (SELECT 1 FROM [" + EscapeIdentifier(tableName) + @"_Meta] WHERE [Key] = 'LastPosition')
BEGIN
    INSERT INTO [" + EscapeIdentifier(tableName) + @"_Meta] ([Key], [Value]) VALUES('LastPosition', '0')
END";

            datasource.Query(_config, setLastPositionQuery);
        }

        private void SetLastPositionInMSSQL(IDataSource datasource, string tableName, int lastPosition)
        {
            string query = $"UPDATE [" + EscapeIdentifier(tableName) + "_Meta] SET [Value] = @lastPosition WHERE [Key] = 'LastPosition'";
            SqlParameter[] parameters =
            {
                new SqlParameter("@lastPosition", lastPosition)
            };

            datasource.Query(_config, query, null, parameters);
        }

        /// <summary>
        /// An "invalid object name" error means the meta table does not exist yet and gives
        /// position 0; any other SqlException is rethrown.
        /// </summary>
        private int GetLastPositionFromMSSQL(IDataSource datasource, string tableName)
        {
            string query = "SELECT [Value] FROM [" + EscapeIdentifier(tableName) + "_Meta] WHERE [Key] = 'LastPosition'";
            try
            {
                DataTable table = datasource.Query(_config, query);
                return LastPositionDataTableToInt(table);
            }
            catch (SqlException e)
            {
                if (e.Message.ToLower().Contains("invalid object name"))
                {
                    return 0;
                }

                throw;
            }
        }

        /// <summary>
        /// Reads the first cell of the first row, so a stored "1523" returns 1523. No rows gives 0,
        /// and non-numeric text makes Convert.ToInt32 throw.
        /// </summary>
        private int LastPositionDataTableToInt(DataTable table)
        {
            string lastPosition = "0";

            if (table.Rows.Count > 0)
            {
                lastPosition = table.Rows[0][0].ToString();
            }
            
            return Convert.ToInt32(lastPosition);
        }

        /// <summary>
        /// Doubles closing brackets so the name stays inside [ ]; for example "a]b" becomes "a]]b".
        /// A null name comes back as null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside '...' literals; for example "O'Neil" becomes
        /// "O''Neil".
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
