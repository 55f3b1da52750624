using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("cache")]
    public class CacheAction : IAction
    {
        #region Properties

        /// <summary>
        /// Gets and sets unique identifier for this action
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets an integer representing the order this action should be run
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets a boolean flag for enabling/disabling the action
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets a list of child actions for the CacheAction action
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; }

        /// <summary>
        /// Gets and sets the cache id
        /// </summary>
        public string CacheId { get; set; }

        /// <summary>
        /// Gets and sets the named values to cache
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        #endregion

        /// <summary>
        /// Gets a working instance of this action
        /// </summary>
        /// <param name="configSettings">ConfigSettings used for setting values post query</param>
        /// <param name="taskData">Data storage including query information and current state</param>
        /// <returns>Instance of IActionInstance</returns>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Deserializes data from XML
        /// </summary>
        /// <param name="reader">XmlReader to get data from</param>
        public void ReadXml(XmlReader reader)
        {
			// Fields is created before the element checks so Run can enumerate it even when the
			// element is empty or not a cache element.
			if (this.Fields == null)
            {
                this.Fields = new Dictionary<string, string>();
            }

            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && (reader.LocalName.ToLower() == "cache"))
            {
                this.Id = reader.GetAttribute("id");

                // A missing or empty enabled attribute means enabled; any other value must be a
                // valid xs:boolean or XmlConvert throws.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    this.Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["cacheid"]))
                {
                    this.CacheId = reader.GetAttribute("cacheid");
                }

                reader.Read(); // Move past action tag

                // Child elements are read until the first non-element node, which is normally the
                // closing cache tag.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        switch (reader.LocalName.ToLower())
                        {
                            case "field":
                                // A repeated field name overwrites the earlier one rather than
                                // throwing; the value is trimmed of surrounding whitespace.
                                this.Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                    else
                    {
                        // Empty elements, including a self-closing field, are skipped and never
                        // added to Fields.
                        reader.Skip();
                    }
                }
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Serializes data to XML
        /// </summary>
        /// <param name="writer">XmlWriter to write data to</param>
        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        #region ActionInstance

        /// <summary>
        /// A working instance of a Cache action
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private CacheAction _action;
            private IActionResult _result;

            #endregion

            #region Properties

            /// <summary>
            /// Gets final result of running action
            /// </summary>
            public IActionResult Result => this._result;

            #endregion

            #region Construction

            /// <summary>
            /// Creates new instance of the Cache action instance
            /// </summary>
            /// <param name="config">ConfigSettings used for setting values post query</param>
            /// <param name="taskData">Data storage including query information and current state</param>
            /// <param name="action">Outer Cache action data</param>
            public ActionInstance(IConfigSettings config, ITaskData taskData, CacheAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion

            #region Methods

            /// <summary>
            /// Runs action of caching the field values
            /// </summary>
            /// <returns>Result of success or fail with string results</returns>
            public IActionResult Run()
            {
                // Without a CacheId nothing is cached and the failure result is also stored in
                // Result.
                if (!string.IsNullOrEmpty(_action.CacheId))
                {
                    CacheValues();

                    this._result = new ActionResult
                    {
                        Success = true,
                        ResultText = $"Cached successfully.",
                        Data = null
                    };
                }
                else
                {
                    this._result = new ActionResult
                    {
                        Success = false,
                        ResultText = $"The cache action requires a valid cacheid \"{_action.CacheId}\"",
                        Data = null
                    };
                }
                return this._result;
            }
            private void CacheValues()
            {
                var valuesToCache = new Dictionary<string, string>();
                foreach (var name in _action.Fields.Keys)
                {
                    // A value with fewer than two '$' is not a reference and is cached as written.
                    if (_action.Fields[name].Count(c => c == '$') < 2)
                    {
                        valuesToCache.Add(name, _action.Fields[name]);
                        continue;
                    }

                    var value = _action.Fields[name];
                    // The pattern runs from the first to the last '$'; for "id=$q1.Name$" it is
                    // "$q1.Name$", giving parts "q1" and "Name".
                    var pattern = value.Substring(value.IndexOf('$'), value.LastIndexOf('$') - value.IndexOf('$') + 1);
                    var parts = pattern.Trim('$').Split('.');
						
                    // An unknown result id caches an empty string instead of failing the action.
                    if (!_taskData.ActionResults.ContainsKey(parts[0])) // If the action result id doesn't exist, set the value to an empty string:
                    {
                        valuesToCache.Add(name, "");
                        continue;
                    }

                    DataTable actionResult = _taskData.ActionResults[parts[0]].Data;

                    if (actionResult.Rows.Count == 0) // If returned data is empty, set to empty string:
                    {
                        valuesToCache.Add(name, "");
                        continue;
                    }

                    // The column name is the whole value with the pattern replaced by the field
                    // part, so "id=$q1.Name$" looks up column "id=Name" in row 0.
                    valuesToCache[name] = actionResult.Rows[0][value.Replace(pattern, parts[1])].ToString();
                }

                // The whole set of values replaces whatever is cached under this CacheId in one
                // call.
                CacheManager.Cache(_action.CacheId, valuesToCache);
            }
            #endregion
        }
        #endregion
    }
}
