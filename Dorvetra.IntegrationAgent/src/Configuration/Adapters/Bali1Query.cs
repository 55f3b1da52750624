namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    /// <summary>
    /// Describes a query of a given type against a local data source; Query is left untyped.
    /// </summary>
    internal class Bali1Query
    {
        public string Type { get; set; }
        public LocalDatasource Datasource { get; set; }
        public object Query { get; set; }
    }

    /// <summary>
    /// Names the source and object that a query reads from.
    /// </summary>
    internal class LocalDatasource
    {
        public string Source { get; set; }
        public string ObjectName { get; set; }
    }

    /// <summary>
    /// Requests one instance, optionally with its files, and the forms to include.
    /// </summary>
    internal class InstanceQuery
    {
        public InstanceQuery()
        {
            Forms = new System.Collections.Generic.List<FormQuery>();
        }

        public string InstanceId { get; set; }
        public bool DownloadFiles { get; set; }

        public System.Collections.Generic.List<FormQuery> Forms { get; set; }
    }

    /// <summary>
    /// Selects one form by DataId with optional field filters.
    /// </summary>
    internal class FormQuery
    {
        public FormQuery()
        {
            FieldFilters = new System.Collections.Generic.List<FieldFilterQuery>();
        }

        public string DataId { get; set; }

        public System.Collections.Generic.List<FieldFilterQuery> FieldFilters { get; set; }
    }

    /// <summary>
    /// One condition on a named field; the operator and scope are passed as text.
    /// </summary>
    internal class FieldFilterQuery
    {
        public string Name { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        public string Scope { get; set; }
    }

    internal class InstanceResult
    {
        /// <summary>
        /// The JSON carries this value under "Id".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Id")]
        public string InstanceId { get; set; }
        public string ParentInstanceId { get; set; }
        public string ReferenceId { get; set; }
        public string Name { get; set; }
        public string ParentInstanceName { get; set; }
        public string Status { get; set; }
        public string StartDate { get; set; }
        public string StartedBy { get; set; }
        public string CompletedDate { get; set; }
    }

    internal class FormResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string DataId { get; set; }
    }

    /// <summary>
    /// One field value of a form, keyed by instance and DataId.
    /// </summary>
    internal class FormFieldResult
    {
        public string InstanceId { get; set; }
        public string DataId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string FieldType { get; set; }
        public string Value { get; set; }
        public string FieldTypeNamespace { get; set; }
    }

    /// <summary>
    /// One work item of an instance with its dates and completion details, all kept as text.
    /// </summary>
    internal class WorkitemResult
    {
        public string InstanceId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string CreatedDate { get; set; }
        public string CompletedDate { get; set; }
        public string CompletedBy { get; set; }
        public string DeadlineDate { get; set; }
    }
}
