/*
 * Plain data classes with public properties or fields and no behaviour. They hold results and
 * entities exchanged with the REST API: ticket replies, operation and instance results, paged
 * result lists (TotalCount beside a Data list or DataTable), object and template properties, and
 * data-form records. Only TemplateNode has logic, a constructor that fills every field and a
 * ToString override.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Dorvetra.IntegrationAgent {
    public class TicketEntity {
        public bool success { get; set; }
        public string Ticket { get; set; }
        public string WebTicket { get; set; }
    }

    public class RestOperationResult {
        public bool success { get; set; }
        public string InstanceId { get; set; }
        public List<RestOperationResultItem> Items { get; set; }
    }

    /// <summary>
    /// This class has no members, so entries in Items carry no data once deserialized.
    /// </summary>
    public class RestOperationResultItem {
    }

    public class ObjectEntity {
        public string Id { get; set; }
        public string DataId { get; set; }
        public string ObjectClass { get; set; }
    }

    public class RestInstanceObjectsResult {
        public bool success { get; set; }
        /// <summary>
        /// Created objects are kept untyped, so callers must cast or inspect each entry themselves.
        /// </summary>
        public List<object> createdObjects { get; set; }
        public List<string> performedWorkitems { get; set; }
    }

    public class JsonResultEntity<TModel> {
        public int TotalCount { get; set; }
        public List<TModel> Data { get; set;
        }
    }

    public class TaskEntity {
        public string Id { get; set; }
    }
    public class ObjectProperty {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool ReadOnly { get; set; }
    }

    public class TemplateProperty {
        public string TypeNamespace { get; set; }
        public string KeyValue { get; set; }
        public string Value { get; set; }
    }

    // Task Template Node
    public class TemplateNode {

        public string ID;
        public string ParentID;
        public string Key;
        public string TemplateID;
        public string NodeText;
        public string TemplateType;
        public Int32 TemplatePrice;

        public TemplateNode(string id, string parentID, string key, string templateID, string templateType, Int32 templatePrice, string nodeText) {
            this.ID = id;
            this.ParentID = parentID;
            this.Key = key;
            this.TemplateID = templateID;
            this.TemplateType = templateType;
            this.TemplatePrice = templatePrice;
            this.NodeText = nodeText;
        }
        /// <summary>
        /// Returning NodeText means any string conversion of a node, such as a list display, shows
        /// its text and not the type name.
        /// </summary>
        public override string ToString() {
            return this.NodeText;
        }
    }

    public class JsonResultDataTableEntity {
        public int TotalCount { get; set; }
        public DataTable Data { get; set; }
    }

    public class DataformResponseEntity<TModel> {
        public int TotalCount { get; set; }
        public List<string> Fields { get; set; }
        public string CustomKey { get; set; }
        public string CustomValue { get; set; }
        public List<TModel> Data { get; set; }
    }
    public class DataformEntity {
        public string ObjectId { get; set; }
        public string ObjectClassNamespace { get; set; }
        public string InstanceId { get; set; }
        /// <summary>
        /// Holds the record's field values keyed by field name.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }
    }
}
