/*
 * Describes one patch operation on a dataset row as an operation name, a target path and the
 * values to apply.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.Models
{
    public class PatchDatasetRow
    {
        public string Opt { get; }
        public string Path { get; }
        public IEnumerable<string> Values { get; }

        public PatchDatasetRow(string opt, string path, IEnumerable<string> values)
        {
            Opt = opt;
            Path = path;
            Values = values;
        }

        /// <summary>
        /// Example: values 7, a, b give Path /data/7 and Values a, b. Empty values throw
        /// InvalidOperationException.
        /// </summary>
        public PatchDatasetRow(string opt, IEnumerable<string> values) : this(opt, $"/data/{values.First()}", values.Skip(1))
        {
        }
    }
}
