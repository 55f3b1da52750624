/*
 * Runs a configured query against a named data source and, when the action has an Id, returns the
 * rows as a DataTable named after that Id. ReadXml reads the id, enabled, datasource, fields and
 * filtered attributes; when filtered is true the body holds `<text>` and `<filters>` children,
 * otherwise the element content is the query text. Run replaces variables in the query text with
 * values from earlier action results, queries the data source, and then, if filtering is on,
 * resolves variables in the filter values and keeps only rows matching every equals/not-equals
 * condition. Ids starting with "test_" or "debug_" also write the resulting table to an XML file
 * in the application path.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    //  QueryAction class
    //
    //  Represents a query on a specific data source.

    [XmlRoot(ElementName = "query")]
    public class QueryAction: IAction, IOrderedConfigItem, IXmlSerializable
    {
        /// <summary>
        /// Without an Id, Run still executes the query but returns no data and skips filtering; an
        /// Id prefixed "test_" or "debug_" also triggers the XML file output.
        /// </summary>
        public string Id { get; set; } = null;
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; } = null;
        /// <summary>
        /// Used at run time as the key into _config.DataSources.
        /// </summary>
        public string DataSource { get; set; } = null;
        /// <summary>
        /// Split on commas with no trimming, so "a, b" becomes "a" and " b".
        /// </summary>
        public List<string> Fields { get; set; } = null;
        /// <summary>
        /// Trimmed when read; it may contain variables that are resolved again on every run.
        /// </summary>
        public string QueryText { get; set; } = null;
        
        /// <summary>
        /// Also changes how ReadXml reads the element body: child elements when true, plain text
        /// when false.
        /// </summary>
        public bool Filtered { get; set; } = false;
        public enum FilterType { Equals, NotEquals }
        /// <summary>
        /// Maps each operator to a dictionary of column name to expected value; values may contain
        /// variables; only operators that appear in the XML have a key.
        /// </summary>
        public Dictionary<FilterType, Dictionary<string, string>> FilterOperators { get; set; } = null;

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Action instance of query action
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private QueryAction _action;
            private IActionResult _result;

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, QueryAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion

            #region IActionInstance

            /// <summary>
            /// Run the query action
            /// </summary>
            /// <returns></returns>
            public IActionResult Run()
            {
                //  Substitute variables with real data
                string queryText = _action.QueryText;
                // Resolved from the current task's ActionResults, so any action referred to in the
                // text must have run earlier in the same task.
                queryText = VariableHelper.ProcessVariables(_taskData.ActionResults, queryText);

                //  Run the query
                DataTable data = _config.DataSources[_action.DataSource].Query(_config, queryText, _action.Fields, null);

                //  If no name we don't scope the query result
                if (string.IsNullOrEmpty(_action.Id))
                {
                    // Returned before filtering and scoping, and _result is not updated, so Result
                    // keeps its previous value or null.
                    return new ActionResult
                    {
                        Success = true,
                        ResultText = $"Queried datasource \"{_action.DataSource}\" successfully."
                    };
                }

                //  If we filter results we do it here
                if (_action.Filtered)
                {
                    //  Substitute variables we use in filters with real data
                    Dictionary<FilterType, Dictionary<string, string>> prepFilterOperators = new Dictionary<FilterType, Dictionary<string, string>>();
                    // Builds new dictionaries so the configured values keep their variables and
                    // can be resolved again on the next run.
                    foreach(FilterType op in _action.FilterOperators.Keys)
                    {
                        Dictionary<string, string> prepFields = new Dictionary<string, string>();

                        foreach(string field in _action.FilterOperators[op].Keys)
                        {
                            // ReadXml creates FilterOperators whenever Filtered is true, so this
                            // loop has a dictionary to read.
                            prepFields.Add(field, VariableHelper.ProcessVariables(_taskData.ActionResults, _action.FilterOperators[op][field]));
                        }

                        prepFilterOperators.Add(op, prepFields);
                    }
                    
                    //  Filter the query data
                    try
                    {
                        // Only the ArgumentException thrown for a missing column becomes a failed
                        // result; any other exception propagates to the caller.
                        data = FilterQueryData(_action.Id, data, prepFilterOperators);
                    }
                    //  If we didn't contain the filter fields, fail
                    catch(System.ArgumentException ex)
                    {
                        // A failed filter returns before _result is assigned, so Result does not
                        // reflect this run.
                        return new ActionResult {
                            Success = false,
                            ResultText = ex.Message,
                            Data = null,
                        };
                    }
                }

                //  Scope query
                data.TableName = _action.Id;

                // The row count in the text is taken after filtering.
                _result = new ActionResult
                {
                    Success = true,
                    ResultText = $"Queried datasource \"{_action.DataSource}\" successfully. The query returned {data.Rows.Count} rows.",
                    Data = data
                };

                //  Allow for debug writing of results
                if (_action.Id.ToLower().StartsWith("test_") || _action.Id.ToLower().StartsWith("debug_"))
                {
                    // The file name is the lower-cased Id, so "Debug_Orders" writes
                    // "debug_orders.xml"; each run writes the file again at the same path.
                    data.WriteXml(System.IO.Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".xml"));
                }

                return _result;
            }

            /// <summary>
            /// Get result of last action run
            /// </summary>
            public IActionResult Result
            {
                get
                {
                    return _result;
                }
            }

            /// <summary>
            /// Filter results from query by supplied filter operators (Equals and NotEquals)
            /// </summary>
            /// <param name="data">Result of query to filter</param>
            /// <returns>Filtered output</returns>
            private DataTable FilterQueryData(string queryId, DataTable data, Dictionary<FilterType, Dictionary<string, string>> filterOperators)
            {
                //  Check to make sure our filter is valid
                foreach(Dictionary<string, string> filterFields in filterOperators.Values)
                {
                    // Every field under every operator is checked before any filter is built, so a
                    // single missing column fails the whole filter.
                    foreach(string field in filterFields.Keys)
                    {
                        if(!data.Columns.Contains(field))
                        {
                            throw new System.ArgumentException($"The data resulting from query \"{queryId}\" is missing the field \"{field}\" specified as a filter.");
                        }
                    }
                }
                
                //  Construct all filters based on criteria
                List<string> filters = new List<string>();
                // Each condition becomes one DataTable.Select clause, and the clauses are joined
                // with AND, so a row must match all of them.
                foreach(KeyValuePair<FilterType, Dictionary<string, string>> ops in filterOperators)
                {
                    switch(ops.Key)
                    {
                        //  Equals operator
                        case FilterType.Equals:
                            foreach(KeyValuePair<string, string> kvp in ops.Value)
                            {
                                // Single quotes are doubled inside the literal, so field Status
                                // with value O'Neil becomes [Status]='O''Neil'.
                                filters.Add($"[{kvp.Key}]='{kvp.Value?.Replace("'", "''")}'");
                            }
                            break;
                        //  Not Equals operator
                        case FilterType.NotEquals:
                            foreach (KeyValuePair<string, string> kvp in ops.Value)
                            {
                                // Built the same way as Equals but with <>, so Status and Closed
                                // give [Status]<>'Closed'.
                                filters.Add($"[{kvp.Key}]<>'{kvp.Value?.Replace("'", "''")}'");
                            }
                            break;
                    }
                }

                //  If we have any filters...
                if(filters.Count > 0)
                {
                    //  Join with AND
                    string filterText = string.Join(" AND ", filters);

                    //  Get matching rows using the filters
                    DataRow[] dataRows = data.Select(filterText);

                    //  Create output DataTable
                    DataTable filteredData = data.Clone();
                    // Clone copies only the columns, and ImportRow copies each matching row, so
                    // the result is a new table and the queried table is left unchanged.
                    foreach(DataRow row in dataRows)
                    {
                        filteredData.ImportRow(row);
                    }

                    //  Assign as data to pass along
                    data = filteredData;
                }
                
                // With no conditions at all, the original table is returned as it is.
                return data;
            }
            #endregion
        }

        /// <summary>
        /// An empty `&lt;query/&gt;` fails the first test, so nothing is set and Enabled stays
        /// false.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "query")
            {
                this.Id = reader.GetAttribute("id");

                //  Enabled
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    this.Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    // A missing or empty enabled attribute means enabled.
                    this.Enabled = true;
                }
                
                //  DataSource
                if(!string.IsNullOrEmpty(reader["datasource"]))
                {
                    DataSource = reader.GetAttribute("datasource");
                }
                if (!string.IsNullOrEmpty(reader["fields"]))
                {
                    // The attribute "id,name" gives the list ["id", "name"].
                    Fields = reader.GetAttribute("fields").Split(new char[] { ',' }).ToList<string>();
                }

                //  Check for filter
                if(!string.IsNullOrEmpty(reader["filtered"]))
                {
                    this.Filtered = XmlConvert.ToBoolean(reader.GetAttribute("filtered"));
                }
                else
                {
                    this.Filtered = false;
                }

                // When filtered, the element body is read as child elements; otherwise it is read
                // as the query text.
                if(this.Filtered)     //  If we have filter operators, initialize dictionary of filter operators
                {
                    if(FilterOperators == null)
                    {
                        FilterOperators = new Dictionary<FilterType, Dictionary<string, string>>();
                    }

                    // Moves past the `<query>` start tag to its first child.
                    reader.Read();
                    while(reader.MoveToContent() == XmlNodeType.Element)
                    {
                        if(!reader.IsEmptyElement && reader.LocalName.ToLower() == "text")
                        {
                            // Query text is trimmed of surrounding whitespace. Reading it moves past
                            // the element, so the Skip below is not for it.
                            this.QueryText = reader.ReadElementContentAsString().Trim();    //  QueryText
                            continue;
                        }
                        else if(!reader.IsEmptyElement && reader.LocalName.ToLower() == "filters")// Otherwise it has to be filter operators (<equals>, <notequals>)
                        {
                            // The `<filters>` element is read through a subtree reader so its
                            // children are processed without reading past its end.
                            using (XmlReader inner = reader.ReadSubtree())
                            {
                                inner.MoveToContent();
                                inner.Read();
                                while (inner.MoveToContent() == XmlNodeType.Element)
                                {
                                    if (!inner.IsEmptyElement && reader.LocalName.ToLower() == "equals")
                                    {
                                        // The operator's dictionary is created the first time one
                                        // of its elements appears.
                                        if (!FilterOperators.ContainsKey(FilterType.Equals))
                                        {
                                            FilterOperators.Add(FilterType.Equals, new Dictionary<string, string>());
                                        }

                                        // Assigned through the indexer, so a repeated field under
                                        // the same operator keeps the last value read.
                                        FilterOperators[FilterType.Equals][reader.GetAttribute("field")] = reader.ReadElementContentAsString().Trim();
                                        continue;
                                    }
                                    if (!inner.IsEmptyElement && reader.LocalName.ToLower() == "notequals")
                                    {
                                        if (!FilterOperators.ContainsKey(FilterType.NotEquals))
                                        {
                                            FilterOperators.Add(FilterType.NotEquals, new Dictionary<string, string>());
                                        }

                                        FilterOperators[FilterType.NotEquals][reader.GetAttribute("field")] = reader.ReadElementContentAsString().Trim();
                                        continue;
                                    }

                                    // Any other child of `<filters>` is skipped.
                                    inner.Skip();
                                }

                            }
                        }

                        // Moves past the filters element or any element that is neither text nor
                        // filters.
                        reader.Skip();
                    }
                }
                else    // Otherwise it should be just a querytext
                {
                    // Reads the whole element content as one string and trims it;
                    // ReadElementContentAsString throws XmlException if the element contains child
                    // elements.
                    this.QueryText = reader.ReadElementContentAsString().Trim();    //  QueryText
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Configuration is only read from XML; writing it back throws.
            throw new System.NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
    }
}
