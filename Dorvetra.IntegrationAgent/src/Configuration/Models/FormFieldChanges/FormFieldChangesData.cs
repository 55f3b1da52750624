/*
 * One changed value: an integer id, string ids, a Guid instance id, the field name, raw and
 * display values, and a redaction flag.
 */
using System;

namespace Dorvetra.IntegrationAgent.Configuration.Models.FormFieldChanges
{
    public class FormFieldChangesData
    {
        public int Id { get; set; }
        public string ApplicationId { get; set; }
        public Guid InstanceId { get; set; }
        public string DataFormId { get; set; }
        public string DataFormDataId { get; set; }
        public string DataFormFieldName { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public bool IsRedacted { get; set; }
    }
}
