/*
 * Reads a directoryusergroupsync element from configuration and, when run, brings the group
 * memberships of users already in a domain of the remote API in line with the groups found in a
 * directory query's results. ReadXml fills the settings and the Fields map, and GetInstance wraps
 * them in an ActionInstance bound to the config and task data. Run takes the DataTable an earlier
 * action stored under QueryId and pages through the domain's users and groups over the API. It
 * then splits the table rows into directory groups and users by objectClass and hands everything
 * to SyncUsers. SyncUsers asks userGroupsMatch whether each user's groups differ, then either
 * posts the new group list for each such user or, in debug mode, only reports what it would do.
 */
using Dorvetra.IntegrationAgent.Extensibility;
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
    /// GetInstance passes this object itself to each ActionInstance, so the instance reads these
    /// properties when it runs rather than holding copies.
    /// </summary>
    [XmlRoot("directoryusergroupsync")]
    public class DirectoryUserGroupSyncAction : IAction, IOrderedConfigItem, IXmlSerializable
    {
        /// <summary>
        /// Filled by ReadXml from named field child elements; GetDirectoryUsers looks up firstName,
        /// lastName, originKey, dn, email and localizationCode here, and each value may hold a
        /// $column$ token.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Key of an earlier action's result in the task data's ActionResults; when the key is
        /// absent, Run returns an unsuccessful result instead of throwing.
        /// </summary>
        public string QueryId { get; set; }
        public string DomainId { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// Only domain users whose Origin equals this value are synced, and the same value is sent
        /// as the Origin of every POST message.
        /// </summary>
        public string UserOrigin { get; set; }
        /// <summary>
        /// Groups with this origin count as directory-managed; any other group a user belongs to is
        /// carried over unchanged on update.
        /// </summary>
        public string GroupOrigin { get; set; }
        /// <summary>
        /// When true, missing directory groups are added to a user, but groups the directory no
        /// longer lists are never removed.
        /// </summary>
        public bool OnlyAdd { get; set; }
        /// <summary>
        /// When true, SyncUsers posts nothing and only writes the planned changes into the result
        /// text.
        /// </summary>
        public bool Debug { get; set; }
        /// <summary>
        /// This action has no nested actions, so reading this property always throws.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions => throw new NotSupportedException();
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            if (Fields == null) Fields = new Dictionary<string, string>();

            // An empty element skips this whole block, leaving every property at its default, so
            // Enabled stays false rather than taking the true default below.
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "directoryusergroupsync")
            {
                Id = reader.GetAttribute("id");

                // A missing or empty enabled attribute means the action is on.
                if (!string.IsNullOrEmpty(reader["enabled"]))
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                else
                    Enabled = true;

                if (!string.IsNullOrEmpty(reader["queryid"]))
                    QueryId = reader.GetAttribute("queryid");

                if (!string.IsNullOrEmpty(reader["domainid"]))
                    DomainId = reader.GetAttribute("domainid");

                // origin sets both origins first; userorigin and grouporigin are read afterwards,
                // so either one overrides the shared value whatever the attribute order in the
                // XML.
                if (!string.IsNullOrEmpty(reader["origin"]))
                {
                    UserOrigin = reader.GetAttribute("origin");
                    GroupOrigin = reader.GetAttribute("origin");
                }

                if (!string.IsNullOrEmpty(reader["userorigin"]))
                    UserOrigin = reader.GetAttribute("userorigin");

                if (!string.IsNullOrEmpty(reader["grouporigin"]))
                    GroupOrigin = reader.GetAttribute("grouporigin");

                if (!string.IsNullOrEmpty(reader["debug"]))
                    Debug = XmlConvert.ToBoolean(reader.GetAttribute("debug"));
                else
                    Debug = false;

                if (!string.IsNullOrEmpty(reader["onlyadd"]))
                    OnlyAdd = XmlConvert.ToBoolean(reader.GetAttribute("onlyadd"));
                else
                    OnlyAdd = false;

                // Moves past the start tag so the loop below walks the child elements.
                reader.Read();

                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // An empty field element goes to Skip like any unknown element, so it never
                    // adds a key.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "field")
                    {
                        // The indexer overwrites, so a later field with the same name replaces an
                        // earlier one; the text is trimmed before it is stored.
                        Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                        reader.Skip();
                }
            }
        }

        /// <summary>
        /// No schema is offered; ReadXml parses the element by hand.
        /// </summary>
        public XmlSchema GetSchema() => null;

        /// <summary>
        /// The action can be read from configuration but never written back.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// Runs one sync pass with the settings of the action that created it.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            /// <summary>
            /// Page size for the paged user and group GET requests.
            /// </summary>
            private const int USERS_TAKE = 1000;
            private const int GROUPS_TAKE = 1000;
            private IConfigSettings _config;
            private ITaskData _taskData;
            private DirectoryUserGroupSyncAction _action;
            public ActionInstance(IConfigSettings config, ITaskData taskData, DirectoryUserGroupSyncAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }
            public IActionResult Run()
            {
                // Nothing is fetched from the API unless the query result exists in the task data.
                if (this._taskData.ActionResults.ContainsKey(_action.QueryId))
                {
                    DataTable queryResult = this._taskData.ActionResults[_action.QueryId].Data;
                    // Users and groups are fetched from the API before the table is checked, so a
                    // bad or empty table still costs these requests before the exception below.
                    IApiConnection apiConnection = _config.GetAPIConnection(true);
                    Dictionary<string, DomainUsersGetResult> spaceUsers = GetSpaceUsers(apiConnection);
                    Dictionary<string, int> spaceAllAdGroups = GetSpaceGroups(apiConnection);

                    List<SpaceGroup> directoryGroups = new List<SpaceGroup>();
                    // GetDirectoryGroups also checks the required columns, and it runs before
                    // GetDirectoryUsers, which reads objectClass without its own check.
                    Dictionary<string, SpaceGroup> groups = GetDirectoryGroups(queryResult);
                    if (groups.Count() > 0)
                        directoryGroups = groups.Select(s => s.Value).ToList();
                    else
                        throw new ApplicationException(string.Format("No groups found from query {0}. Sync aborted.", queryResult.TableName));

                    List<DirectoryUser> directoryUsers = null;

                    List<DirectoryUser> users = GetDirectoryUsers(queryResult, _action.Fields);
                    if (users.Count() > 0)
                        directoryUsers = users;
                    else
                        throw new ApplicationException(string.Format("No users found from query {0}. Sync aborted.", queryResult.TableName));

                    var userSyncUrl = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + $"/api/v1.1/domains/{_action.DomainId}/users";
                    StringBuilder responses = SyncUsers(spaceUsers, spaceAllAdGroups, directoryUsers, directoryGroups, userSyncUrl, apiConnection);

                    // Success is reported even when no user needed a change, in which case the
                    // text is empty.
                    return new ActionResult
                    {
                        Success = true,
                        ResultText = responses.ToString(),
                        Data = null      
                    };
                }
                else
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = string.Format("The query \"{0}\" could not be found", _action.QueryId),
                        Data = null
                    };
                }
            }

            private Dictionary<string, DomainUsersGetResult> GetSpaceUsers(IApiConnection apiConnection)
            {
                var skip = 0;
                var take = USERS_TAKE;
                var page = 1;

                Dictionary<string, DomainUsersGetResult> spaceUsers = new Dictionary<string, DomainUsersGetResult>();

                while (true)
                {
                    var users = GetSpaceUsersPaged(apiConnection, skip, take);

                    // The loop stops at the first page that comes back empty. A page left empty by
                    // filtering on origin, key and disabled state gives an empty dictionary.
                    if (users == null)
                        break;

                    // The first page dictionary is used as it is; later pages are merged with Add,
                    // which throws ArgumentException if an OriginKey repeats across pages.
                    if (spaceUsers.Count == 0)
                        spaceUsers = users;
                    else
                        foreach (KeyValuePair<string, DomainUsersGetResult> u in users)
                            spaceUsers.Add(u.Key, u.Value);

                    // Offsets follow page number times page size: the second request uses skip
                    // 1000, the third skip 2000, and so on.
                    skip = take * page;

                    page++;
                }

                return spaceUsers;
            }

            private Dictionary<string, DomainUsersGetResult> GetSpaceUsersPaged(IApiConnection apiConnection, int skip, int take)
            {
                Dictionary<string, DomainUsersGetResult> users = null;

                // The request is sent with a text/xml content type and an empty body, but the
                // response is parsed as JSON.
                var spaceUsers = JsonConvert.DeserializeObject<ApiResult<DomainUsersGetResult>>(
                                    apiConnection.Request(
                                        new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + $"/api/v1.1/domains/{_action.DomainId}/usergroups?skip={skip}&take={take}",
                                        "text/xml",
                                        "GET",
                                        "",
                                        _action.GetType(),
                                        apiConnection.Ticket)
                                );

                // Returning null here ends the caller's loop. Filtering keeps users of UserOrigin
                // that have an OriginKey and are not disabled, keyed by OriginKey; two such users
                // with the same key on one page make ToDictionary throw.
                if (spaceUsers.TotalCount > 0 && spaceUsers.Data.Count > 0)
                    users = spaceUsers.Data.Where(u => u.Origin == _action.UserOrigin && !string.IsNullOrEmpty(u.OriginKey) && !u.Disabled).ToDictionary(u => u.OriginKey, u => u);

                return users;
            }

            /// <summary>
            /// Unlike users, groups are collected unfiltered across all pages and filtered once at
            /// the end, mapping OriginKey to group Id.
            /// </summary>
            private Dictionary<string, int> GetSpaceGroups(IApiConnection apiConnection)
            {
                var skip = 0;
                var take = GROUPS_TAKE;
                var page = 1;
                List<DomainGroupsGetResult> allSpaceGroups = new List<DomainGroupsGetResult>();

                while (true)
                {
                    var spaceGroups = GetSpaceGroupsPaged(apiConnection, skip, take);

                    // Paging stops at the first page with no groups at all.
                    if (spaceGroups.Count == 0)
                        break;

                    allSpaceGroups.AddRange(spaceGroups);

                    skip = take * page;

                    page++;
                }

                if (allSpaceGroups.Count == 0)
                    return new Dictionary<string, int>();

                // Only groups of GroupOrigin with an OriginKey are kept; a repeated OriginKey
                // makes ToDictionary throw ArgumentException.
                return allSpaceGroups.Where(g => g.Origin == _action.GroupOrigin && !string.IsNullOrEmpty(g.OriginKey)).ToDictionary(g => g.OriginKey, g => g.Id);
            }

            private List<DomainGroupsGetResult> GetSpaceGroupsPaged(IApiConnection apiConnection, int skip, int take)
            {
                var getResult = JsonConvert.DeserializeObject<ApiResult<DomainGroupsGetResult>>(
                                    apiConnection.Request(
                                        new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + $"/api/v1.1/domains/{_action.DomainId}/groups?skip={skip}&take={take}",
                                        "text/xml",
                                        "GET",
                                        "",
                                        _action.GetType(),
                                        apiConnection.Ticket)
                                );

                // The page is returned unfiltered; GetSpaceGroups does the filtering.
                return getResult.Data.ToList();
            }

            private List<DirectoryUser> GetDirectoryUsers(DataTable queryData, Dictionary<string, string> fields)
            {
                // Key names are matched case-sensitively, so firstname would not satisfy
                // firstName.
                if (!CheckFieldSpecification(fields))
                    throw new ApplicationException("Wrong fields specification. firstName, lastName, originKey, email and localizationCode must be specified.");

                List<DirectoryUser> directoryUsers = new List<DirectoryUser>();

                foreach (DataRow row in queryData.Rows)
                {
                    // Any row whose objectClass text does not contain the lowercase substring
                    // group is treated as a user; GetDirectoryGroups takes exactly the other rows.
                    if (!row["objectClass"].ToString().Contains("group"))
                    {
                        DirectoryUser user = new DirectoryUser();
                        // Each field value is either a literal or a $column$ expression resolved
                        // against this row.
                        user.FirstName = GetVariableOrValue(fields["firstName"], row);
                        user.LastName = GetVariableOrValue(fields["lastName"], row);
                        user.OriginKey = GetVariableOrValue(fields["originKey"], row);
                        user.Dn = GetVariableOrValue(fields["dn"], row); // Needed for finding group users.
                        user.Email = GetVariableOrValue(fields["email"], row);
                        user.LocalizationCode = GetVariableOrValue(fields["localizationCode"], row);
                        directoryUsers.Add(user);
                    }
                }

                return directoryUsers;
            }

            /// <summary>
            /// Expands a single $column$ token inside a field value using the row's column value,
            /// keeping any text before and after the token.
            /// </summary>
            private string GetVariableOrValue(string expression, DataRow row)
            {
                string result = expression;

                // Only exactly two dollar signs trigger substitution; with zero, one, or three or
                // more, the expression is returned unchanged as a literal.
                if (expression.Where(c => c == '$').Count() == 2)
                {
                    int start = expression.IndexOf("$") + 1;
                    int end = expression.LastIndexOf("$");
                    string field = expression.Substring(start, end - start);
                    // For x$sn$y, start is 2 and end is 4, so field is sn and the result is x plus
                    // the sn value plus y; a DBNull value gives an empty string, and an unknown
                    // column name makes the row indexer throw.
                    result = expression.Substring(0, start - 1) + row[field].ToString();
                    // end is always an index inside the string, so this test always passes; for
                    // $mail$ the appended tail is empty.
                    if (expression.Length > end)
                        result += expression.Substring(end + 1);
                }

                return result;
            }

            private bool CheckFieldSpecification(Dictionary<string, string> fields)
            {
                return fields.ContainsKey("firstName")
                    && fields.ContainsKey("lastName")
                    && fields.ContainsKey("originKey")
                    && fields.ContainsKey("email")
                    && fields.ContainsKey("localizationCode");
            }

            /// <summary>
            /// Builds directory groups keyed by distinguished name, each holding the member DNs
            /// listed in its row.
            /// </summary>
            private Dictionary<string, SpaceGroup> GetDirectoryGroups(DataTable queryData)
            {
                Dictionary<string, SpaceGroup> directoryGroups = new Dictionary<string, SpaceGroup>();

                // The column check covers the whole table, including the objectClass column that
                // the user rows also rely on.
                if (!CheckDataSetGroupColumns(queryData))
                    throw new ApplicationException("Wrong columns from Directory query.");

                foreach (DataRow row in queryData.Rows)
                {
                    if (row["objectClass"].ToString().Contains("group"))
                    {
                        SpaceGroup group = new SpaceGroup();
                        group.Name = row["name"].ToString();
                        group.OriginKey = row["objectGUID"].ToString();
                        group.Dn = row["distinguishedName"].ToString();
                        // The member column is a semicolon-separated list of DNs; empty entries
                        // from doubled or trailing semicolons are dropped.
                        foreach (string dn in row["member"].ToString().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                            group.Members.Add(dn);

                        // Add throws ArgumentException if two group rows share a
                        // distinguishedName.
                        directoryGroups.Add(group.Dn, group);
                    }
                }

                return directoryGroups;
            }

            private bool CheckDataSetGroupColumns(DataTable queryData)
            {
                return queryData.Columns.Contains("name")
                    && queryData.Columns.Contains("objectClass")
                    && queryData.Columns.Contains("member")
                    && queryData.Columns.Contains("objectGUID")
                    && queryData.Columns.Contains("distinguishedName");
            }

            /// <summary>
            /// Only users already in the domain are looked at. Each user gets a candidate group
            /// list from the directory, and those needing a change are posted one at a time or, in
            /// debug mode, only reported.
            /// </summary>
            private StringBuilder SyncUsers(Dictionary<string, DomainUsersGetResult> spaceUsers, Dictionary<string, int> spaceAllAdGroups, List<DirectoryUser> directoryUsers, List<SpaceGroup> directoryGroups, string userSyncUrl, IApiConnection apiConnection)
            {
                StringBuilder responses = new StringBuilder();
                List<DomainUsersPostRequest.DomainUser> usersWithNewGroups = new List<DomainUsersPostRequest.DomainUser>();

                foreach (KeyValuePair<string, DomainUsersGetResult> u in spaceUsers)
                {
                    // The OriginKey match is case-insensitive; a domain user with no directory
                    // counterpart, or with an empty DN, is left untouched.
                    var dn = GetDistinguishedName(u.Value.OriginKey, directoryUsers);
                    if (!string.IsNullOrEmpty(dn))
                    {
                        List<SpaceGroup> userDirectoryGroupMemberships = GetUserGroups(dn, directoryGroups);
                        List<SpaceGroup> spaceGroups = new List<SpaceGroup>();

                        // Directory groups with no domain group of the same OriginKey are dropped,
                        // so a user is never given a group that does not exist in the domain.
                        // Setting Id changes only the copies GetUserGroups made, not the shared
                        // directory groups.
                        foreach (SpaceGroup ug in userDirectoryGroupMemberships)
                        {
                            if (spaceAllAdGroups.ContainsKey(ug.OriginKey))
                            {
                                ug.Id = spaceAllAdGroups[ug.OriginKey];
                                spaceGroups.Add(ug);
                            }
                        }

                        List<DomainUsersPostRequest.SpaceGroup> userGroups = new List<DomainUsersPostRequest.SpaceGroup>();

                        // A false result means an update is needed, and userGroups has then been
                        // filled with the full new group list.
                        if (!this.userGroupsMatch(u.Key, u.Value.Groups, spaceAllAdGroups, spaceGroups, _action.OnlyAdd, userGroups, responses))
                        {
                            DomainUsersPostRequest.DomainUser user = new DomainUsersPostRequest.DomainUser();
                            user.OriginKey = u.Value.OriginKey;
                            user.UserId = u.Value.UserId;
                            user.FirstName = u.Value.FirstName;
                            user.LastName = u.Value.LastName;
                            user.Email = u.Value.Email;
                            // Permissions are left null, so only names, email and groups are sent
                            // with the user.
                            user.SpacePermissions = null;
                            user.Groups = userGroups;
                            usersWithNewGroups.Add(user);
                        }
                    }
                }

                // Debug output gives each user's key and the number of groups that would be sent.
                if (_action.Debug)
                {
                    usersWithNewGroups.ForEach(u => responses.Append(string.Format("Simulating user update of user: {0}. User groups:{1}\n", u.OriginKey, u.Groups.Count())));
                }
                else
                {
                    // Each user goes in its own POST, so one slow or failing response affects only
                    // that user's line in the text.
                    foreach (DomainUsersPostRequest.DomainUser user in usersWithNewGroups)
                    {
                        DomainUsersPostRequest message = new DomainUsersPostRequest();
                        message.Origin = _action.UserOrigin;
                        message.Users = new DomainUsersPostRequest.DomainUser[] { user };
                        string json = JsonConvert.SerializeObject(message);
                        DomainUsersPostResult result = JsonConvert.DeserializeObject<DomainUsersPostResult>(
                                                            apiConnection.Request(
                                                                userSyncUrl,
                                                                "application/json",
                                                                "POST",
                                                                json,
                                                                _action.GetType(),
                                                                apiConnection.Ticket)
                                                        );
                        // A line is written only when the API reports at least one update, and
                        // only for the first user in its result list.
                        if (result.Updated > 0)
                        {
                            var usersResult = result.Users.FirstOrDefault();
                            responses.Append(string.Format("User: {0}, status: {1}, message: {2}\n", usersResult.Key, usersResult.Status, usersResult.Error));
                        }
                    }
                }

                return responses;
            }

            // Copmares users space groups with directory data to see if a user update is needed
            private bool userGroupsMatch(
                string userKey,
                List<DomainUsersGetResult.SpaceGroup> spaceUserGroups,
                Dictionary<string, int> spaceAllAdGroups,
                List<SpaceGroup> directoryUserGroups,
                bool onlyAdd,
                List<DomainUsersPostRequest.SpaceGroup> userGroups,
                StringBuilder responses)
            {
                // Keep groups that don't come from AD.
                List<DomainUsersPostRequest.SpaceGroup> nonAdGroups = new List<DomainUsersPostRequest.SpaceGroup>();
                // Keep AD groups from space.
                List<DomainUsersPostRequest.SpaceGroup> spaceAdGroups = new List<DomainUsersPostRequest.SpaceGroup>();

                // Split user groups in space to AD and non AD groups.
                foreach (DomainUsersGetResult.SpaceGroup ug in spaceUserGroups)
                    if (spaceAllAdGroups.ContainsValue(ug.Id))
                        spaceAdGroups.Add(new DomainUsersPostRequest.SpaceGroup() { GroupId = ug.Id, Name = ug.Name });
                    else
                        nonAdGroups.Add(new DomainUsersPostRequest.SpaceGroup() { GroupId = ug.Id, Name = ug.Name });

                // The add-only path keeps every group the user already has and appends missing
                // directory groups, so it can never remove a membership.
                if (onlyAdd)
                {
                    // Stays false when every directory group is already on the user, which ends at
                    // return true with userGroups left empty.
                    var hasNewGroups = false;
                    // Add AD groups from directory that don't already exist in space to result.
                    foreach (SpaceGroup directoryGroup in directoryUserGroups)
                    {
                        // If AD group not in space add it.
                        if (!spaceAdGroups.Exists(g => directoryGroup.Id == g.GroupId))
                        {
                            hasNewGroups = true;
                            spaceAdGroups.Add(new DomainUsersPostRequest.SpaceGroup() { GroupId = directoryGroup.Id, Name = directoryGroup.Name });
                        }
                    }

                    // If directory AD groups not found in space AD groups, then user needs update.
                    if (hasNewGroups)
                    {
                        // Non-directory groups are kept first, followed by the user's existing
                        // directory groups plus the added ones.
                        userGroups.AddRange(nonAdGroups);
                        userGroups.AddRange(spaceAdGroups);
                        return false;
                    }
                }
                else
                {
                    // Debug show diffs
                    if (_action.Debug)
                    {
                        // These diff lines are written only in full-sync mode; the add-only path
                        // reports nothing extra in debug mode.
                        foreach (var group in spaceAdGroups)
                        {
                            if (!directoryUserGroups.Exists(g => g.Id == group.GroupId))
                            {
                                responses.Append(string.Format("Space group {0} (id:{1}) will be removed from user {2}.\n", group.Name, group.GroupId, userKey));
                            }
                        }

                        foreach (var group in directoryUserGroups)
                        {
                            if (!spaceAdGroups.Exists(g => g.GroupId == group.Id))
                            {
                                responses.Append(string.Format("Group {0} (id:{1}) will be added to user {2}.\n", group.Name, group.Id, userKey));
                            }
                        }
                    }

                    // If directory and space AD groups count don't match, then user needs update.
                    if (spaceAdGroups.Count() != directoryUserGroups.Count())
                    {
                        // A count mismatch already proves a difference. For example, domain groups
                        // {1} against directory groups {1,2} gives 1 versus 2, so the new list is
                        // the non-directory groups plus groups 1 and 2.
                        userGroups.AddRange(nonAdGroups);
                        userGroups.AddRange(directoryUserGroups.Select(g => new DomainUsersPostRequest.SpaceGroup() { GroupId = g.Id, Name = g.Name }));
                        return false;
                    }

                    // If directory AD groups not found in space AD groups, then user needs update.
                    foreach (DomainUsersPostRequest.SpaceGroup group in spaceAdGroups)
                    {
                        // With equal counts, one missing id is enough. For example, domain groups
                        // {1,2} against directory groups {2,3} both count 2, but group 1 is not
                        // found, so the list becomes the non-directory groups plus groups 2 and 3.
                        if (!directoryUserGroups.Exists(g => g.Id == group.GroupId))
                        {
                            userGroups.AddRange(nonAdGroups);
                            userGroups.AddRange(directoryUserGroups.Select(g => new DomainUsersPostRequest.SpaceGroup() { GroupId = g.Id, Name = g.Name }));
                            return false;
                        }
                    }
                }

                // Reached when no change is needed; the caller then leaves userGroups unused.
                return true;
            }

            /// <summary>
            /// Returns the DN of the first directory user whose OriginKey matches ignoring case, or
            /// null when none matches.
            /// </summary>
            private string GetDistinguishedName(string originKey, List<DirectoryUser> directoryUsers)
            {
                return directoryUsers.Where(u => u.OriginKey.ToLower() == originKey.ToLower()).Select(u => u.Dn).FirstOrDefault();
            }

            /// <summary>
            /// Returns copies holding only OriginKey and Name, so SyncUsers can set Id on them
            /// without touching the group objects shared across users.
            /// </summary>
            private List<SpaceGroup> GetUserGroups(string distinguishedName, List<SpaceGroup> directoryGroups)
            {
                return directoryGroups.Where(g => g.Members.Contains(distinguishedName)).Select(g => new SpaceGroup() { OriginKey = g.OriginKey, Name = g.Name }).ToList();
            }

            /// <summary>
            /// The result is delivered through Run's return value; this property always gives null.
            /// </summary>
            public IActionResult Result => null;
        }
    }
}
