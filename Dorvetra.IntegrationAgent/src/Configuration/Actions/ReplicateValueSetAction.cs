/*
 * Keeps a value set in a remote domain in step with the rows of an earlier query. Run builds key,
 * name and description triples from each row, using the field templates read by ReadXml. It
 * fetches the live value set from the API when deletes are enabled or there are more than twenty
 * local values, removes live keys absent locally, and posts new or changed values in batches of
 * one hundred. Any exception along the way becomes a failed result whose text is the exception
 * message, and that result is also kept for the Result property.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Helpers.RestApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Concurrent;
using Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects;
using Newtonsoft.Json.Linq;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("replicatevalueset")]
    public class ReplicateValueSetAction : IAction
    {
        /// <summary>
        /// Largest number of values sent in one DELETE or POST request body.
        /// </summary>
        private const int BATCH_SIZE = 100;
        /// <summary>
        /// At or below this many local values, and without deletes, the live set is not fetched and
        /// every local value is posted. For example, 15 rows cost one POST and no GET, while 21
        /// rows trigger the GET and a comparison.
        /// </summary>
        private const int ALWAYS_POST_LIMIT = 20;

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string QueryId { get; set; }
        public bool Delete { get; set; }
        public string DomainId { get; set; }
        public string TypeNamespace { get; set; }
        public bool Trim { get; set; }
        /// <summary>
        /// Maps the names KeyValue, Value and Description to templates; all three must be present
        /// or building the local set throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }




        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private ReplicateValueSetAction _action;

            /// <summary>
            /// Holds the last outcome of Run, success or failure, for the Result property; it is
            /// null until Run has been called.
            /// </summary>
            private IActionResult _result;


            public ActionInstance(IConfigSettings config, ITaskData taskData, ReplicateValueSetAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #region IActionInstance Members

            public IActionResult Run()
            {
                try
                {
                    // Validation runs first, so missing settings fail before an API connection is
                    // requested.
                    Validate();
                    var api = _config.GetAPIConnection(true);

                    // Get Local value set
                    List<TypeInstance> localValueSet = GetLocalValueSet();
                    List<TypeInstance> apiValueSet = null;
                    List<TypeInstance> deleteValueSet = null;

                    // The same condition guards the fetch and the comparison below, which keeps
                    // apiValueSet non-null wherever it is read.
                    if (_action.Delete || localValueSet.Count > ALWAYS_POST_LIMIT)
                    {
                        // Get API value set
                        apiValueSet = GetApiValueSet(api);
                    }

                    if (_action.Delete)
                    {
                        // Deletes target live values whose key has no local counterpart; name and
                        // description play no part here.
                        deleteValueSet = apiValueSet.Where(live => !localValueSet.Any(local => live.Key == local.Key)).ToList();
                        DeleteValues(api, deleteValueSet);
                    }



                    List<TypeInstance> updateValueSet = null;
                    if (_action.Delete || localValueSet.Count > ALWAYS_POST_LIMIT)
                    {
                        // A local value is sent only when no live value matches it on key, name
                        // and description together, using ordinal, case-sensitive string
                        // comparison. For example, a live "A1"/"Alpha" and a local "A1"/"alpha"
                        // count as changed, so the local one is posted.
                        updateValueSet = localValueSet.Where(local => !apiValueSet.Any(live => live.Key == local.Key && live.Name == local.Name && live.Description == local.Description)).ToList();
                    }
                    else
                    {
                        // Small sets skip the comparison and are posted whole, so unchanged values
                        // are sent again as well.
                        updateValueSet = localValueSet;
                    }

                    AddUpdateValues(api, updateValueSet);

                    // The delete count is reported as zero when deletes are off, since
                    // deleteValueSet is then null.
                    _result = new ActionResult() { Success = true, ResultText = string.Format("The query \"{0}\" added/updated {1} rows, deleted {2} rows.", _action.QueryId, updateValueSet.Count, (_action.Delete ? deleteValueSet.Count : 0)), Data = null };
                }
                catch (Exception ex)
                {
                    _result = new ActionResult() { Success = false, ResultText = ex.Message, Data = null };
                }

                return _result;
            }

            private void Validate()
            {
                ValidateParameter(_action.QueryId, "QueryId");
                // QueryId is checked first because the lookups that follow use it as a key into
                // the task's action results.
                if (!_taskData.ActionResults.ContainsKey(_action.QueryId))
                {
                    throw new ApplicationException("The ReplicateValueSet action requires data in QueryId.");
                }
                if (_taskData.ActionResults[_action.QueryId].Data == null)
                {
                    throw new ApplicationException("The ReplicateValueSet action requires data in QueryId.Data.");
                }
                ValidateParameter(_action.DomainId, "DomainId");
                ValidateParameter(_action.TypeNamespace, "TypeNamespace");

            }

            private void ValidateParameter(string parameter, string parameterName)
            {
                if (string.IsNullOrEmpty(parameter))
                {
                    throw new ApplicationException(string.Format("The ReplicateValueSet action requires data in parameter {0}", parameterName));
                }
            }

            private List<TypeInstance> GetLocalValueSet()
            {
                List<TypeInstance> typeInstances = new List<TypeInstance>();
                
                foreach (DataRow row in _taskData.ActionResults[_action.QueryId].Data.Rows)
                {
                    string key = GetVariableOrValue(_action.Fields["KeyValue"], row);
                    // Rows are deduplicated by the resolved key: the first row with a given key
                    // supplies the name and description, and later rows with that key are ignored.
                    if (!typeInstances.Any(a => a.Key == key))
                    {
                        typeInstances.Add(new TypeInstance()
                        {
                            Key = key,
                            Name = GetVariableOrValue(_action.Fields["Value"], row),
                            Description = GetVariableOrValue(_action.Fields["Description"], row),
                        });
                    }

                }
                return typeInstances;
            }


            private string GetVariableOrValue(string data, DataRow row)
            {
                // Without a dollar sign, the text is a constant used for every row. Otherwise each
                // $…$ token of 1 to 100 characters is replaced with the named column of the row.
                // Only the part before a dot names the column, so "$CODE.x$" reads column CODE,
                // and an unknown column makes the row indexer throw.
                if(!string.IsNullOrEmpty(data) && data.Contains('$'))
                {
                    Regex regex = new Regex(@"\$[^\$]{1,100}\$");

                    foreach (Match match in regex.Matches(data))
                    {
                        string fieldToken = match.Value;
                        string[] splitToken = match.Value.Trim('$').Split('.');
                        string fieldResult = row[splitToken[0]].ToString();
                        if (_action.Trim)
                        {
                            fieldResult = fieldResult.Trim();
                        }
                        // Replace swaps every occurrence of the token, so a token repeated in the
                        // template is fully handled on its first match. Example with Trim on:
                        // template "$CODE$ - $NAME$", CODE "A1 " and NAME "Alpha" give "A1 -
                        // Alpha".
                        data = data.Replace(fieldToken, fieldResult);
                    }
                    
                }
                // With Trim on, the assembled text is trimmed again, so the template's own leading
                // or trailing spaces are removed too.
                if (_action.Trim)
                {
                    data = data.Trim();
                }
                return data;
            }

            private List<TypeInstance> GetApiValueSet(IApiConnection apiConnection)
            {
                // The live set is read from the type's typeinstances route under the configured
                // ApiUrl, using the connection's ticket. It is then copied into TypeInstance
                // objects so it can be compared with the local set.
                var typeInstances = JsonConvert.DeserializeObject<List<ApiTypeInstances>>(apiConnection.Request(
                    $"{_config.ApiUrl}/types/{_action.TypeNamespace}/typeinstances",
                    "application/x-www-form-urlencoded",
                    "GET",
                    "",
                    _action.GetType(),
                    apiConnection.Ticket));

                List<TypeInstance> apiValueSet = new List<TypeInstance>();
                foreach(var typeInstance in typeInstances)
                {
                    apiValueSet.Add(new TypeInstance()
                    {
                        Key = typeInstance.Key,
                        Name = typeInstance.Name,
                        Description = typeInstance.Description
                    });
                }

                return apiValueSet;
            }

            private void DeleteValues(IApiConnection apiConnection, List<TypeInstance> instances)
            {
                // An empty list returns early, so no request with an empty value list is sent.
                if(instances.Count == 0)
                {
                    return;
                }
                TypeInstancesPostRequest deleteValues = new TypeInstancesPostRequest();
                deleteValues.Namespace = _action.TypeNamespace;
                int count = 1;
                foreach(var instance in instances)
                {
                    // Batches hold at most 100 values; the counter starts at 1, so the 101st value
                    // first sends the full batch and then starts a new one, in which it is the
                    // first and the next value the second.
                    if(count++ > BATCH_SIZE)
                    {
                        Api_DeleteValues(apiConnection, deleteValues);
                        deleteValues = new TypeInstancesPostRequest();
                        deleteValues.Namespace = _action.TypeNamespace;
                        count = 2;
                    }

                    deleteValues.Values.Add(new TypeInstancesPostRequest.TypeInstance()
                    {
                        key = instance.Key,
                    });
                }
                Api_DeleteValues(apiConnection, deleteValues);
            }

            private void Api_DeleteValues(IApiConnection apiConnection, TypeInstancesPostRequest deleteValues)
            {
                string deleteValuesJson = JsonConvert.SerializeObject(deleteValues);
                // Only the scheme, host and port of ApiUrl are kept; its path is replaced by the
                // versioned domains route, which the POST in Api_AddUpdateValues also uses.
                string apiUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/valuesets";
                
                apiConnection.Request(apiUrl, "application/json", "DELETE", deleteValuesJson, _action.GetType(), apiConnection.Ticket);
            }

            private void AddUpdateValues(IApiConnection apiConnection, List<TypeInstance> instances)
            {
                if (instances.Count == 0)
                {
                    return;
                }

                TypeInstancesPostRequest newValues = new TypeInstancesPostRequest();
                newValues.Namespace = _action.TypeNamespace;

                int count = 1;
                foreach (var instance in instances)
                {
                    // Batching matches DeleteValues; for example, 250 values go out as three POSTs
                    // of 100, 100 and 50.
                    if (count++ > BATCH_SIZE)
                    {
                        Api_AddUpdateValues(apiConnection, newValues);
                        newValues = new TypeInstancesPostRequest();
                        newValues.Namespace = _action.TypeNamespace;
                        count = 2;
                    }

                    newValues.Values.Add(new TypeInstancesPostRequest.TypeInstance()
                    {
                        key = instance.Key,
                        name = instance.Name,
                        description = instance.Description
                    });
                }

                Api_AddUpdateValues(apiConnection, newValues); 
            }

            private void Api_AddUpdateValues(IApiConnection apiConnection, TypeInstancesPostRequest newValues)
            {
                string newValuesJson = JsonConvert.SerializeObject(newValues);
                string apiUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/valuesets";
                apiConnection.Request(apiUrl, "application/json", "POST", newValuesJson, _action.GetType(), apiConnection.Ticket);
            }

            public IActionResult Result
            {
                get { return _result; }
            }

            #endregion
        }



        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {

            if (this.Fields == null)
            {
                this.Fields = new Dictionary<string, string>();
            }
            // IsEmptyElement is tested before anything else, so a self-closing element leaves
            // every property other than Fields unset. The element name is compared
            // case-insensitively.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "replicatevalueset")
            {

                Id = reader.GetAttributeValue<string>("id");
                // Only enabled is given an explicit fallback, true; delete and trim are read
                // without one.
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                QueryId = reader.GetAttributeValue<string>("queryid");
                Delete = reader.GetAttributeValue<bool>("delete");
                DomainId = reader.GetAttributeValue<string>("domainid");
                TypeNamespace = reader.GetAttributeValue<string>("typenamespace");
                Trim = reader.GetAttributeValue<bool>("trim");

                // Read steps from the start tag to its first child. The loop below then sees the
                // field elements in order and stops at the first node that is not an element,
                // normally the closing tag.
                reader.Read();

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // Only non-empty field elements are stored; empty or other elements are
                    // skipped whole. A field without a name attribute makes the dictionary throw
                    // ArgumentNullException.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "field")
                    {

                        // A repeated field name overwrites the earlier value; reading the content
                        // moves past the element.
                        Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }


        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

    }

    /// <summary>
    /// Plain key, name and description holder used for both local and live values; Run compares
    /// instances by these three strings, not by reference.
    /// </summary>
    public class TypeInstance
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
