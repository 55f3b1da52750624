/*
 * Copies the rows of one remote list from an HTTP API into a SQLite data source and keeps a local
 * table per list up to date across runs. The action object is filled from XML attributes and
 * passes itself to ActionInstance. Run fetches the list's column definition and creates a tracking
 * table, a production table and a dump table. It then pages the list's data in date windows into
 * the dump and merges the dump into the production table. The end of each covered period is stored
 * per list, so the next run only asks for activity since then, unless the row-count check forces a
 * full refetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Xml.Schema;
using Newtonsoft.Json;
using Microsoft.Data.Sqlite;
using System.Web;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Action configured by a getbalilist element; the reader settings below are only the raw
    /// attribute strings, and ListId and SqliteDatasource are checked only when an instance runs.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("getbalilist")]
    public class GetBaliListAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        // Reader settings
        public string ListId { get; set; }
        public string SqliteDatasource { get; set; }
        public string ApiUrl { get; set; }
        public string ApiKey { get; set; }
        public string ApiUsername { get; set; }
        public string ApiPassword { get; set; }

        /// <summary>
        /// A new instance is created on each call and reads this object's settings, so the settings
        /// are shared and not copied.
        /// </summary>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Attributes are read only when the current node is an element named getbalilist in
            // any letter case; otherwise every property keeps its value. Enabled defaults to true
            // when the attribute is absent, and Order and Actions are not set here.
            if ((reader.MoveToContent() == XmlNodeType.Element) &&
                (reader.LocalName.ToLower() == "getbalilist"))
            {
                Id = reader.GetAttributeValue<string>("id");
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                ListId = reader.GetAttributeValue<string>("listid");
                SqliteDatasource = reader.GetAttributeValue<string>("sqlitedatasource");
                ApiUrl = reader.GetAttributeValue<string>("url");
                ApiUsername = reader.GetAttributeValue<string>("username");
                ApiPassword = reader.GetAttributeValue<string>("password");
                ApiKey = reader.GetAttributeValue<string>("apikey");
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

        /// <summary>
        /// Holds the state of one run; Run drives the other methods, and the fields below are
        /// filled in the order Run calls them.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            /// <summary>
            /// Width of each date window in days; the whole period is split into windows of this
            /// size.
            /// </summary>
            private const int DAYS_TO_PAGE = 7;
            /// <summary>
            /// Rows requested per API call; a page shorter than this ends paging for a window.
            /// </summary>
            private const int PAGE_SIZE = 200;
            private IConfigSettings _config;
            private ITaskData _taskData;
            private GetBaliListAction _action;
            private IActionResult _result;
            /// <summary>
            /// Upper bound of the period fetched in the current pass, fixed once by
            /// InsertListDataToTable and also stored as the next lastRun.
            /// </summary>
            private string _ticket;
            private ListInfo _listInfo;
            private string _key;
            private string _toDate;
            /// <summary>
            /// True when the pass starts from the list's first date, meaning the dump will hold the
            /// whole list and production rows missing from it can be deleted.
            /// </summary>
            private bool _completeCompare;
            /// <summary>
            /// Total rows returned by the API across all pages, used in the success message and by
            /// NeedForRerun.
            /// </summary>
            private int _rowsFetched;
            private IApiConnection _apiConnection;

            public ActionInstance(IConfigSettings config, ITaskData taskData, GetBaliListAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // Any exception from the steps below, including a failed validation, becomes a
                // failed result with its message, so Run itself does not throw for these steps.
                try
                {
                    _apiConnection = _config.GetAPIConnection(true);
                    if (null == _apiConnection)
                    {
                        throw new ArgumentNullException("API Connection is null");
                    }
                    // The order matters: _listInfo must exist before SetupTables picks _key, and
                    // the tables must exist before data is inserted.
                    Validate();
                    _listInfo = GetListInfo();
                    SetupTables();
                    InsertListDataToTable();

                    if (NeedForRerun())
                    {
                        CompleteRerun();
                    }
                }
                catch (Exception ex)
                {
                    SetActionResult(string.Format("Error in task \"{0}\". Error: {1}", _action.Id, ex.Message), success: false);
                }

                // A result is set here only when no error result was recorded, so success is
                // reported only if every step completed.
                if (_result == null)
                {
                    SetActionResult(string.Format("The task id \"{0}\" was completed successfully. {1} rows were fetched.", _action.Id, _rowsFetched), success: true);
                }
                return _result;
            }

            private ListInfo GetListInfo()
            {
                // The endpoint returns an array; only its first element is used, and an empty
                // array yields null.
                List<ListInfo> result = JsonConvert.DeserializeObject<List<ListInfo>>(
                   _apiConnection.Request($"{GetBaseUrl()}api/v1.0/lists/{_action.ListId}", "application/json", "GET", "", _action.GetType(), _apiConnection.Ticket));
                return result.Count == 0 ? null : result[0];
            }

            private void SetupTables()
            {
                // Tracking table with one row per list id holding the end of the last covered
                // period.
                Query("create table if not exists List (listId text primary key, lastRun text)");
                // Workitems lists are keyed by the work item object id, all other types by the
                // instance object id; this key is the primary key of both data tables.
                _key = _listInfo.Type == "Workitems" ? "Workitem_ObjectID" : "Instance_ObjectID";
                Query(GetTableDef($"List_{_action.ListId}"));
                Query(GetTableDef($"List_{_action.ListId}_Dump"));
            }

            private string GetTableDef(string tableName)
            {
                // Only visible columns are used, sorted by DataIndex, each stored as text under
                // its quoted heading; the insert and transfer queries build the same order.
                string[] cols = _listInfo.Columns.Where(a => a.Hidden != true).OrderBy(a => a.DataIndex).Select(a => $"{QuoteIdentifier(a.Heading)} Text").ToArray();
                return $"create table if not exists [{tableName}] ({_key} text primary key, {string.Join(", ", cols)})";
            }

            private static string QuoteIdentifier(string name)
            {
                // Wraps a name in brackets and doubles any closing bracket, so a heading of a]b
                // becomes [a]]b]; null becomes an empty bracket pair.
                return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
            }

            private bool NeedForRerun()
            {
                int count = int.Parse(_apiConnection.Request($"{GetBaseUrl()}api/v1.0/lists/{_action.ListId}/count", "application/json", "GET", "", _action.GetType(), _apiConnection.Ticket));
                int tableDataCount = int.Parse(Query($"select count(*) cnt from [List_{_action.ListId}]").Rows[0]["cnt"].ToString());
                // A rerun is needed when the local table holds more rows than the API reports, for
                // example 120 against 100, or when this pass fetched nothing although the API
                // reports more rows than are stored.
                return count < tableDataCount || ((_rowsFetched == 0) && (count > tableDataCount));
            }

            private void CompleteRerun()
            {
                _rowsFetched = 0;
                // Removing the tracking row makes GetLastRun return an empty string, so the next
                // pass restarts from the list's first date with a full comparison.
                string query = "Delete from [List] where listId = @listId";
                SqliteParameter[] sqlParameters = {
                                new SqliteParameter("@listId", _action.ListId)
                            };
                Query(query, sqlParameters);
                InsertListDataToTable();
            }

            private void InsertListDataToTable()
            {
                // Captured once, so all windows of this pass end at the same moment and the loop
                // below can stop on an exact match.
                _toDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string lastRun = GetLastRun();
                _completeCompare = false;
                // With no stored lastRun the whole history is fetched from the first date, and
                // only then is the comparison that deletes vanished rows enabled.
                if (string.IsNullOrEmpty(lastRun))
                {
                    lastRun = GetFirstDate();
                    _completeCompare = true;
                }
                string localToDate = GetToDate(lastRun);
                // The dump is emptied before paging so it contains only this pass's rows when
                // transferred.
                ClearDumpTable();
                while (true)
                {
                    InsertListDataToTableDate(lastRun, localToDate);
                    // GetToDate never goes past _toDate, so the last window ends exactly on it;
                    // with lastRun ten days before _toDate, the first window spans seven days and
                    // the second ends on _toDate.
                    if (localToDate == _toDate)
                    {
                        break;
                    }
                    lastRun = localToDate;
                    localToDate = GetToDate(lastRun);
                }

                TransferDataToProdTable();

                // Stored only after the transfer, so a failure before this point leaves the
                // previous lastRun and the same period is fetched again next time.
                string query = "insert or replace into List(listId, lastRun) values (@listId, @toDate)";
                SqliteParameter[] sqlParameters = {
                                    new SqliteParameter("@listId", _action.ListId),
                                    new SqliteParameter("@toDate", _toDate)
                                };
                Query(query, sqlParameters);
            }

            private string GetLastRun()
            {
                string query = "select lastRun from List where listId = @listId";
                SqliteParameter[] sqlParameters = {
                                    new SqliteParameter("@listId", _action.ListId)
                                };
                var queryResult = Query(query, sqlParameters);
                // Anything other than exactly one row counts as no previous run.
                if (queryResult.Rows.Count != 1)
                {
                    return "";
                }
                return queryResult.Rows[0]["lastRun"].ToString();
            }

            private string GetFirstDate()
            {
                // Asks for a single row sorted by Instance_StartDate and reads the work item
                // created date or the instance start date depending on _key.
                List<dynamic> firstRowResult = JsonConvert.DeserializeObject<List<dynamic>>(
                     _apiConnection.Request($"{GetBaseUrl()}api/v1.0/lists/{_action.ListId}/data?take=1&sortkey=Instance_StartDate", "application/json", "GET", "", _action.GetType(), _apiConnection.Ticket));

                try
                {
                    return (_key == "Workitem_ObjectID" ? firstRowResult[0]["Workitem_Created"] : firstRowResult[0]["Instance_StartDate"]).ToString("yyyy-MM-ddTHH:mm:ssZ");
                }
                catch (Exception)
                {
                    // Any failure, such as an empty result or a missing or non-date field, falls
                    // back to a fixed early timestamp.
                    return "2000-01-01T00:00:00Z";
                }
            }

            private string GetToDate(string fromDate)
            {
                // Both values are parsed and converted to UTC, and the earlier of fromDate plus
                // DAYS_TO_PAGE and _toDate is returned in the same format.
                DateTime calcDate = DateTime.Parse(fromDate);
                calcDate = calcDate.ToUniversalTime();
                calcDate = calcDate.AddDays(DAYS_TO_PAGE);
                long ticksToDate = calcDate.Ticks;
                calcDate = DateTime.Parse(_toDate);
                calcDate = calcDate.ToUniversalTime();
                calcDate = new DateTime(Math.Min(ticksToDate, calcDate.Ticks));
                return calcDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
            }

            private void InsertListDataToTableDate(string fromDate, string toDate)
            {
                int skip = 0;
                int take = PAGE_SIZE;
                List<dynamic> listData;
                // Pages through one window; the skip advances by the page size after each call,
                // and a page of exactly PAGE_SIZE rows triggers one more request, which may return
                // none.
                do
                {
                    listData = GetListData(fromDate, toDate, skip, take);
                    _rowsFetched += listData.Count;
                    skip += take;
                    InsertListDataToDumpTable(listData);
                } while (listData.Count >= PAGE_SIZE);
            }

            private List<dynamic> GetListData(string fromDate, string toDate, int skip, int take)
            {
                return JsonConvert.DeserializeObject<List<dynamic>>(
                     _apiConnection.Request($"{GetBaseUrl()}api/v1.0/lists/{_action.ListId}/data?skip={skip}&take={take}&fromActivityDate={fromDate}&toActivityDate={toDate}", "application/json", "GET", "", _action.GetType(), _apiConnection.Ticket));
            }

            private Uri GetBaseUrl()
            {
                return new Uri(new Uri(_action.ApiUrl).GetLeftPart(UriPartial.Authority));
            }

            private void InsertListDataToDumpTable(List<dynamic> listData)
            {
                // An empty page adds nothing, which also avoids building an insert with no value
                // rows.
                if (listData.Count == 0)
                {
                    return;
                }
                // The key comes first, followed by the visible columns in DataIndex order,
                // matching the value list built for each row.
                string[] cols = _listInfo.Columns.Where(a => a.Hidden != true).OrderBy(a => a.DataIndex).Select(a => QuoteIdentifier(a.Heading)).ToArray();
                string query = $"insert into [List_{_action.ListId}_Dump] ({_key}, {string.Join(", ", cols)}) values ";
                var sqlParameters = new List<SqliteParameter>();
                List<string> rowsData = new List<string>();
                int rowIdx = 0;
                foreach (var row in listData)
                {
                    List<string> insertData = new List<string>();
                    insertData.Add((string)row[_key].ToString());
                    foreach (var col in _listInfo.Columns.Where(a => a.Hidden != true).OrderBy(a => a.DataIndex))
                    {
                        // Values are read from the JSON by column name, while the table columns
                        // use headings; the combined status column is a complex object, and only
                        // its StatusWord is stored.
                        if (col.Datatype == "complex" && col.Name == "Instance_CombinedStatus")
                        {
                            insertData.Add((string)row[col.Name].StatusWord.ToString());
                        }
                        else
                        {
                            insertData.Add((string)row[col.Name].ToString());
                        }
                    }

                    // Each value is a parameter of its own, @r<row>c<column>.
                    var names = insertData.Select((value, i) => $"@r{rowIdx}c{i}").ToList();
                    // For example, the third value of the second row is named @r1c2, so names stay
                    // unique across the whole multi-row insert.
                    rowsData.Add("(" + string.Join(", ", names) + ")");
                    sqlParameters.AddRange(names.Select((name, i) => new SqliteParameter(name, insertData[i])));
                    rowIdx++;
                }
                query += string.Join(", ", rowsData);
                Query(query, sqlParameters.ToArray());
            }

            private void TransferDataToProdTable()
            {
                // Rows with a key already in production are replaced, and new keys are added.
                InsertAndUpdate();
                if (_completeCompare)
                {
                    // Deletion runs only after a full-history pass; after an incremental pass the
                    // dump holds only recent activity, and deleting by it would remove unchanged
                    // rows.
                    DeleteRemovedRows();
                }
                ClearDumpTable();
            }

            private void InsertAndUpdate()
            {
                string cols = string.Join(", ", _listInfo.Columns.Where(a => a.Hidden != true).OrderBy(a => a.DataIndex).Select(a => QuoteIdentifier(a.Heading)).ToArray());
                string query = $"insert or replace into [List_{_action.ListId}] ({_key}, {cols}) select {_key}, {cols} from [List_{_action.ListId}_Dump]";
                Query(query);
            }

            private void DeleteRemovedRows()
            {
                // Deletes production rows whose key has no match in the dump, found with a left
                // join that keeps only unmatched rows.
                string query = $"delete from [List_{_action.ListId}] where [{_key}] in (select p.[{_key}] from [List_{_action.ListId}] p left outer join [List_{_action.ListId}_Dump] d on p.[{_key}] = d.[{_key}] where d.[{_key}] is null)";
                Query(query);
            }

            private void ClearDumpTable()
            {
                string query = $"delete from [List_{_action.ListId}_Dump]";
                Query(query);
            }

            private void Validate()
            {
                ValidateParameter(_action.ListId, nameof(_action.ListId));
                ValidateParameter(_action.SqliteDatasource, nameof(_action.SqliteDatasource));
            }

            private void ValidateParameter(string parameter, string parameterName)
            {
                if (string.IsNullOrEmpty(parameter))
                {
                    throw new ApplicationException($"The action requires data in parameter {parameterName}");
                }
            }

            private DataTable Query(string query, SqliteParameter[] sqlParameters = null)
            {
                // All queries go through the data source named by SqliteDatasource in the
                // configuration.
                return _config.DataSources[_action.SqliteDatasource].Query(_config, query, null, sqlParameters);
            }

            private void SetActionResult(string resultText, bool success = false)
            {
                _result = new ActionResult()
                {
                    Success = success,
                    ResultText = resultText,
                    Data = null
                };
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }
    }
}
