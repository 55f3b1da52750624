/*
 * Reads an addgroupsforuser element into settings, then at run time resolves users from the rows
 * of an earlier query result and groups from the configured group list, and calls the domain REST
 * API to add each resolved group to each resolved user. ActionInstance drives the run in a fixed
 * order: Validate, user lookup, group lookup, the add pass, and, only when Remove is set, a
 * removal pass that takes the same groups away from members of the same origin who are not among
 * the resolved users. Every step shares the action's DomainId, Origin and the authority part of
 * ApiUrl. Any exception that reaches Run becomes a failed result carrying its message.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRootAttribute("addgroupsforuser")]
    public class AddGroupsForUserAction : IAction
    {

        private const int BATCH_SIZE = 100;

        public string Id { get; set; }
        public bool Enabled { get; set; }
        public int Order { get; set; }
        public string QueryId { get; set; }
        public string DomainId { get; set; }
        public string Origin { get; set; }
        public string OriginKeyColumn { get; set; }
        public bool Remove { get; set; }
        public List<string> Groups { get; set; }

        public OrderedConfigCollection<IAction> Actions
        {
            get { throw new NotImplementedException(); }
        }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Groups is created only when it is null, so a second ReadXml on the same object
            // appends to the existing list instead of replacing it.
            if (Groups == null)
            {
                Groups = new List<string>();
            }

            // A self-closing element is not parsed at all, so Id, Enabled and the other properties
            // keep their current values (Enabled stays false on a new object).
            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "addgroupsforuser")
            {
                Id = reader.GetAttributeValue<string>("id", null);
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                QueryId = reader.GetAttributeValue<string>("queryid", null);
                DomainId = reader.GetAttributeValue<string>("domainid", null);
                Origin = reader.GetAttributeValue<string>("origin", null);
                // Without the attribute, rows are looked up through a column named originKey.
                OriginKeyColumn = reader.GetAttributeValue<string>("originkeycolumn", "originKey");
                Remove = reader.GetAttributeValue<bool>("remove", false);

                // Move to next element
                reader.Read();
                // Each pass consumes one child element: a non-empty group element yields its
                // trimmed text, and anything else, including an empty group element, is skipped.
                // The loop stops at the first node that is not an element, normally the closing
                // addgroupsforuser tag.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "group")
                    {
                        Groups.Add(reader.ReadElementContentAsString().Trim());
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        #region ActionInstance
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private AddGroupsForUserAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, AddGroupsForUserAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            /// <summary>
            /// All lookups happen before any change is made, so a failure in Validate, in a group
            /// lookup, or (with Remove on) in a user lookup stops the run before any group is
            /// added.
            /// </summary>
            public IActionResult Run()
            {
                try
                {
                    // Validate parameters
                    Validate();

                    var apiConnection = _config.GetAPIConnection(true);

                    // Get valid users and groups
                    var validUsers = GetValidUsers(apiConnection);
                    var validGroups = GetValidGroups(apiConnection);

                    // Add groups to users
                    var addChanges = AddGroupsToUsers(apiConnection, validUsers, validGroups);

                    // Remove groups from users if Remove is true
                    var removeChanges = new UserChanges();
                    // Removal uses the same resolved users and groups as the add step; a user
                    // whose lookup failed has already failed the run.
                    if (_action.Remove)
                    {
                        removeChanges = RemoveGroupsFromUsers(apiConnection, validUsers, validGroups);
                    }

                    // The counts come from the UserChanges tallies; with Remove off, both removal
                    // figures stay 0.
                    _result = new ActionResult
                    {
                        Success = true,
                        ResultText = $"The task \"{_action.Id}\" added {addChanges.Groups} groups to {addChanges.Users} users. Removed {removeChanges.Groups} groups from {removeChanges.Users} users.",
                        Data = null
                    };
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, and the failed result carries no data.
                    _result = new ActionResult
                    {
                        Success = false,
                        ResultText = ex.Message,
                        Data = null
                    };
                }

                return _result;
            }

            /// <summary>
            /// The checks stop at the first failure, in this order: QueryId must be set, must have
            /// a result, that result must hold a table, and the table must contain OriginKeyColumn;
            /// DomainId and Origin are checked last.
            /// </summary>
            private void Validate()
            {
                ValidateParameter(_action.QueryId, "QueryId");
                if (!_taskData.ActionResults.ContainsKey(_action.QueryId))
                {
                    throw new ApplicationException($"The AddGroupsForUser action requires data in QueryId.");
                }
                if (_taskData.ActionResults[_action.QueryId].Data == null)
                {
                    throw new ApplicationException($"The AddGroupsForUser action requires data in QueryId.Data.");
                }
                if (!_taskData.ActionResults[_action.QueryId].Data.Columns.Contains(_action.OriginKeyColumn))
                {
                    throw new ApplicationException($"The AddGroupsForUser action requires column '{_action.OriginKeyColumn}' in QueryId.Data.");
                }

                ValidateParameter(_action.DomainId, "DomainId");
                ValidateParameter(_action.Origin, "Origin");
            }

            private void ValidateParameter(string parameter, string parameterName)
            {
                if (string.IsNullOrEmpty(parameter))
                {
                    throw new ApplicationException($"The AddGroupsForUser action requires data in parameter {parameterName}");
                }
            }

            /// <summary>
            /// Each row costs one API call, even when its key repeats an earlier row. Unfound and
            /// disabled users are dropped, and a user is kept once per OriginKey as returned by the
            /// API, compared case-insensitively: rows ABC and abc that both resolve to a user with
            /// OriginKey ABC give one entry.
            /// </summary>
            private List<DomainUsersGetResult> GetValidUsers(IApiConnection apiConnection)
            {
                var validUsers = new List<DomainUsersGetResult>();
                
                if (!_taskData.ActionResults.ContainsKey(_action.QueryId) || _taskData.ActionResults[_action.QueryId].Data == null)
                    return validUsers;

                // Process each row in query
                foreach (DataRow row in _taskData.ActionResults[_action.QueryId].Data.Rows)
                {
                    // A DBNull cell becomes an empty string, which is still sent as a lookup key.
                    var originKey = row[_action.OriginKeyColumn].ToString();
                    var user = GetUserByOriginKey(apiConnection, originKey);
                    if (user != null && !user.Disabled && !validUsers.Any(u => string.Equals(u.OriginKey, user.OriginKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        validUsers.Add(user);
                    }
                }

                return validUsers;
            }

            private DomainUsersGetResult GetUserByOriginKey(IApiConnection apiConnection, string originKey)
            {
                try
                {
                    var getUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/users?originkey={Uri.EscapeDataString(originKey)}&origin={Uri.EscapeDataString(_action.Origin)}";
                    var result = JsonConvert.DeserializeObject<ApiResult<DomainUsersGetResult>>(apiConnection.Request(getUrl, "text/xml", "GET", "", _action.GetType(), apiConnection.Ticket));
                    // When the API reports several users for the key, only the first one is used.
                    if (result != null && result.TotalCount > 0)
                    {
                        return result.Data.First();
                    }
                }
                // With Remove on, a failed lookup fails the run, or the user would lose its groups as unlisted.
                catch when (!_action.Remove)
                {
                }

                return null;
            }

            /// <summary>
            /// Group lookups are not wrapped in a try, so an API or parsing failure here fails the
            /// whole run. An entry that resolves to an empty string, or that matches no group, is
            /// left out without error.
            /// </summary>
            private List<DomainGroupsGetResult> GetValidGroups(IApiConnection apiConnection)
            {
                var validGroups = new List<DomainGroupsGetResult>();
                foreach (var group in _action.Groups)
                {
                    // The entry is passed through VariableHelper.ProcessVariables with all earlier
                    // action results before it is used as a security id.
                    var processed = VariableHelper.ProcessVariables(_taskData.ActionResults, group);
                    if (!string.IsNullOrEmpty(processed))
                    {
                        var getUrl = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + $"/api/v1.1/domains/{_action.DomainId}/groups?securityid={Uri.EscapeDataString(processed)}";
                        var result = JsonConvert.DeserializeObject<ApiResult<DomainGroupsGetResult>>(apiConnection.Request(getUrl, "text/xml", "GET", "", _action.GetType(), apiConnection.Ticket));
                        if (result != null && result.TotalCount > 0)
                        {
                            validGroups.Add(result.Data.First());
                        }
                    }
                }

                return validGroups;
            }

            /// <summary>
            /// Posts one request per user and group pair. A pair counts only when the response is
            /// null or empty, and an exception on one pair is ignored so the remaining pairs still
            /// run. Users counts users with at least one counted pair: 3 users and 2 groups, all
            /// answered empty, give Groups 6 and Users 3.
            /// </summary>
            private UserChanges AddGroupsToUsers(IApiConnection apiConnection, List<DomainUsersGetResult> users, List<DomainGroupsGetResult> groups)
            {
                var changes = new UserChanges();
                if (users == null || users.Count == 0)
                {
                    return changes;
                }

                foreach (var user in users)
                {
                    var addedGroup = false;

                    foreach (var group in groups)
                    {
                        try
                        {
                            var addGroupUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/users/{user.UserId}/groups";
                            // The body identifies the group by its SecurityId, whereas removal
                            // addresses the group by its Id.
                            var jsonBody = JsonConvert.SerializeObject(new { groupId = group.SecurityId });

                            var response = apiConnection.Request(addGroupUrl, "application/json", "POST", jsonBody, _action.GetType(), apiConnection.Ticket);
                            if (string.IsNullOrEmpty(response))
                            {
                                changes.Groups++;
                                addedGroup = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (addedGroup)
                    {
                        changes.Users++;
                    }
                }

                return changes;
            }

            /// <summary>
            /// Works from the group side: for each resolved group it lists the current members and
            /// deletes the membership of each member that shares the action's Origin but is not
            /// among the resolved users by UserId.
            /// </summary>
            private UserChanges RemoveGroupsFromUsers(IApiConnection apiConnection, List<DomainUsersGetResult> users, List<DomainGroupsGetResult> groups)
            {
                var changes = new UserChanges();
                foreach (var group in groups)
                {
                    // A failure while listing one group's members skips that group, and the loop
                    // moves on to the next.
                    try
                    {
                        var getGroupUsersUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/groups/{group.Id}/users";
                        var result = JsonConvert.DeserializeObject<ApiResult<DomainUsersGetResult>>(apiConnection.Request(getGroupUsersUrl, "text/xml", "GET", "", _action.GetType(), apiConnection.Ticket));
                        if (result != null && result.TotalCount > 0)
                        {
                            foreach (var groupUser in result.Data)
                            {
                                try
                                {
                                    // The comparison is exact and case-sensitive, and members from
                                    // any other origin are left in the group.
                                    if (groupUser.Origin != _action.Origin)
                                        continue;

                                    // If user is not in the list then remove group
                                    if (!users.Any(u => u.UserId == groupUser.UserId))
                                    {
                                        var removeGroupUrl = $"{new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)}/api/v1.1/domains/{_action.DomainId}/users/{groupUser.UserId}/groups/{group.Id}";
                                        // The DELETE response is not inspected. Both counters rise
                                        // whenever the call returns without throwing, so one user
                                        // dropped from two groups adds 2 to Groups and 2 to Users.
                                        apiConnection.Request(removeGroupUrl, "application/json", "DELETE", "", _action.GetType(), apiConnection.Ticket);
                                        changes.Groups++;
                                        changes.Users++;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return changes;
            }

            /// <summary>
            /// Null until Run has finished.
            /// </summary>
            public IActionResult Result => _result;
        }
        #endregion
    }

    /// <summary>
    /// Tallies reported in the result text: Groups counts changed user and group pairs, and Users
    /// is counted by the rules of whichever method fills the tally.
    /// </summary>
    public class UserChanges
    {

        public int Users { get; set; }
        public int Groups { get; set; }
    }
}
