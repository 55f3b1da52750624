using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction
{
    /// <summary>
    /// Optional JSON settings from the pivotformchanges element text: the target columns. With none
    /// every changed field becomes a column named after the field.
    /// </summary>
    public class PivotFormChangesConfig
    {
        public List<PivotFormChangesColumn> Columns { get; set; } = new List<PivotFormChangesColumn>();
    }

    /// <summary>
    /// One target column filled from the changes of one form field; a column without an
    /// ApplicationId takes that field from every application.
    /// </summary>
    public class PivotFormChangesColumn
    {
        public string Name { get; set; }
        public string ApplicationId { get; set; }
        public string DataFormDataId { get; set; }
        public string DataFormFieldName { get; set; }
    }
}
