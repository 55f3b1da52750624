/*
 * Fetches objects with a GET request through the configuration's API connection and returns a
 * table holding only each object's Id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Data;
using System.Collections;
using System.Dynamic;


namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class RestObjectsAdapter : IAdapter
    {
        #region IAdapter Members
        IConfigSettings _config;
        
        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _config = config;
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            var connection = _config.GetAPIConnection(true);
            // "objects" becomes "/objects"; a path that already starts with a slash is passed on
            // as is.
            if (!query.StartsWith("/"))
                query = "/" + query;
            string jsonResult = connection.RequestAPI(query, "GET", null, null, "application/x-www-form-urlencoded");
            // The response is read as a JsonResultEntity whose Data holds ObjectEntity items.
            // fields and dbParameters are ignored, and only Id is copied into the result.
            var objectEntities = JsonConvert.DeserializeObject<JsonResultEntity<ObjectEntity>>(jsonResult);

            var innerDT = new DataTable();

            innerDT.Columns.Add("Id");
            foreach (ObjectEntity entity in objectEntities.Data)
            {
                DataRow row = innerDT.NewRow();
                row["Id"] = entity.Id;
                innerDT.Rows.Add(row);
            }

            return innerDT;
        }

        #endregion
    }
}
