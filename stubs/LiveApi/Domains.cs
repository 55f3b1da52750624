// Stands in for the Live REST API's domains: the users and groups of a domain, each with the origin
// (the directory it was synced from) and its key there, the groups a user is member of, and the
// disabling of users. Lists are read a page at a time with skip and take (reply:
// {"TotalCount":n,"Data":[items]}); users and groups are added or updated by POSTing them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveApi
{
    partial class Api
    {
        class DomainUser
        {
            public string Domain { get; set; }
            public int UserId { get; set; }
            public string Origin { get; set; }
            public string OriginKey { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string LocalizationCode { get; set; }
            public string Title { get; set; }
            public string Department { get; set; }
            public string Country { get; set; }
            public string Telephone { get; set; }
            public bool Disabled { get; set; }
            public JToken SpacePermissions { get; set; }
            public List<int> GroupIds { get; set; } = new List<int>();
        }

        class DomainGroup
        {
            public string Domain;
            public int Id;
            public string SecurityId;
            public int ParentId;
            public string Name;
            public string Key;
            public string Origin;
            public string OriginKey;
        }

        static readonly List<DomainUser> DomainUsers = new List<DomainUser>();
        static readonly List<DomainGroup> DomainGroups = new List<DomainGroup>();
        static int _lastDomainId;

        static void RegisterDomains()
        {
            const string domain = "/domains/(?<domain>[^/]+)";
            Map("GET", domain + "/(users|usergroups)", c => SkipTake(UsersOf(c).Where(u =>
                (c.Query["origin"] == null || u.Origin == c.Query["origin"]) &&
                (c.Query["originkey"] == null || string.Equals(u.OriginKey, c.Query["originkey"], StringComparison.OrdinalIgnoreCase))).Select(ShowUser), c));
            Map("POST", domain + "/users", PostUsers);
            Map("POST", domain + "/disableusers", DisableUsers);
            Map("POST", domain + "/users/(?<user>\\d+)/groups", c => AddMembership(FindUser(c), FindGroup(c, (string)Body(c)["groupId"])));
            Map("DELETE", domain + "/users/(?<user>\\d+)/groups/(?<group>[^/]+)", c => FindUser(c).GroupIds.Remove(FindGroup(c, c["group"]).Id) ? Empty() : throw new ApiError(404, "Not a member"));
            Map("GET", domain + "/groups", c => SkipTake(GroupsOf(c).Where(g => c.Query["securityid"] == null || g.SecurityId == c.Query["securityid"]).Select(ShowGroup), c));
            Map("POST", domain + "/groups", PostGroups);
            Map("DELETE", domain + "/groups", DeleteGroups);
            Map("GET", domain + "/groups/(?<group>[^/]+)/users", c => SkipTake(UsersOf(c).Where(u => u.GroupIds.Contains(FindGroup(c, c["group"]).Id)).Select(ShowUser), c));
        }

        static IEnumerable<DomainUser> UsersOf(Call call) => DomainUsers.Where(u => u.Domain == call["domain"]);

        static IEnumerable<DomainGroup> GroupsOf(Call call) => DomainGroups.Where(g => g.Domain == call["domain"]);

        static JObject Body(Call call) => call.Json() as JObject ?? throw new ApiError(400, "A JSON object is wanted");

        static Reply Empty() => new Reply { Body = new byte[0] };

        /// <summary>
        /// The page chosen by the skip and take query parameters, as {"TotalCount":n,"Data":[...]}.
        /// </summary>
        static object SkipTake<T>(IEnumerable<T> items, Call call)
        {
            var all = items.ToList();
            return new { TotalCount = all.Count, Data = all.Skip(call.Number("skip", 0)).Take(call.Number("take", int.MaxValue)).ToList() };
        }

        static object ShowUser(DomainUser u) => new
        {
            u.UserId, u.Origin, u.OriginKey, u.FirstName, u.LastName, u.Email, u.LocalizationCode, u.Title, u.Department, u.Country,
            u.Telephone, u.Disabled, u.SpacePermissions,
            Groups = DomainGroups.Where(g => u.GroupIds.Contains(g.Id)).Select(g => new { g.Id, g.Name })
        };

        static object ShowGroup(DomainGroup g) => new { g.Id, g.SecurityId, g.ParentId, g.Name, g.Key, g.Origin, g.OriginKey };

        static DomainUser FindUser(Call call) => UsersOf(call).FirstOrDefault(u => u.UserId.ToString() == call["user"]) ?? throw new ApiError(404, "No user " + call["user"]);

        /// <summary>
        /// A group named by its id or by its security id.
        /// </summary>
        static DomainGroup FindGroup(Call call, string id) => GroupsOf(call).FirstOrDefault(g => g.Id.ToString() == id || g.SecurityId == id) ?? throw new ApiError(404, "No group " + id);

        static Reply AddMembership(DomainUser user, DomainGroup group)
        {
            if (!user.GroupIds.Contains(group.Id))
            {
                user.GroupIds.Add(group.Id);
            }
            return Empty();
        }

        /// <summary>
        /// Each user is matched by UserId, else by origin and key (without regard to case); one
        /// that matches none is added. A written user is enabled; SpacePermissions and Groups are
        /// left as they were when sent as null.
        /// </summary>
        static object PostUsers(Call call)
        {
            var body = Body(call);
            var origin = (string)body["Origin"];
            var results = new JArray();
            foreach (JObject posted in body["Users"] ?? new JArray())
            {
                var key = (string)posted["OriginKey"];
                var userId = (int?)posted["UserId"] ?? 0;
                var user = UsersOf(call).FirstOrDefault(u => userId > 0 ? u.UserId == userId : u.Origin == origin && string.Equals(u.OriginKey, key, StringComparison.OrdinalIgnoreCase));
                if (user == null && (userId > 0 || string.IsNullOrEmpty(key)))
                {
                    results.Add(new JObject { ["Key"] = key, ["Status"] = "error", ["Error"] = userId > 0 ? "No user " + userId : "An OriginKey is wanted" });
                    continue;
                }
                results.Add(new JObject { ["Key"] = key, ["Status"] = user == null ? "added" : "updated" });
                if (user == null)
                {
                    DomainUsers.Add(user = new DomainUser { Domain = call["domain"], UserId = ++_lastDomainId, Origin = origin });
                }
                posted.Remove("UserId");
                JsonConvert.PopulateObject(posted.ToString(), user, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (posted["Groups"] is JArray groups)
                {
                    user.GroupIds = groups.Select(g => (int)g["GroupId"]).Distinct().ToList();
                }
                user.Disabled = false;
            }
            return new { Updated = results.Count(r => (string)r["Status"] != "error"), Users = results };
        }

        /// <summary>
        /// Disables the listed users of the request's origin; the reply counts them as Deleted.
        /// </summary>
        static object DisableUsers(Call call)
        {
            var body = Body(call);
            var ids = (body["Users"] ?? new JArray()).Select(u => (int)u["UserId"]).ToList();
            var users = UsersOf(call).Where(u => ids.Contains(u.UserId) && u.Origin == (string)body["Origin"] && !u.Disabled).ToList();
            users.ForEach(u => u.Disabled = true);
            return new { Deleted = users.Count };
        }

        /// <summary>
        /// A group with Id 0 is added and gets an id and a security id; any other is updated.
        /// ParentId 0 places a group at the top.
        /// </summary>
        static object PostGroups(Call call)
        {
            var body = Body(call);
            var results = new JArray();
            foreach (JObject posted in body["Groups"] ?? new JArray())
            {
                var id = (int?)posted["Id"] ?? 0;
                var group = id == 0 ? new DomainGroup { Domain = call["domain"], Id = ++_lastDomainId, SecurityId = NewId() } : FindGroup(call, id.ToString());
                group.Name = (string)posted["Name"];
                group.Key = (string)posted["Key"];
                group.ParentId = int.Parse((string)posted["ParentId"] ?? "0");
                group.Origin = (string)posted["Origin"] ?? (string)body["Origin"];
                group.OriginKey = (string)posted["OriginKey"];
                if (id == 0)
                {
                    DomainGroups.Add(group);
                }
                results.Add(new JObject { ["Id"] = group.Id });
            }
            return new { Groups = results };
        }

        /// <summary>
        /// Deletes the listed groups of the request's origin; a group that still has child groups is
        /// refused. Members lose a deleted group.
        /// </summary>
        static object DeleteGroups(Call call)
        {
            var body = Body(call);
            var results = new JArray();
            foreach (var id in (body["Groups"] ?? new JArray()).Select(g => (int)g["Id"]))
            {
                var group = GroupsOf(call).FirstOrDefault(g => g.Id == id && g.Origin == (string)body["Origin"]);
                var error = group == null ? "No group " + id + " of this origin" : GroupsOf(call).Any(g => g.ParentId == id) ? "The group has child groups" : null;
                if (error == null)
                {
                    DomainGroups.Remove(group);
                    DomainUsers.ForEach(u => u.GroupIds.Remove(id));
                }
                results.Add(new JObject { ["Id"] = id, ["Status"] = error == null ? "deleted" : "error", ["Error"] = error });
            }
            return new { Groups = results };
        }
    }
}
