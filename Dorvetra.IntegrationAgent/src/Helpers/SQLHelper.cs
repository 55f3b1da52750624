/*
 * Writes a DataTable into a SQL Server table of a data source. SaveDataToTable deletes the
 * instance's rows with a parameterised DELETE and then calls FillTable. FillTable reads the
 * target's empty schema, copies each row's matching columns into it and bulk-loads the result.
 */
using System.Data;
using System.Data.SqlClient;
using Dorvetra.IntegrationAgent.Configuration.Models.Bali1;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public class SQLHelper
    {
        /// <summary>
        /// Replaces every row of this instance: rows whose InstanceId matches are deleted first,
        /// then the whole DataTable is bulk-loaded.
        /// </summary>
        public static void SaveDataToTable(IConfigSettings config, IDataSource dataSource, string tableName, DataTable table, InstanceQuery instanceQuery)
        {
            // Doubling every ] keeps the bracket quoting intact: a]b becomes [a]]b].
            dataSource.Query(config, "DELETE FROM [" + tableName.Replace("]", "]]") + "] WHERE InstanceId = @InstanceId", null,
                new SqlParameter("@InstanceId", instanceQuery.InstanceId));
            FillTable(config, dataSource, table, tableName);
        }

        public static void FillTable(IConfigSettings config, IDataSource datasource, DataTable dt, string tableName)
        {
            // An empty table returns before any bulk copy; when called from SaveDataToTable, the
            // delete has already run.
            if (dt.Rows.Count == 0) { return; }

            // The always-false condition returns no rows but the destination's full column set and
            // types.
            var targetTable = datasource.Query(config, "select * from [" + tableName.Replace("]", "]]") + "] where 1=0", null);

            foreach (DataRow dr in dt.Rows)
            {
                DataRow newRow = targetTable.NewRow();
                foreach (DataColumn col in targetTable.Columns)
                {
                    // Only columns present in both tables are copied; destination columns missing
                    // from dt stay DBNull.
                    if (dt.Columns.Contains(col.ColumnName))
                        newRow[col.ColumnName] = dr[col.ColumnName];
                }
                targetTable.Rows.Add(newRow);
            }

            using (SqlConnection destinationConnection = new SqlConnection(datasource.Settings["connectionstring"]))
            {
                // UseInternalTransaction commits each batch of up to 10000 rows on its own, with
                // the table locked and triggers fired.
                SqlBulkCopy bulk = new SqlBulkCopy(destinationConnection,
                    SqlBulkCopyOptions.TableLock |
                    SqlBulkCopyOptions.FireTriggers |
                    SqlBulkCopyOptions.UseInternalTransaction,
                    null);
                bulk.DestinationTableName = tableName;
                bulk.BatchSize = 10000;
                destinationConnection.Open();
                bulk.WriteToServer(targetTable);
                destinationConnection.Close();
            }
        }
    }
}
