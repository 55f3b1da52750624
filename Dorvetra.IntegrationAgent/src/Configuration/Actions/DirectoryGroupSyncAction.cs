/*
 * Reads a directory group sync step from XML configuration and, when run, mirrors the group
 * hierarchy from an earlier directory query into a domain's groups through the web API. ReadXml
 * fills the settings and field mappings, and GetInstance wraps them in an ActionInstance. Its Run
 * takes the query's DataTable from the task's earlier action results, pages through every existing
 * remote group, and builds two trees: the remote one by parent id and the directory one by group
 * membership. Missing or changed groups are posted under the group whose security id matches
 * SyncFolderSecurityId. Remote groups of the same origin that are gone from the directory are then
 * deleted leaf first, unless the share to delete passes DeleteThreshold, and with Debug set no
 * write requests are sent and the report only describes the intended changes.
 */
using Dorvetra.IntegrationAgent.Configuration.Actions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Settings for one group sync step, filled by ReadXml from a directorygroupsync element;
    /// GetInstance hands this same object to each ActionInstance, which reads the settings but
    /// keeps its own copy of Delete.
    /// </summary>
    [XmlRoot("directorygroupsync")]
    public class DirectoryGroupSyncAction : IAction, IOrderedConfigItem, IXmlSerializable
    {

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>The order.</value>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [enabled]. If the configuration is not enabled,
        /// JalneRex will skip this configurationAction when processing the task
        /// </summary>
        /// <value><c>true</c> if [enabled]; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets/Sets the query to be executed 
        /// </summary>
        /// <value>The query.</value>
        public string QueryId { get; set; }

        /// <summary>
        /// Gets or sets the origin.
        /// </summary>
        /// <value>The origin.</value>
        public string Origin { get; set; }

        /// <summary>
        /// Gets or sets the debug.
        /// </summary>
        /// <value>The debug.</value>
        public bool Debug { get; set; }

        /// <summary>
        /// Gets or sets if delete enabled.
        /// </summary>
        /// <value>The Delete.</value>
        public bool Delete { get; set; }

        /// <summary>
        /// Gets or sets if delete threshold.
        /// </summary>
        /// <value>The DeleteThreshold.</value>
        public int DeleteThreshold { get; set; }
        /// <summary>
        /// Gets or sets additional actions.
        /// </summary>
        /// <value>The Actions.</value>
        public OrderedConfigCollection<IAction> Actions { get; set; }
        /// <summary>
        /// Field list
        /// </summary>
        /// <value>The fields.</value>
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>
        /// Space Domain Id
        /// </summary>
        /// <value>The DomainId.</value>
        public string DomainId { get; set; }

        /// <summary>
        /// Security id of the group the synced groups are placed under
        /// </summary>
        /// <value>The SyncFolderSecurityId.</value>
        public string SyncFolderSecurityId { get; set; }
        /// <summary>
        /// Method for getting the action
        /// </summary>
        /// <param name="configSettings"></param>
        /// <param name="taskData"></param>
        /// <returns></returns>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            // Each call makes a fresh instance, so per-run state such as the fetched remote tree
            // and the delete flag starts over.
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Reads the attributes of the directorygroupsync element and then its field children; an
        /// empty element or one with another name leaves every property as it was except Fields,
        /// which is created if null. Missing attributes get defaults: enabled true, debug false,
        /// delete true, deletethreshold 50. Boolean or number text that XmlConvert cannot parse
        /// makes it throw a FormatException.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Created before the early return, so Fields is never null after ReadXml, even for an
            // empty element.
            if (Fields == null)
            {
                Fields = new Dictionary<string, string>();
            }

            // Before we continue make sure we have stuff to read
            if (reader.IsEmptyElement || reader.MoveToContent() != System.Xml.XmlNodeType.Element || reader.LocalName.ToLower() != "directorygroupsync")
                return;

            Id = reader.GetAttribute("id");

            // The default is to enable the item if the value has not been set
            if (!string.IsNullOrEmpty(reader["enabled"]))
                Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
            else
                Enabled = true;

            // Unlike enabled, debug and delete, these four attributes keep any earlier value when
            // absent or empty.
            if (!string.IsNullOrEmpty(reader["queryid"]))
                QueryId = reader.GetAttribute("queryid");

            if (!string.IsNullOrEmpty(reader["domainid"]))
                DomainId = reader.GetAttribute("domainid");

            if (!string.IsNullOrEmpty(reader["syncfoldersecurityid"]))
                SyncFolderSecurityId = reader.GetAttribute("syncfoldersecurityid");

            if (!string.IsNullOrEmpty(reader["origin"]))
                Origin = reader.GetAttribute("origin");

            if (!string.IsNullOrEmpty(reader["debug"]))
                Debug = XmlConvert.ToBoolean(reader.GetAttribute("debug"));
            else
                Debug = false;


            if (!string.IsNullOrEmpty(reader["delete"]))
                Delete = XmlConvert.ToBoolean(reader.GetAttribute("delete"));
            else
                Delete = true;


            // ToInt16 limits the attribute to the Int16 range; larger text throws
            // OverflowException before the clamping below runs.
            if (!string.IsNullOrEmpty(reader["deletethreshold"]))
                DeleteThreshold = XmlConvert.ToInt16(reader.GetAttribute("deletethreshold"));
            else
                DeleteThreshold = 50;

            // exceed 100 will switch of delete group cycle
            if (DeleteThreshold > 100)
                DeleteThreshold = 101;

            // Run compares the truncated percent of missing origin groups, which cannot exceed
            // 100, so the clamp to 101 means the threshold never cancels deletion; 0 cancels it
            // once that truncated percent reaches 1.
            if (DeleteThreshold < 0)
                DeleteThreshold = 0;
            #region

            // Steps past the start tag into the element's content, after all attributes have been
            // read.
            reader.Read();

            // Read all the other business, the known as well as unknowns - the program will just ignore unknown elements
            while (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
            {
                // Empty field elements and any other child elements fall through to Skip; a
                // repeated field name overwrites the earlier value.
                if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "field")
                {
                    Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    // ReadElementContentAsString has already moved the reader past the field's end
                    // tag, so falling through to Skip here would drop the next sibling.
                    continue;
                }

                // Skips the whole subtree of an unknown or empty element, leaving the reader on
                // the next node.
                reader.Skip();
            }

            #endregion
        }

        /// <summary>
        /// Only reading from XML is implemented; writing this element throws.
        /// </summary>
        public void WriteXml(XmlWriter writer) {
            throw new NotSupportedException();
        }
        /// <summary>
        /// No schema is supplied, as IXmlSerializable allows.
        /// </summary>
        public XmlSchema GetSchema() => null;

        /// <summary>
        /// Per-run worker for one sync: Run drives the helpers below, which share the API settings,
        /// the action's settings and the run's delete flag through these fields.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private DirectoryGroupSyncAction _action;
            /// <summary>
            /// Remote groups arranged as a tree from the top-level groups with parent id 0; Run
            /// fills it and searches it for the sync root.
            /// </summary>
            private List<SpaceGroup> spaceGroups = new List<SpaceGroup>();
            /// <summary>
            /// Copy of the configured Delete flag, so cancelling deletion in one run leaves the
            /// shared configuration object unchanged.
            /// </summary>
            private bool _delete;

            /// <summary>
            /// Page size for reading remote groups; GetSpaceGroups requests pages of this many
            /// until one comes back empty.
            /// </summary>
            private const int GROUPS_TAKE = 1000;

            public ActionInstance(IConfigSettings config, ITaskData taskData, DirectoryGroupSyncAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
                _delete = action.Delete;
            }

            /// <summary>
            /// Returns failure only when no earlier action stored a result under QueryId. Otherwise
            /// it reports success with a text log of the adds, updates, deletes, simulations or
            /// warnings, even when no sync root was found.
            /// </summary>
            public IActionResult Run()
            {
                if (_taskData.ActionResults.ContainsKey(_action.QueryId))
                {
                    // The earlier query's Data is passed on as the DataTable of directory rows
                    // that GetDirectoryGroups reads.
                    var ldapGroups = _taskData.ActionResults[_action.QueryId].Data;
                    var apiConnection = _config.GetAPIConnection(true);
                    // Flat list of every remote group in the domain, across all pages.
                    var spaceGroupList = GetSpaceGroups(apiConnection);
                    var activeOriginGroupsCount = 0;       
                    // Denominator of the delete percentage below: remote groups whose Origin
                    // matches this action's Origin.
                    activeOriginGroupsCount = spaceGroupList.Count(g => g.Origin == _action.Origin);
                    // Building the tree sets Children on the same objects held in spaceGroupList,
                    // so both views share one set of group objects.
                    spaceGroups = GetSpaceGroups(spaceGroupList, 0);
                    // Keyed by distinguished name; this dictionary stays whole because the tree is
                    // built from a copy, and the delete step relies on that.
                    var overallDirectoryGroups = GetDirectoryGroups(ldapGroups, _action.Fields);
                    var groupTree = new List<SpaceGroup>();
                    if (overallDirectoryGroups.Count() > 0)
                    {
                        groupTree = GetDirectoryGroupTree(overallDirectoryGroups);
                    }
                    // Null when no remote group carries SyncFolderSecurityId; AddAndUpdateGroups
                    // then only reports that no sync root was found.
                    var syncRoot = GetSyncRoot(spaceGroups, _action.SyncFolderSecurityId);
                    // Any path in ApiUrl is dropped; only its scheme, host and port are kept
                    // before the versioned groups path for DomainId.
                    var groupSyncUrl = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + "/api/v1.1/domains/" + _action.DomainId + "/groups";
                    var allResponses = new StringBuilder();
                    if (_delete)
                    {
                        var numberOfMissingLdapGroup = 0;
                        // A remote origin group counts as missing when no directory group has its
                        // OriginKey.
                        foreach (var spaceGroup in spaceGroupList.Where(g => g.Origin == _action.Origin))
                        {
                            if (overallDirectoryGroups.Values
                                .Count(ldapGroup => ldapGroup.OriginKey == spaceGroup.OriginKey) == 0)
                                numberOfMissingLdapGroup++;

                        }
                        // Example: 40 origin groups with 12 missing gives 30, which stays under a
                        // threshold of 50; 25 missing gives 62.5, truncated to 62, which cancels.
                        // Missing groups are a subset of the counted ones, so the divisor is
                        // nonzero whenever the division happens.
                        var deletePercentage = numberOfMissingLdapGroup == 0 ? 0 : ((float)numberOfMissingLdapGroup / (float)activeOriginGroupsCount) * 100;
                        if ((int)deletePercentage > _action.DeleteThreshold)
                        {
                            // The cancel holds for this run only; DeleteGroups reads it to skip
                            // deleting.
                            _delete = false;
                            allResponses.Append($"WARNING! Delete of groups cancelled. Threshold of group delete {_action.DeleteThreshold}%, intended delete level {(int)deletePercentage}%{Environment.NewLine}");
                        }
                    }
                    // With no directory groups neither adds nor deletes run, so an empty query
                    // result does not remove remote groups.
                    if (groupTree.Count() > 0)
                    {
                        // The sync root is passed twice: as the parent for top-level directory
                        // groups, and as the subtree in which existing groups are looked up.
                        allResponses.Append(AddAndUpdateGroups(apiConnection, groupSyncUrl, syncRoot, groupTree, syncRoot));
                        // Deletion runs after adds and updates and gets the flat origin-filtered
                        // list rather than the tree; it returns an empty log when _delete is
                        // false.
                        allResponses.Append(DeleteGroups(apiConnection, groupSyncUrl, spaceGroupList.Where(a => a.Origin == _action.Origin).ToList(), overallDirectoryGroups));
                    }
                    else
                    {
                        allResponses.Append($"No LDAP groups found.{Environment.NewLine}");
                    }

                    return new ActionResult
                    {
                        Success = true,
                        ResultText = allResponses.ToString(),
                        Data = null
                    };
                }

                return new ActionResult
                {
                    Success = false,
                    ResultText = $"The query \"{_action.QueryId}\" could not be found",
                    Data = null
                };
            }

            /// <summary>
            /// Example with 2300 groups: requests at skip 0, 1000 and 2000 return 1000, 1000 and
            /// 300 rows, and a fourth request at skip 3000 returns none and ends the loop.
            /// </summary>
            private List<SpaceGroup> GetSpaceGroups(IApiConnection apiConnection)
            {
                var skip = 0;
                var take = GROUPS_TAKE;
                var iteration = 1;
                var spaceGroupList = new List<SpaceGroup>();
                while (true)
                {
                    var pagedGroups = GetSpaceGroupsPaged(apiConnection, skip, take);
                    if (pagedGroups == null || pagedGroups.Count == 0)
                        break;

                    foreach (var pagedGroup in pagedGroups)
                    {
                        spaceGroupList.Add(new SpaceGroup
                        {
                            Id = pagedGroup.Id,
                            SecurityId = pagedGroup.SecurityId,
                            ParentId = pagedGroup.ParentId,
                            Name = pagedGroup.Name,
                            Key = pagedGroup.Key,
                            Origin = pagedGroup.Origin,
                            OriginKey = pagedGroup.OriginKey
                        });
                    }
                    skip = take * iteration;
                    iteration++;
                }
                return spaceGroupList;
            }


            /// <summary>
            /// Sends a GET with an empty body for one page, with skip and take in the query string,
            /// and returns the entries of the parsed Data.
            /// </summary>
            private List<DomainGroupsGetResult> GetSpaceGroupsPaged(IApiConnection apiConnection, int skip, int take)
            {
                var apiResult = JsonConvert.DeserializeObject<ApiResult<DomainGroupsGetResult>>(apiConnection.Request(new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + string.Format("/api/v1.1/domains/{0}/groups?skip={1}&take={2}", _action.DomainId, skip, take), "text/xml", "GET", "", _action.GetType(), apiConnection.Ticket));
                return apiResult.Data.ToList();
            }

            /// <summary>
            /// Handles one level of the directory tree under syncRoot, then recurses into each
            /// group's children with that group's remote counterpart as the new parent. Groups are
            /// matched by OriginKey anywhere under rootGroup, so a group moved in the directory is
            /// updated to its new parent rather than added again. Returns the log for this level
            /// and every level below.
            /// </summary>
            private StringBuilder AddAndUpdateGroups(IApiConnection apiConnection, string groupSyncUrl, SpaceGroup syncRoot, List<SpaceGroup> groups_localSource, SpaceGroup rootGroup)
            {
                var allResponses = new StringBuilder();
                if (syncRoot == null)
                {
                    allResponses.Append("No sync root found.");
                    return allResponses;
                }

                foreach (var localGroup in groups_localSource)
                {
                    // Find the corresponding group to  the current directory root group if it exists
                    var remoteGroup = FindGroup(localGroup.OriginKey, rootGroup);

                    var isNewGroup = false;
                    var isChangedGroup = false;
                    var message = String.Empty;
                    // If no group was found, the group is new and must be added
                    if (remoteGroup == null)
                    {
                        isNewGroup = true;
                        // The blank group's Id must be filled in from the POST result before this
                        // group's children are processed.
                        remoteGroup = new SpaceGroup();
                    }
                    else
                    {
                        //If there is a remote group, check the attributes for changes
                        if (localGroup.Name != remoteGroup.Name)
                        {
                            isChangedGroup = true;
                            message = "Name changed {\"old\": \"" + remoteGroup.Name + "\", new: \"" + localGroup.Name + "\"}. ";

                        }
                        // Compares with this level's parent: syncRoot for top-level groups, and
                        // the remote counterpart of the directory parent below that.
                        if (syncRoot.Id != remoteGroup.ParentId)
                        {
                            isChangedGroup = true;
                            message += $"Parent changed {{\"old\": \"{remoteGroup.ParentId}\", \"new\": \"{syncRoot.Id}\"}}.";
                        }
                    }

                    // If the group is either a new or an update, create a Space GroupObject and add/update it
                    if (isNewGroup || isChangedGroup)
                    {
                        // Key is set to the name; Id is the existing remote id for updates and the
                        // blank group's id for new groups.
                        var group = new DomainGroupsPostObject.Group
                        {
                            Id = remoteGroup.Id,
                            Key = localGroup.Name,
                            Name = localGroup.Name,
                            ParentId = syncRoot.Id.ToString(),
                            Origin = _action.Origin,
                            OriginKey = localGroup.OriginKey
                        };

                        // Debug only writes a report; new groups then keep the blank Id, so their
                        // children are neither simulated nor sent.
                        if (_action.Debug)
                        {
                            if (isNewGroup)
                            {
                                allResponses.Append($"Simulating ADD of group: {{\"Name\": \"{localGroup.Name}\", \"OriginKey\": \"{localGroup.OriginKey}\"}}.{Environment.NewLine}");

                            }
                            else if (isChangedGroup)
                            {
                                allResponses.Append($"Simulating UPDATE of group: " +
                                    $"{{\"Name\": \"{localGroup.Name}\", \"OriginKey\": \"{localGroup.OriginKey}\", \"SecurityId\": \"{remoteGroup.SecurityId}\", \"Id\": \"{remoteGroup.Id}\"}}. {message}{Environment.NewLine}");
                            }
                        }
                        else
                        {
                            var serializedObject = new DomainGroupsPostObject
                            {
                                Origin = _action.Origin,
                                Groups = new[] { group }
                            };
                            var requestedObject = JsonConvert.SerializeObject(serializedObject);

                            // One POST per group with a one-element Groups array; the first
                            // returned group supplies the id used as the parent for its children.
                            var apiResults = JsonConvert.DeserializeObject<DomainGroupsPostResult>(apiConnection.Request(groupSyncUrl, "application/json", "POST", requestedObject, _action.GetType(), apiConnection.Ticket));
                            var groupResult = apiResults.Groups.FirstOrDefault();
                            if (groupResult != null)
                                remoteGroup.Id = groupResult.Id; // Add the group id for continueing child processing

                            if (isNewGroup)
                            {
                                allResponses.Append($"ADD of group: {{\"Name\": \"{localGroup.Name}\", \"OriginKey\": \"{localGroup.OriginKey}\", \"Id\": \"{remoteGroup.Id}\"}}.{Environment.NewLine}");
                            }
                            else
                            {
                                allResponses.Append($"UPDATE of group: " +
                                    $"{{\"Name\": \"{localGroup.Name}\", \"OriginKey\": \"{localGroup.OriginKey}\", \"SecurityId\": \"{remoteGroup.SecurityId}\", \"Id\": \"{remoteGroup.Id}\"}}. {message}{Environment.NewLine}");
                            }
                        }
                    }

                    // Only process child groups if the parent group could be updated/added
                    if (remoteGroup.Id != 0)
                    {
                        // rootGroup is passed unchanged, so every lookup at every depth searches
                        // the whole synced subtree.
                        allResponses.Append(AddAndUpdateGroups(apiConnection, groupSyncUrl, remoteGroup, localGroup.Children, rootGroup));
                    }

                }
                return allResponses;
            }

            /// <summary>
            /// Depth-first search of rootGroup's descendants, not rootGroup itself, for a matching
            /// OriginKey; returns null when none matches. A child's subtree is searched only while
            /// nothing has been found yet.
            /// </summary>
            private SpaceGroup FindGroup(string originKey, SpaceGroup rootGroup)
            {
                SpaceGroup returnGroup = null;

                foreach (var group in rootGroup.Children)
                {
                    // Check to see if the group origin id  is a match
                    if (group.OriginKey == originKey)
                    {
                        returnGroup = group;
                        break;
                    }

                    // If child groups exists, check all the child groups to see if there is a parent
                    if (group.Children.Count > 0 && returnGroup == null)
                    {
                        returnGroup = FindGroup(originKey, group);
                    }
                }
                return returnGroup;
            }

            /// <summary>
            /// Pre-order depth-first search of the remote tree for the given security id; the first
            /// match wins, and null means none matched.
            /// </summary>
            private SpaceGroup GetSyncRoot(List<SpaceGroup> spaceGroups, string securityId)
            {
                SpaceGroup returnGroup = null;
                foreach (var group in spaceGroups)
                {
                    if (group.SecurityId == securityId)
                    {
                        returnGroup = group;
                        break;
                    }
                    if (group.Children.Count > 0)
                    {
                        var childGroup = GetSyncRoot(group.Children, securityId);
                        if (childGroup != null)
                        {
                            returnGroup = childGroup;
                            break;
                        }
                    }
                }
                return returnGroup;
            }

            /// <summary>
            /// Orders the directory groups based on member relations. Root groups are returned with
            /// ordered children as collections within the root group.
            /// </summary>
            /// <param name="groups">The groups.</param>
            /// <returns>System.Collections.Generic.List&lt;SpaceGroup&gt;.</returns>
            private List<SpaceGroup> GetDirectoryGroupTree(Dictionary<string, SpaceGroup> groups)
            {
                var dictionary = new Dictionary<string, SpaceGroup>(groups); // We don't want to alter the original order
                var orderedList = new List<SpaceGroup>();

                // First we need to find the root parents
                var orderable = dictionary.Select(g => g.Value);
                // Root groups are those whose DN is in no other group's member list; groups that
                // only contain one another in a ring have no root and are left out of the tree.
                foreach (var memberDn in GetRootGroups(orderable).Select(g => g.Dn).ToList())
                {
                    // Check to see if the group even exist in our collection
                    if (dictionary.Keys.Contains(memberDn))
                    {
                        var group = dictionary[memberDn];
                        // Children are drawn from the copy, which GetDirectoryGroupChildren
                        // shrinks as it goes, so a group belonging to several parents is placed
                        // only under the first one reached.
                        var children = GetDirectoryGroupChildren(group.Members, dictionary);
                        group.Children.AddRange(children);

                        orderedList.Add(group);
                    }
                }

                return orderedList;
            }

            /// <summary>
            /// Each group's DN is searched for in every group's member list. Example: if A lists B
            /// and B lists C, only A is returned.
            /// </summary>
            private List<SpaceGroup> GetRootGroups(IEnumerable<SpaceGroup> groupList)
            {
                var returnList = new List<SpaceGroup>();
                foreach (var group in groupList)
                {
                    if (!groupList.Any(g => g.Members.Contains(group.Dn)))
                        returnList.Add(group);
                }
                return returnList;
            }

            // Recursion it is!
            private List<SpaceGroup> GetDirectoryGroupChildren(List<string> members, Dictionary<string, SpaceGroup> groups)
            {
                var returnList = new List<SpaceGroup>();
                foreach (var memberDn in members)
                {
                    // Member entries that are not DNs of groups in the dictionary, such as users,
                    // are ignored.
                    if (groups.Keys.Contains(memberDn))
                    {
                        var group = groups[memberDn];

                        // Remove the group from our collection before its children are read, so a
                        // membership cycle ends where it comes back to it
                        groups.Remove(memberDn);

                        // Add child groups to the group
                        var children = GetDirectoryGroupChildren(group.Members, groups);
                        group.Children.AddRange(children);

                        // Add it to the return list
                        returnList.Add(group);
                    }
                }
                return returnList;
            }

            /// <summary>
            /// Turns query rows into groups keyed by DN, taking only rows whose objectClass text
            /// contains group. Name, originKey and dn come from the configured fields, so each must
            /// exist in Fields or the indexer throws KeyNotFoundException; a repeated DN makes Add
            /// throw.
            /// </summary>
            private Dictionary<string, SpaceGroup> GetDirectoryGroups(DataTable queryData, Dictionary<string, string> fields)
            {
                var returnDictionary = new Dictionary<string, SpaceGroup>();

                // All five columns are required, even though the mapped fields decide which values
                // are read.
                if (!CheckDataSetColumn(queryData))
                    throw new ApplicationException("Wrong columns from Directory query.");

                foreach (DataRow row in queryData.Rows)
                {
                    if (row["objectClass"].ToString().Contains("group"))
                    {
                        var group = new SpaceGroup();
                        group.Name = GetVariableOrValue(fields["name"], row);
                        group.Key = group.Name;
                        group.OriginKey = GetVariableOrValue(fields["originKey"], row);
                        group.Dn = GetVariableOrValue(fields["dn"], row);
                        // The member column holds DNs joined by semicolons; empty pieces are
                        // dropped.
                        var rowItems = row["member"].ToString().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (var rowItem in rowItems)
                        {
                            group.Members.Add(rowItem);
                        }
                        returnDictionary.Add(group.Dn, group);
                    }
                }
                return returnDictionary;
            }

            /// <summary>
            /// A value with exactly two dollar signs names a column, with every dollar sign
            /// removed: $distinguishedName$ reads that column from the row. Any other value is used
            /// literally, so a name field of Staff gives every group that name.
            /// </summary>
            private string GetVariableOrValue(string value, DataRow row)
            {
                var returnValue = value;
                if (value.Count(c => c == '$') == 2)
                    returnValue = row[value.Replace("$", "")].ToString();

                return returnValue;
            }

            private bool CheckDataSetColumn(DataTable queryData)
            {
                return queryData.Columns.Contains("name") && queryData.Columns.Contains("objectClass") &&
                       queryData.Columns.Contains("member") && queryData.Columns.Contains("objectGUID") &&
                       queryData.Columns.Contains("distinguishedName");
            }

            /// <summary>
            /// Builds the remote tree recursively: returns the groups whose ParentId equals
            /// parentId and fills each one's Children, replacing any earlier list. Groups whose
            /// parent is not in the list cannot be reached from id 0.
            /// </summary>
            private List<SpaceGroup> GetSpaceGroups(List<SpaceGroup> groups, long parentId)
            {
                var returnList = new List<SpaceGroup>();

                returnList.AddRange(groups.Where(g => g.ParentId == parentId).ToList());


                foreach (var group in returnList)
                {
                    group.Children = GetSpaceGroups(groups, group.Id);
                }
                return returnList;
            }

            /// <summary>
            /// Candidates are remote origin groups whose OriginKey is neither a DN key nor the
            /// OriginKey of any directory group; DeleteLeafGroups removes them leaf first.
            /// </summary>
            private StringBuilder DeleteGroups(IApiConnection apiConnection, string groupSyncUrl, List<SpaceGroup> spaceGroups, Dictionary<string, SpaceGroup> localGroups)
            {
                if (!_delete)
                    return new StringBuilder();
                var groupsToDelete = new List<SpaceGroup>();
                foreach (var spaceGroup in spaceGroups)
                {
                    if (!localGroups.ContainsKey(spaceGroup.OriginKey) && !localGroups.Values.Any(a => a.OriginKey == spaceGroup.OriginKey))
                    {
                        groupsToDelete.Add(spaceGroup);
                    }
                }
                var leafGroups = GetLeafGroups(groupsToDelete);
                return DeleteLeafGroups(apiConnection, groupSyncUrl, leafGroups, groupsToDelete);
            }

            /// <summary>
            /// Deletes one layer per call, then recurses with the next layer until no leaves
            /// remain. Example: if C is in B and B is in A, and all three are missing, the calls
            /// delete C, then B, then A, and a fourth call finds no leaves and stops. Groups that
            /// fail are still taken off the candidate list, so their parents come up in the next
            /// layer.
            /// </summary>
            private StringBuilder DeleteLeafGroups(IApiConnection apiConnection, string groupSyncUrl, List<SpaceGroup> leafGroups, List<SpaceGroup> groupsToDelete)
            {
                var responses = new StringBuilder();
                if (leafGroups.Count() == 0)
                    return responses;
                var deleteGroups = leafGroups.Select(dg => new DomainGroupsDeleteRequest.Group
                {
                    Id = dg.Id
                }).ToList();

                if (_action.Debug)
                {
                    leafGroups.ForEach(a => responses.Append($"Simulating DELETE of group: {{\"Name\": \"{a.Name}\", \"OriginKey\": \"{a.OriginKey}\", \"SecurityId\": \"{a.SecurityId}\", \"Id\": \"{a.Id}\"}}.{Environment.NewLine}"));
                }
                else
                {
                    // All leaves of a layer go in one DELETE request; each returned entry is
                    // matched to its leaf by Id and logged by its status.
                    var requestedObject = JsonConvert.SerializeObject(new DomainGroupsDeleteRequest() { Origin = _action.Origin, Groups = deleteGroups });
                    var apiResults = JsonConvert.DeserializeObject<DomainGroupsDeleteResult>(apiConnection.Request(groupSyncUrl, "application/json", "DELETE", requestedObject, _action.GetType(), apiConnection.Ticket));
                    foreach (var group in apiResults.Groups)
                    {
                        var elementDeleteGroup = leafGroups.First(a => a.Id == group.Id);
                        if (group.Status == "deleted")
                        {
                            responses.Append($"DELETE of group: {{\"Name\": \"{elementDeleteGroup.Name}\", \"OriginKey\": \"{elementDeleteGroup.OriginKey}\", \"SecurityId\": \"{elementDeleteGroup.SecurityId}\", \"Id\": \"{elementDeleteGroup.Id}\"}}.{Environment.NewLine}");
                        }
                        if (group.Status == "error")
                        {
                            responses.Append($"ERROR in DELETE of group: {{\"Name\": \"{elementDeleteGroup.Name}\", \"OriginKey\": \"{elementDeleteGroup.OriginKey}\", \"SecurityId\": \"{elementDeleteGroup.SecurityId}\", \"Id\": \"{elementDeleteGroup.Id}\"}}. Reason: {group.Error}{Environment.NewLine}");
                        }

                    }
                }
                // GetLeafGroups has already removed this layer from groupsToDelete, so the next
                // leaves are the parents of the groups just handled.
                var newLeafGroups = GetLeafGroups(groupsToDelete);
                responses.Append(DeleteLeafGroups(apiConnection, groupSyncUrl, newLeafGroups, groupsToDelete));
                return responses;
            }

            /// <summary>
            /// A leaf is a candidate that is the parent of no other candidate; children that stay
            /// in the directory do not count. The leaves found are removed from the passed list,
            /// which is how DeleteLeafGroups makes progress.
            /// </summary>
            private static List<SpaceGroup> GetLeafGroups(List<SpaceGroup> groupsToDelete)
            {
                var leafGroups = new List<SpaceGroup>();
                foreach (var group in groupsToDelete)
                {
                    if (!groupsToDelete.Any(a => a.ParentId == group.Id))
                        leafGroups.Add(group);
                }
                leafGroups.ForEach(a => groupsToDelete.Remove(a));
                return leafGroups;
            }
            /// <summary>
            /// Always null; Run returns its result directly.
            /// </summary>
            public IActionResult Result => null;
        }
    }
}
