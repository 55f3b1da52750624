using System.Collections.Generic;
using System.Data;
using System.IO;
using Dorvetra.IntegrationAgent.Extensibility;

namespace ExamplePlugin
{
    /// <summary>
    /// A plug-in adapter: &lt;datasource adapter="ExamplePlugin.LinesAdapter,ExamplePlugin"&gt; with a
    /// filepath setting. A query returns the lines of the file that hold the query text, with their
    /// numbers; an empty query returns every line.
    /// </summary>
    public class LinesAdapter : IAdapter
    {
        private string _filePath;

        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _filePath = Path.Combine(config.ApplicationPath ?? "", settings["filepath"]);
        }

        public DataTable Query(string queryExpression, List<string> fields, object[] dbParameters)
        {
            var table = new DataTable("lines");
            table.Columns.Add("Number", typeof(int));
            table.Columns.Add("Line");
            var lines = File.ReadAllLines(_filePath);
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrEmpty(queryExpression) || lines[i].Contains(queryExpression))
                    table.Rows.Add(i + 1, lines[i]);
            }
            return table;
        }
    }
}
