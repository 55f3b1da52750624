/*
 * Wraps one dataset row as a read-only sequence of string values set once at construction.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.Models
{
    public class DatasetRowModel
    {
        public IEnumerable<string> Data { get; }

        public DatasetRowModel(IEnumerable<string> data)
        {
            Data = data;
        }
    }
}
