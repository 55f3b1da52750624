/*
 * Narrows the table produced by an earlier action, using equality conditions on its columns,
 * matching against a cache, or both. ReadXml collects each equals child into Operators, keyed by
 * field. Run finds the earlier result by QueryId in the task data and splits the operators into
 * literal conditions and $cacheid.column$ references. It applies the literal ones with
 * DataTable.Select, then passes the narrowed table, the cache and the column map to
 * CacheManager.Filter. When the action Id starts with test_ or debug_, the result set is also
 * written to an XML file.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("filter")]
    public class FilterAction : IAction
    {
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            FilterAction _action;
            IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, FilterAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                if (!string.IsNullOrEmpty(_action.QueryId))
                {
                    var query = _taskData.ActionResults[_action.QueryId].Data;

                    // An empty source table returns at once, before any operator is checked. Bad
                    // field names or cache references therefore go unreported, and the result
                    // carries the original table rather than a filtered one.
                    if (query.Rows.Count == 0)
                    {
                        _result = new ActionResult
                        {
                            Success = true,
                            ResultText = String.Format("Filtered query \"{0}\" successfully. The filter returned {1} rows.", _action.QueryId, query.Rows.Count),
                            Data = query,
                        };
                        return _result;
                    }
                    // With no cacheid, no cache is fetched. Any operator whose value holds two or
                    // more $ signs then falls through both branches below and adds no condition.
                    var cache = _action.CacheId == null ? null : CacheManager.GetCache(_action.CacheId);
                    var operators = new Dictionary<string, string>();
                    var cache_columns = new Dictionary<string, string>();

                    foreach (var op in _action.Operators)
                    {
                        string field = op.Key;
                        string value = op.Value;

                        // Each operator's field must be a column of the source table. This is
                        // checked before its value is examined.
                        if (!query.Columns.Contains(field))
                        {
                            return new ActionResult
                            {
                                Success = false,
                                ResultText = String.Format("The filter \"{0}\" equals operator contains a field \"{1}\" that doesn't exist.", _action.QueryId, field),
                                Data = null
                            };
                        }

                        // Fewer than two $ signs means a literal condition. Its value goes into
                        // the Select expression exactly as written, so string values need their
                        // own quotes, e.g. 'NL'.
                        if (value.Count(c => c == '$') < 2)
                        {
                            operators.Add(field, value);
                        }
                        else if (cache != null)
                        {
                            // The cache column is the text between the first and last $. Example:
                            // "$prices.Amount$" with CacheId prices gives "prices.Amount", which
                            // becomes "Amount" once the prefix is removed below.
                            var start = value.IndexOf("$") + 1;
                            var end = value.LastIndexOf("$");
                            var cache_col = value.Substring(start, end - start);

                            // The reference must name this action's own cache as its prefix. Any
                            // other cache id fails the action.
                            if (!cache_col.StartsWith(string.Format("{0}.", _action.CacheId)))
                            {
                                return new ActionResult
                                {
                                    Success = false,
                                    ResultText = String.Format("The filter \"{0}\" equals operator contains an illegal value \"{1}\".", _action.QueryId, value),
                                    Data = null
                                };
                            }

                            // Replace removes every occurrence of the prefix, not only the leading
                            // one.
                            cache_col = cache_col.Replace(string.Format("{0}.", _action.CacheId), "");

                            if (!cache.Columns.Contains(cache_col))
                            {
                                return new ActionResult
                                {
                                    Success = false,
                                    ResultText = String.Format("The filter \"{0}\" equals operator contains a value \"{1}\" that doesn't exist in cache.", _action.QueryId, cache_col),
                                    Data = null
                                };
                            }

                            cache_columns.Add(field, cache_col);
                        }
                    }
                    // Conditions are joined with AND. Example: operators Country='NL' and
                    // Active=true build "(Country = 'NL') AND (Active = true) AND ". The next line
                    // then cuts the trailing five characters " AND ".
                    if(operators.Count > 0)
                    {
                        var queryString = string.Join("", operators.Select(x => string.Format("({0} = {1}) AND ", x.Key, x.Value)).ToArray());
                        queryString = queryString.Substring(0, queryString.Length - 5);
                        DataRow[] matchingRows = query.Select(queryString);

                        // Clone copies only the schema. Matching rows are imported into this new
                        // table, so the earlier action's table is left unchanged.
                        var filtered = query.Clone();

                        foreach (DataRow r in matchingRows)
                        {
                            filtered.ImportRow(r);
                        }

                        query = filtered;
                    }

                    // Called even when no cache column was mapped or cache is null.
                    var resultSet = CacheManager.Filter(query, cache, cache_columns);
                    // The result table takes the cache id as its name, which is null when no
                    // cacheid was configured.
                    resultSet.TableName = _action.CacheId;
                    _result = new ActionResult
                    {
                        Success = true,
                        ResultText = String.Format("Filtered query \"{0}\" successfully. The filter returned {1} rows.", _action.QueryId, resultSet.Rows.Count),
                        Data = resultSet
                    };
                    #region Output debugging.
                    // Ids beginning with test_ or debug_, in any case, dump the result to <id>.xml
                    // in the application folder. This happens after _result has been set.
                    if (_action.Id != null && (_action.Id.ToLower().StartsWith("test_") || _action.Id.ToLower().StartsWith("debug_")))
                    {
                        resultSet.WriteXml(Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".xml"));
                    }
                    #endregion
                    return _result;
                }
                else
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = "The filter action requires a valid queryid",
                        Data = null
                    };
                }
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }


        #region IAction Members

        public string Id { get; set; }

        public int Order { get; set; }

        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion
        public string QueryId { get; set; }

        public string CacheId { get; set; }
        public Dictionary<string, string> Operators { get; set; }
        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // Operators is created once and then kept. Reading into the same instance again adds
            // new fields and replaces values for existing ones.
            if (this.Operators == null)
            {
                this.Operators = new Dictionary<string, string>();
            }

            // A self-closing filter element is not read at all, leaving Id, Enabled, QueryId and
            // CacheId at their defaults.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "filter")
            // Read the element and then move foward
            {

                Id = reader.GetAttribute("id");

                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }

                if (!string.IsNullOrEmpty(reader["cacheid"]))
                {
                    CacheId = reader.GetAttribute("cacheid");
                }

                // Moves past the start tag onto the first child, so the loop below starts at the
                // equals elements.
                reader.Read();

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // An equals element that is empty or self-closing, or any other element, is
                    // skipped.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "equals")
                    {
                        // A repeated field keeps the last value, trimmed of surrounding
                        // whitespace. A missing field attribute gives a null key, which the
                        // Dictionary indexer rejects with an exception.
                        this.Operators[reader.GetAttribute("field")] = reader.ReadElementContentAsString().Trim();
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

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
