/*
 * Defines a configured action that sets field values on the forms of one instance through the API.
 * ReadXml reads id, enabled and instanceid from an "updateformfield" element and turns each
 * non-empty child "param" into a FormFieldValue. At run time ActionInstance resolves variables for
 * each entry, fetches the instance's objects, finds the object whose DataId equals the form id and
 * posts the new value to it. An exception on any entry ends the run as a failed result.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("updateformfield")]
    public class UpdateFormFieldAction : IAction
    {
        /// <summary>
        /// A public field rather than a property; ReadXml creates it only when null and then
        /// appends, so a second read into the same object adds to the existing entries.
        /// </summary>
        public List<FormFieldValue> FormFieldValues;

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public string InstanceId { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            if (FormFieldValues == null) { FormFieldValues = new List<FormFieldValue>(); }
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element &&
                                        reader.LocalName.ToLower() == "updateformfield")
            {
                Id = reader.GetAttributeValue<string>("id", null);
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                InstanceId = reader.GetAttributeValue<string>("instanceid", null);
                // Steps past the start tag so the loop sees the child elements.
                reader.Read();

                // MoveToContent skips whitespace and comments; the loop stops at the parent's end
                // tag or at any text node.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Self-closing param elements and any other elements are skipped, so they
                    // produce no entry.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // Initializers run in order, so both attributes are read before
                        // ReadElementContentAsString moves the reader past the element.
                        FormFieldValues.Add(new FormFieldValue()
                        {
                            FormId = reader.GetAttribute("formid"),
                            FieldId = reader.GetAttribute("fieldid"),
                            Value = reader.ReadElementContentAsString().Trim()
                        });
                    }
                    else
                    {
                        // Skip passes over the whole element with its children and leaves the
                        // reader on the next sibling.
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private UpdateFormFieldAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, UpdateFormFieldAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                try
                {
                    foreach(var ffValue in _action.FormFieldValues)
                    {
                        var tmpFieldId = ffValue.FieldId;
                        // The field id is resolved only when it contains "$", while the instance
                        // id and value are always resolved.
                        if (ffValue.FieldId.Contains("$"))
                        {
                            tmpFieldId = VariableHelper.ProcessParameter(ffValue.FieldId, _config.Variables, _taskData.ActionResults);
                        }
                        // Each entry does its own GET and POST, so three entries cost three
                        // instance fetches.
                        UpdateFormData(VariableHelper.ProcessParameter(_action.InstanceId, _config.Variables, _taskData.ActionResults), ffValue.FormId, tmpFieldId, VariableHelper.ProcessParameter(ffValue.Value, _config.Variables, _taskData.ActionResults));
                    }
                }
                catch (Exception ex)
                {
                    // Entries posted before the exception stay applied; only the remaining entries
                    // are left unprocessed.
                    return new ActionResult() { Success = false, ResultText = ex.Message, Data = null };
                }
                
                _result = new ActionResult() { Success = true, ResultText = "Value(s) updated.", Data = null };
                return _result;
            }

            private void UpdateFormData(string instanceId, string formId, string fieldId, string value)
            {
                var apiCon = _config.GetAPIConnection(true);
                
                //get instance data and transform to objects
                string instanceDataUrl = "/instances/" + instanceId + "/objects";
                // The response is JSON text describing the instance's objects, which is
                // deserialized in the next step.
                string instanceData = apiCon.RequestAPI(instanceDataUrl, "GET", null, _action.GetType(), "application/x-www-form-urlencoded");
                var instanceObjects = JsonConvert.DeserializeObject<JsonResultEntity<ObjectEntity>>(instanceData);

                // If no object matches the form id, the entry is quietly skipped and the run still
                // counts as a success.
                if (instanceObjects.Data.Any(o => o.DataId == formId))
                {
                    //find the form with the same id as in the param
                    var formData = instanceObjects.Data.First(o => o.DataId == formId);
                    var formObjectId = formData.Id;

                    //update field value
                    apiCon.RequestAPI("/objects/" + formObjectId + "/fields", "POST", fieldId + "=" + HttpUtility.UrlEncode(value), _action.GetType(), "application/x-www-form-urlencoded");
                }
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }
    }

    /// <summary>
    /// One param entry from the configuration; its fields may hold variable references that are
    /// resolved only at run time.
    /// </summary>
    public class FormFieldValue
    {
        public string FormId { get; set; }
        public string FieldId { get; set; }
        public string Value { get; set; }
    }
}
