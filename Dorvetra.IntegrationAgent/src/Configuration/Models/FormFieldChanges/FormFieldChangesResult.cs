using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Models.FormFieldChanges
{
    /// <summary>
    /// Pairs a list of change records with LastPosition and an IsAllReturned flag. The list has no
    /// default.
    /// </summary>
    public class FormFieldChangesResult
    {
        public int LastPosition { get; set; }
        public bool IsAllReturned { get; set; }
        public List<FormFieldChangesData> Data { get; set; }
    }
}
