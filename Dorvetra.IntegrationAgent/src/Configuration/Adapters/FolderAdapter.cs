/*
 * Lists the files of the configured folder as a one-column FilePath table named after the folder,
 * with the query used as the file search pattern.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;



namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    internal class FolderAdapter : IAdapter
    {
        private string _folderPath;
        #region IAdapter Members

        public void Initialize(IConfigSettings config, System.Collections.Generic.IDictionary<string, string> settings)
        {
            if (settings.ContainsKey("folderpath"))
            {
                _folderPath = settings["folderpath"];
            }
        }

        public System.Data.DataTable Query(string query, System.Collections.Generic.List<string> fields, object[] dbParameters)
        {
            // fields and dbParameters are not used; the single column is always FilePath.
            DataTable table = new DataTable { TableName = new DirectoryInfo(_folderPath).Name };
            table.Columns.Add("FilePath");

            // An empty query lists every file. Otherwise it is a pattern such as "*.pdf", matched
            // in the folder itself and not in subfolders.
            if (string.IsNullOrEmpty(query))
                query = "*";
            var filePaths = Directory.GetFiles(_folderPath, query);
            foreach (var filePath in filePaths)
            {
                var row = table.NewRow();
                row[0] = filePath;
                table.Rows.Add(row);
            }

            return table;
        }





        #endregion
    }
}
