/*
 * Reads a directory-user sync action from its XML element and, when run, brings one origin's users
 * in an API domain into line with the rows of an earlier query result. ReadXml fills the settings
 * and GetInstance wraps them in an ActionInstance. Run looks up the query's table in the task data
 * and maps each row to a DirectoryUser through the field expressions. It then pages through the
 * domain's users, works out default permissions, and adds, updates and disables users in that
 * order. Every API outcome is appended to one shared StringBuilder, which becomes the result text
 * and decides success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects;
using Newtonsoft.Json;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    /// <summary>
    /// Settings are filled only by ReadXml; WriteXml throws, so this type can be read from
    /// configuration but not written back.
    /// </summary>
    [XmlRoot("directoryusersync")]
    public class DirectoryUserSyncAction : IAction, IOrderedConfigItem, IXmlSerializable
    {
        /// <summary>
        /// Maps target names such as firstName or email to expressions that GetVariableOrValue
        /// resolves against each query row; firstName, lastName, originKey, email and
        /// localizationCode are required at run time.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public int Order { get; set; }
        public string QueryId { get; set; }
        public string DomainId { get; set; }
        public string Origin { get; set; }
        public string SpacePermissions {  get; set; }
        public bool Debug { get; set; }
        public bool Add { get; set; }
        public bool Update { get; set; }
        public bool Disable {  get; set; }
        /// <summary>
        /// Percentage of a run's candidate users at which disabling is cancelled; ReadXml clamps it
        /// to 0..101, where 0 cancels every disable and 101 never cancels, because the computed
        /// percentage cannot exceed 100.
        /// </summary>
        public int DisableThreshold { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// This action holds no child actions, so the collection is not available.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Fields is created only when absent, so a second read adds to the entries already there;
        /// an empty element leaves every property at its current value.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (Fields == null)
            {
                Fields = new Dictionary<string, string>();
            }

            if (!reader.IsEmptyElement && reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "directoryusersync")
            {

                // Id has no default and stays null when the attribute is missing, unlike the
                // attributes read with GetAttributeValue.
                Id = reader.GetAttribute("id");
                //the other attributes are optional
                Enabled = reader.GetAttributeValue("enabled", true);
                QueryId = reader.GetAttributeValue<string>("queryid", null);
                DomainId = reader.GetAttributeValue<string>("domainid", null);
                Origin = reader.GetAttributeValue<string>("origin", null);
                SpacePermissions = reader.GetAttributeValue<string>("spacepermissions", null);
                Debug = reader.GetAttributeValue("debug", false);
                Add = reader.GetAttributeValue("add", true);
                Update = reader.GetAttributeValue("update", true);
                Disable = reader.GetAttributeValue("disable", false);
                DisableThreshold = reader.GetAttributeValue("disablethreshold", 50);
                // With the default of 50, a value of 250 becomes 101 and -5 becomes 0.
                if (DisableThreshold > 100) DisableThreshold = 101;
                if (DisableThreshold < 0) DisableThreshold = 0;

                // Moves from the start tag to its first child so the loop below sees the field
                // elements.
                reader.Read();

                // MoveToContent skips whitespace and comments; the loop stops at the first node
                // that is not an element, such as the closing tag.
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "field")
                    {
                        // The field value is trimmed, and a repeated name overwrites the earlier
                        // one.
                        Fields[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        // Empty field elements and elements with other names are passed over
                        // without changing Fields.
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
            throw new NotSupportedException();
        }

        /// <summary>
        /// Holds the state of one run; _responses collects every message and is read by Run to
        /// build the result.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            /// <summary>
            /// Page size for each domain users request.
            /// </summary>
            private const int USERS_TAKE = 1000;

            private IConfigSettings _config;
            private ITaskData _taskData;
            private DirectoryUserSyncAction _action;
            private IApiConnection _apiConnection;
            private StringBuilder _responses;

            public ActionInstance(IConfigSettings config, ITaskData taskData, DirectoryUserSyncAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
                _responses = new StringBuilder();
            }

            public IActionResult Run()
            {
                // The query must already have produced a result in this task under the id given by
                // QueryId.
                if (!_taskData.ActionResults.ContainsKey(_action.QueryId))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = "The query \"" + _action.QueryId + "\" could not be found",
                        Data = null
                    };
                }
                else
                {
                    // The connection is stored before any API work because every paged read and
                    // post below uses it and its Ticket.
                    _apiConnection = _config.GetAPIConnection(true);

                    //Get users from directory query results 
                    List<DirectoryUser> directoryUsers = GetDirectoryUsers();

                    //Get users from space
                    Dictionary<string, DomainUsersGetResult> spaceUsers = GetSpaceUsers();

                    //Get space permissions
                    DomainUsersPostRequest.SpacePermissions defaultPermissions = GetDefaultPermissions();

                    //Sync users
                    SyncUsers(spaceUsers, directoryUsers, defaultPermissions);

                    // Only the per-user lines written by CallApi_AddUpdateUsers carry a status, so
                    // failure is reported only when one of them says "error"; simulated lines,
                    // threshold warnings and disable lines never fail the run.
                    return new ActionResult
                    {
                        Success = !_responses.ToString().Contains("status: error"),
                        ResultText = _responses.ToString(),
                        Data = null
                    };
                }
            }

            /// <summary>
            /// Throws before any API change when the field specification is incomplete or the query
            /// returned no rows, so an empty result cannot lead to every space user being disabled.
            /// </summary>
            private List<DirectoryUser> GetDirectoryUsers()
            {
                CheckFieldSpecification(_action.Fields);

                if (_taskData.ActionResults[_action.QueryId].Data.Rows.Count == 0)
                {
                    throw new ApplicationException(
                        $"No users found from query {_taskData.ActionResults[_action.QueryId].Data.TableName}. " +
                        "Sync aborted.");
                }

                List<DirectoryUser> directoryUsers = new List<DirectoryUser>();
                foreach (DataRow row in _taskData.ActionResults[_action.QueryId].Data.Rows)
                {
                    DirectoryUser user = new DirectoryUser();
                    user.FirstName = GetVariableOrValue(_action.Fields["firstName"], row);
                    user.LastName = GetVariableOrValue(_action.Fields["lastName"], row);
                    user.OriginKey = GetVariableOrValue(_action.Fields["originKey"], row);
                    // Optional fields that are not configured become empty strings, which
                    // IsUserUpdated treats the same as a null space value.
                    user.Title = _action.Fields.ContainsKey("title") ? GetVariableOrValue(_action.Fields["title"], row) : "";
                    user.Department = _action.Fields.ContainsKey("department") ? GetVariableOrValue(_action.Fields["department"], row) : "";
                    user.Country = _action.Fields.ContainsKey("country") ? GetVariableOrValue(_action.Fields["country"], row) : "";
                    user.Telephone = _action.Fields.ContainsKey("telephone") ? GetVariableOrValue(_action.Fields["telephone"], row) : "";
                    // Dn is filled here but is not sent to the API or compared by IsUserUpdated.
                    user.Dn = _action.Fields.ContainsKey("dn") ? GetVariableOrValue(_action.Fields["dn"], row) : "";
                    user.Email = GetVariableOrValue(_action.Fields["email"], row);
                    user.LocalizationCode = GetVariableOrValue(_action.Fields["localizationCode"], row);

                    directoryUsers.Add(user);
                }

                return directoryUsers;
            }

            private void CheckFieldSpecification(Dictionary<string, string> fields)
            {
                if(!fields.ContainsKey("firstName") || !fields.ContainsKey("lastName") || !fields.ContainsKey("originKey") 
                    || !fields.ContainsKey("email") || !fields.ContainsKey("localizationCode") )
                {
                    throw new ApplicationException("Wrong fields specification. firstName, lastName, originKey, email and localizationCode must be specified.");
                }
            }

            /// <summary>
            /// Only expressions with exactly two $ are bound: "$givenName$" with a row value of
            /// "Ana" gives "Ana", and "x-$id$-y" with id 7 gives "x-7-y"; "en-US" or "a$b" is
            /// returned as written.
            /// </summary>
            private string GetVariableOrValue(string expression, DataRow row)
            {
                string returnValue = expression;

                //if expression has data binding, replace with data value. Expressions with data binding have exactly 2 $ characters
               int occurrences = expression.Count(c => c == '$');
                if (occurrences == 2)
                {
                    // Takes the text between the first and last $ as the column name; for
                    // "x-$id$-y" the start is 3 and the length 2, giving "id".
                    var colName = expression.Substring(expression.IndexOf("$") + 1, expression.LastIndexOf("$") - (expression.IndexOf("$") + 1));
                    returnValue = expression.Substring(0, expression.IndexOf("$")) + row[colName].ToString();
                    // The last $ always lies inside the string, so this runs every time; when $ is
                    // the final character the added suffix is empty.
                    if (expression.Length > expression.LastIndexOf("$"))
                    {
                        returnValue += expression.Substring(expression.LastIndexOf("$") + 1);
                    }
                }

                return returnValue;
            }

            /// <summary>
            /// Gathers all origin users of the domain into one dictionary keyed by lowercase origin
            /// key, calling GetSpaceUsersPaged until it returns null.
            /// </summary>
            private Dictionary<string, DomainUsersGetResult> GetSpaceUsers()
            {
                int skip = 0;
                int take = USERS_TAKE;
                int loopCount = 1;

                Dictionary<string, DomainUsersGetResult> spaceUsers = new Dictionary<string, DomainUsersGetResult>();

                while (true)
                {
                    var u = GetSpaceUsersPaged(skip, take);
                    // A null result means the page was empty. A page without users of this origin
                    // gives an empty dictionary and paging goes on.
                    if (u == null)
                    {
                        break;
                    }
                    // The first page with users of this origin is adopted as the result
                    // dictionary, and later pages are merged into it.
                    if (spaceUsers.Count == 0)
                    {
                        spaceUsers = u;
                    }
                    else
                    {
                        foreach (var user in u)
                        {
                            // Add throws if a later page holds a lowercase key already taken by an
                            // earlier page.
                            spaceUsers.Add(user.Key, user.Value);
                        }
                    }
                    // Skip advances by whole pages: with take 1000, the second call skips 1000 and
                    // the third skips 2000. The loop ends only when a page comes back empty.
                    skip = take * loopCount;
                    loopCount++;
                }
                return spaceUsers;
            }

            /// <summary>
            /// Returns one page of domain users filtered to this action's Origin, or null when the
            /// page is empty, which is what ends paging in GetSpaceUsers.
            /// </summary>
            private Dictionary<string, DomainUsersGetResult> GetSpaceUsersPaged(int skip, int take)
            {
                Dictionary<string, DomainUsersGetResult> returnValue = null;

                string url = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority)
                    + $"/api/v1.1/domains/{_action.DomainId}/users?skip={skip}&take={take}";

                string responseStr = _apiConnection.Request(url, "text/xml", "GET", "", _action.GetType(), _apiConnection.Ticket);

                var response = JsonConvert.DeserializeObject<ApiResult<DomainUsersGetResult>>(responseStr);
                // A page whose users all belong to other origins or lack an origin key yields an
                // empty dictionary, not null, so paging continues.
                if (response.TotalCount > 0 && response.Data.Count > 0)
                {
                    // Keys are lowercased here, and ToDictionary throws if two users on the same
                    // page share a key after lowercasing.
                    returnValue = response.Data.Where(u => u.Origin == _action.Origin && !string.IsNullOrEmpty(u.OriginKey))
                        .ToDictionary(u => u.OriginKey.ToLower(), u => u);
                }

                return returnValue;
            }

            /// <summary>
            /// Null SpacePermissions gives view only; otherwise matching is a case-insensitive
            /// substring test, so "Model,Run" sets Model and Run, and any text naming none of the
            /// three, including an empty string, gives View.
            /// </summary>
            private DomainUsersPostRequest.SpacePermissions GetDefaultPermissions()
            {
                DomainUsersPostRequest.SpacePermissions returnValue = new DomainUsersPostRequest.SpacePermissions();

                if (_action.SpacePermissions == null)
                {
                    returnValue.View = true;
                }
                else
                {
                    returnValue.Model = _action.SpacePermissions.ToLower().Contains("model");
                    returnValue.Build = _action.SpacePermissions.ToLower().Contains("build");
                    returnValue.Run = _action.SpacePermissions.ToLower().Contains("run");
                    returnValue.View = !returnValue.Model && !returnValue.Build && !returnValue.Run;
                }

                return returnValue;
            }


            /// <summary>
            /// All three steps use the same snapshot of space users taken before any change, so
            /// users added in this run are not seen by the update or disable steps.
            /// </summary>
            private void SyncUsers(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers, 
                DomainUsersPostRequest.SpacePermissions defaultPermissions)
            {
                AddNewUsers(spaceUsers, directoryUsers, defaultPermissions);
                UpdateChangedUsers(spaceUsers, directoryUsers);
                DisableUsers(spaceUsers, directoryUsers);
            }

            private void AddNewUsers(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers,
               DomainUsersPostRequest.SpacePermissions defaultPermissions)
            {
                // With Add off, no new users are created and nothing is logged for them.
                if (!_action.Add)
                {
                    return;
                }

                var usersToAdd = GetUsersToAdd(spaceUsers, directoryUsers, defaultPermissions);

                // Debug lists the users that would be added and returns before any API call.
                if (_action.Debug)
                {
                    usersToAdd.ForEach(u => _responses.Append("Simulating add on user " + u.OriginKey + "\n"));
                    return;
                }

                CallApi_AddUpdateUsers(usersToAdd);
            }

            private List<DomainUsersPostRequest.DomainUser> GetUsersToAdd(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers,
               DomainUsersPostRequest.SpacePermissions defaultPermissions)
            {
                List<DomainUsersPostRequest.DomainUser> returnValue = new List<DomainUsersPostRequest.DomainUser>();

                foreach (DirectoryUser directoryUser in directoryUsers)
                {
                    // A directory user whose origin key matches no space user, ignoring case, is
                    // new and gets the default permissions; two rows with the same key both become
                    // adds.
                    if (spaceUsers.Where(u => u.Key.ToLower() == directoryUser.OriginKey.ToLower()).Select(u => u.Value).FirstOrDefault() == null)
                    {
                        returnValue.Add(new DomainUsersPostRequest.DomainUser()
                        {
                            OriginKey = directoryUser.OriginKey,
                            FirstName = directoryUser.FirstName,
                            LastName = directoryUser.LastName,
                            Email = directoryUser.Email,
                            LocalizationCode = directoryUser.LocalizationCode,
                            Title = directoryUser.Title,
                            Department = directoryUser.Department,
                            Country = directoryUser.Country,
                            Telephone = directoryUser.Telephone,
                            SpacePermissions = defaultPermissions
                        });
                    }
                }

                return returnValue;
            }

            private void UpdateChangedUsers(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers)
            {
                if (!_action.Update)
                {
                    return;
                }

                // Selects matching users whose compared fields differ or who are disabled in the
                // space.
                var usersToUpdate = GetUsersToUpdate(spaceUsers, directoryUsers);

                // As with adds, Debug only records the users that would be updated.
                if (_action.Debug)
                {
                    usersToUpdate.ForEach(u => _responses.Append("Simulating update on user " + u.OriginKey + "\n"));
                    return;
                }

                CallApi_AddUpdateUsers(usersToUpdate);
            }

            private List<DomainUsersPostRequest.DomainUser> GetUsersToUpdate(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers)
            {
                List<DomainUsersPostRequest.DomainUser> returnValue = new List<DomainUsersPostRequest.DomainUser>();

                foreach (DirectoryUser directoryUser in directoryUsers)
                {
                    // The lookup lowercases both sides, so "JSmith" in the directory matches the
                    // stored key "jsmith".
                    var spaceUser = spaceUsers.Where(u => u.Key.ToLower() == directoryUser.OriginKey.ToLower()).Select(u => u.Value).FirstOrDefault();
                    if (spaceUser != null)
                    {
                        if (IsUserUpdated(directoryUser, spaceUser))
                        {
                            returnValue.Add(new DomainUsersPostRequest.DomainUser()
                            {
                                OriginKey = directoryUser.OriginKey,
                                FirstName = directoryUser.FirstName,
                                LastName = directoryUser.LastName,
                                Email = directoryUser.Email,
                                LocalizationCode = directoryUser.LocalizationCode,
                                Title = directoryUser.Title,
                                Department = directoryUser.Department,
                                Country = directoryUser.Country,
                                Telephone = directoryUser.Telephone,
                                SpacePermissions = null //Specified null to leave space permissions unchanged
                        });
                        }
                    }
                }

                return returnValue;
            }

            /// <summary>
            /// First and last names are compared exactly, so a change of case alone counts as a
            /// change; the other fields ignore case and treat null as empty; LocalizationCode is
            /// not compared, and a disabled space user is always selected.
            /// </summary>
            private bool IsUserUpdated(DirectoryUser directoryUser, DomainUsersGetResult spaceUser)
            {
                return directoryUser.FirstName != spaceUser.FirstName
                        || directoryUser.LastName != spaceUser.LastName
                        || (directoryUser.Email ?? "").ToLower() != (spaceUser.Email ?? "").ToLower()
                        || (directoryUser.Title ?? "").ToLower() != (spaceUser.Title ?? "").ToLower()
                        || (directoryUser.Department ?? "").ToLower() != (spaceUser.Department ?? "").ToLower()
                        || (directoryUser.Country ?? "").ToLower() != (spaceUser.Country ?? "").ToLower()
                        || (directoryUser.Telephone ?? "").ToLower() != (spaceUser.Telephone ?? "").ToLower()
                        || spaceUser.Disabled;
            }

            private void CallApi_AddUpdateUsers(List<DomainUsersPostRequest.DomainUser> userList)
            {
                // Posts to the same host-only base as the paged read, on the domain's users path.
                string url = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + "/api/v1.1/domains/" + _action.DomainId + "/users";
             
                //Send users one at a time so that we know which fails and why
                foreach (DomainUsersPostRequest.DomainUser user in userList)
                {
                    // Each request carries the action's Origin and a one-element user array.
                    string requestJson = JsonConvert.SerializeObject(new DomainUsersPostRequest { 
                        Origin = _action.Origin,
                        Users = new DomainUsersPostRequest.DomainUser[] { user }
                    });

                    string responseStr = _apiConnection.Request(url, "application/json", "POST", requestJson, _action.GetType(), _apiConnection.Ticket);

                    var response = JsonConvert.DeserializeObject<DomainUsersPostResult>(responseStr);

                    // Only the first entry of the response is read, matching the single user sent.
                    var userResult = response.Users.FirstOrDefault();

                    // These lines are what Run searches for "status: error" to decide Success.
                    _responses.Append("User: " + userResult.Key + ", status: " + userResult.Status + ", message: " + userResult.Error + "\n");
                }
            }

            /// <summary>
            /// Disables origin users missing from the directory unless Disable is off, there are
            /// none, or their share of active users reaches DisableThreshold.
            /// </summary>
            private void DisableUsers(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers)
            {
                if (!_action.Disable)
                {
                    return;
                }

                var usersToDisable = GetUsersToDisable(spaceUsers, directoryUsers);

                if (usersToDisable.Count == 0)
                {
                    return;
                }

                // Every user to disable is active and of this origin, so this count is at least
                // the number to disable and the division below has a non-zero divisor.
                var activeUsersCount = spaceUsers.Count(u => u.Value.Origin == _action.Origin && !u.Value.Disabled);
                // With 200 active users, 30 to disable gives 15, which passes a threshold of 50,
                // while 100 to disable gives 50 and is cancelled; the cast truncates, so 1 of 3
                // gives 33.
                var percentageOfUsersToDisable = (int) (((float) usersToDisable.Count / (float) activeUsersCount) * 100);

                if (percentageOfUsersToDisable >= _action.DisableThreshold)
                {
                    _responses.Append(string.Format("WARNING! Disable of users cancelled. Threshold of user disable {0}%, intended disable level {1}%",
                        _action.DisableThreshold, percentageOfUsersToDisable));
                    return;
                }

                // Debug mode is checked after the threshold, so a simulated run still reports a
                // cancellation.
                if (_action.Debug)
                {
                    usersToDisable.ToList().ForEach(u => _responses.Append("Simulating disable of user with originKey: " + u.Value.OriginKey + "\n"));
                    return;
                }

                CallApi_DisableUsers(usersToDisable);
            }

            /// <summary>
            /// Sends all users to disable in one request, identified by UserId rather than origin
            /// key.
            /// </summary>
            private void CallApi_DisableUsers(Dictionary<string, DomainUsersGetResult> usersToDisable)
            {
                string url = new Uri(_config.ApiUrl).GetLeftPart(UriPartial.Authority) + "/api/v1.1/domains/" + _action.DomainId + "/disableusers";

                string requestJson = JsonConvert.SerializeObject(new DomainUsersDeleteRequest
                {
                    Origin = _action.Origin,
                    Users = usersToDisable.Select(u => new DomainUsersDeleteRequest.DomainUser() { UserId = u.Value.UserId }).ToArray()
                });

                string responseStr = _apiConnection.Request(url, "application/json", "POST", requestJson, _action.GetType(), _apiConnection.Ticket);

                var response = JsonConvert.DeserializeObject<DomainUsersDeleteResult>(responseStr);

                // The count line is written only when the API reports at least one disabled user.
                if (response.Deleted > 0)
                {
                    _responses.Append($"{response.Deleted} users disabled.");
                }
                // A line is appended for every requested user, independent of the Deleted count.
                usersToDisable.ToList().ForEach(u => _responses.Append("Disabled user with originKey: " + u.Value.OriginKey + "\n"));

            }

            /// <summary>
            /// Selects active space users of this origin whose lowercase key matches no directory
            /// user's lowercased origin key.
            /// </summary>
            private Dictionary<string, DomainUsersGetResult> GetUsersToDisable(Dictionary<string, DomainUsersGetResult> spaceUsers, List<DirectoryUser> directoryUsers)
            {
                return spaceUsers
                    .Where(su => su.Value.Origin == _action.Origin && !su.Value.Disabled
                        && !(directoryUsers.Any(du => su.Key == du.OriginKey.ToLower())))
                        .ToDictionary(u => u.Key, u => u.Value);
            }

            /// <summary>
            /// The outcome of a run is the value returned by Run; this property always returns
            /// null.
            /// </summary>
            public IActionResult Result { get { return null; } }
        }
    }
}
