/*
 * Builds agent configurations that pair an LDAP query with one directory action, runs the agent to
 * exit, and then reads the API back to check what the action wrote. Each test first seeds users,
 * groups and memberships through SeedUsers, SeedGroup and AddMember, so the action meets existing
 * data. Run then wraps the caller's action XML in datasources, a once trigger and a single task.
 * The query constants, field templates and read helpers are shared with the rule tests through a
 * static import. All reads go through the same domain path and are sorted or keyed, so the asserts
 * don't depend on API order.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static JalneRex.Tests.SlapdServer;

namespace JalneRex.Tests
{
    /// <summary>
    /// The directory sync and replication jobs, through JalneRex.exe: a query reads slapd and the
    /// actions write to the API stand-in, whose state is checked afterwards.
    /// </summary>
    public class DirectoryJobTests
    {
        /// <summary>
        /// Every seeding and read call starts from this domain path; calls to another API version
        /// derive their path from it by string replacement, as the dataset replication test does
        /// with v1.0.
        /// </summary>
        internal const string Domain = "/api/v1.1/domains/D1";
        /// <summary>
        /// Its fields list names the attributes that the $...$ templates in UserFields and the
        /// title field draw on, and its id is what queryid refers to in the user sync, replication
        /// and value set actions.
        /// </summary>
        internal const string People = "<query id=\"people\" datasource=\"dir\" fields=\"uid,givenName,sn,mail,title\">(objectClass=inetOrgPerson)</query>";
        /// <summary>
        /// The uid becomes originKey, which the asserts use to find users again; localizationCode
        /// is fixed text with no placeholder, so every synced user gets the same locale.
        /// </summary>
        internal const string UserFields = "<field name=\"firstName\">$givenName$</field>\n<field name=\"lastName\">$sn$</field>\n" +
            "<field name=\"originKey\">$uid$</field>\n<field name=\"email\">$mail$</field>\n<field name=\"localizationCode\">sv-SE</field>\n";
        internal const string GroupFields = "<field name=\"name\">$name$</field>\n<field name=\"originKey\">$objectGUID$</field>\n<field name=\"dn\">$distinguishedName$</field>\n";
        internal const string Groups = "<query id=\"groups\" datasource=\"dir\" fields=\"name,objectClass,member,objectGUID,distinguishedName\">(objectClass=groupOfNames)</query>";

        /// <summary>
        /// Returns the run so callers can read its Log and dispose it. apiUrl replaces each
        /// occurrence of the server's Url in its config elements, which lets a test point the agent
        /// at api.Root instead. Extra datasources go after the directory one inside the same
        /// datasources element, and the task hangs on a trigger of type once.
        /// </summary>
        internal static AgentRun Run(LiveApiServer api, SlapdServer ldap, string actions, string datasources = "", string apiUrl = null)
        {
            var run = new AgentRun(AgentRun.Config(api.ConfigElements().Replace(api.Url, apiUrl ?? api.Url) + "<datasources>" + ldap.DataSource() + datasources + "</datasources>" +
                "<triggers><trigger id=\"start\" type=\"once\"></trigger></triggers>" +
                "<tasks><task id=\"job\" trigger=\"start\">" + actions + "</task></tasks>", ""));
            // The asserts run after this returns, so they see the API as the whole task left it.
            run.RunToExit();
            return run;
        }

        /// <summary>
        /// Users of an origin, each "key:First:Last:title", put in through the API.
        /// </summary>
        internal static void SeedUsers(LiveApiServer api, string origin, params string[] users) =>
            api.Call("POST", Domain + "/users", new JObject { ["Origin"] = origin, ["Users"] = new JArray(users.Select(u => u.Split(':')).Select(u => new JObject
            {
                ["OriginKey"] = u[0], ["FirstName"] = u[1], ["LastName"] = u[2], ["Email"] = u[0] + "@example.com", ["Title"] = u.ElementAtOrDefault(3)
            })) }.ToString(), "application/json");

        /// <summary>
        /// Adds a group and returns it as the API shows it.
        /// </summary>
        internal static JObject SeedGroup(LiveApiServer api, string origin, string name, int parentId = 0)
        {
            // The group's Key is its name and its OriginKey is the name with a g- prefix; parentId
            // is sent as a string, so the default 0 goes out as "0", and tests pass a seeded
            // group's Id to nest one group under another.
            api.Call("POST", Domain + "/groups", new JObject { ["Origin"] = origin, ["Groups"] = new JArray(new JObject
            {
                ["Name"] = name, ["Key"] = name, ["ParentId"] = parentId.ToString(), ["OriginKey"] = "g-" + name
            }) }.ToString(), "application/json");
            // The group is read back by name, so the returned object carries the Id and SecurityId
            // the server assigned.
            return GroupsNamed(api)[name];
        }

        /// <summary>
        /// One GET with no paging parameters; the users are taken from the Data array.
        /// </summary>
        internal static JToken[] Users(LiveApiServer api) => JObject.Parse(api.Call("GET", Domain + "/users"))["Data"].ToArray();

        /// <summary>
        /// Single throws when no user or more than one user has the key, so a key held under two
        /// origins has to be read through Users with a filter instead.
        /// </summary>
        internal static JToken User(LiveApiServer api, string key) => Users(api).Single(u => (string)u["OriginKey"] == key);

        /// <summary>
        /// ToDictionary throws on two groups with the same name, so seeded and synced names must
        /// stay distinct.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, JObject> GroupsNamed(LiveApiServer api) =>
            JObject.Parse(api.Call("GET", Domain + "/groups"))["Data"].Cast<JObject>().ToDictionary(g => (string)g["Name"]);

        /// <summary>
        /// Sorted and comma-joined, so memberships in sales and local give "local,sales" whatever
        /// order the API returns them in.
        /// </summary>
        internal static string GroupNames(JToken user) => string.Join(",", user["Groups"].Select(g => (string)g["Name"]).OrderBy(n => n));

        /// <summary>
        /// Membership is posted with the group's SecurityId, not its Id, to the user's groups path.
        /// </summary>
        internal static void AddMember(LiveApiServer api, JToken user, JObject group) =>
            api.Call("POST", Domain + "/users/" + user["UserId"] + "/groups", new JObject { ["groupId"] = group["SecurityId"] }.ToString(), "application/json");

        [Fact]
        public void DirectoryUserSyncAddsUpdatesAndDisables()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith", "Engineer"), Person("bob", "Bob", "Brown", "Manager"), Person("carol", "Carol", "Clark")))
            using (var api = new LiveApiServer())
            {
                // alice is new, bob differs only in title (Clerk against Manager), carol matches,
                // and dave is an ldap user missing from the directory; eve is under hr, outside
                // the sync's origin.
                SeedUsers(api, "ldap", "bob:Bob:Brown:Clerk", "carol:Carol:Clark", "dave:Dave:Dunn");
                SeedUsers(api, "hr", "eve:Eve:Evans");
                // The title field is appended here rather than kept in UserFields, so the other
                // tests can reuse UserFields without it; spacepermissions="run" shows up as
                // SpacePermissions.Run on the added user.
                using (var run = Run(api, ldap, People + "<directoryusersync id=\"sync\" queryid=\"people\" domainid=\"D1\" origin=\"ldap\" disable=\"true\" spacepermissions=\"run\">" +
                    UserFields + "<field name=\"title\">$title$</field>\n</directoryusersync>"))
                {
                    Assert.Contains("User: alice, status: added", run.Log);
                    Assert.Equal("Engineer", (string)User(api, "alice")["Title"]);
                    Assert.True((bool)User(api, "alice")["SpacePermissions"]["Run"]);
                    Assert.Equal("Manager", (string)User(api, "bob")["Title"]);
                    // carol's stored fields already match the directory, so no status line is
                    // expected for her.
                    Assert.DoesNotContain("User: carol", run.Log);
                    Assert.True((bool)User(api, "dave")["Disabled"]);
                    // disable only reaches users of the sync's origin, so eve stays enabled
                    // although she is not in the directory.
                    Assert.False((bool)User(api, "eve")["Disabled"]);
                }
            }
        }

        [Fact]
        public void DirectoryGroupSyncBuildsTheTreeUnderTheSyncRootAndDeletesStaleGroups()
        {
            // staff has the sales and dev groups as members by cn, and both of those have alice,
            // so staff is the top of this tree.
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Group("staff", "cn=sales", "cn=dev"), Group("sales", "alice"), Group("dev", "alice")))
            using (var api = new LiveApiServer())
            {
                // sales, dev and old are seeded directly under the manual Directory group; old has
                // no directory entry.
                var root = SeedGroup(api, "manual", "Directory");
                foreach (var name in new[] { "sales", "dev", "old" })
                    SeedGroup(api, "ldap", name, (int)root["Id"]);
                // syncfoldersecurityid names the root by its SecurityId, not its Id. The asserts
                // expect staff under the root, sales and dev moved under staff, and old deleted.
                using (var run = Run(api, ldap, Groups + "<directorygroupsync id=\"sync\" queryid=\"groups\" domainid=\"D1\" origin=\"ldap\" syncfoldersecurityid=\"" +
                    root["SecurityId"] + "\">" + GroupFields + "</directorygroupsync>"))
                {
                    var groups = GroupsNamed(api);
                    Assert.Equal(root["Id"], groups["staff"]["ParentId"]);
                    Assert.Equal(groups["staff"]["Id"], groups["sales"]["ParentId"]);
                    Assert.Equal(groups["staff"]["Id"], groups["dev"]["ParentId"]);
                    Assert.Equal("g-staff", (string)groups["staff"]["OriginKey"]);
                    Assert.False(groups.ContainsKey("old"));
                    Assert.Contains("DELETE of group: {\"Name\": \"old\"", run.Log);
                }
            }
        }

        [Fact]
        public void DirectoryUserGroupSyncGivesUsersTheirDirectoryGroupsAndKeepsOthers()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Person("bob", "Bob", "Brown"), Group("sales", "alice"), Group("dev", "bob")))
            using (var api = new LiveApiServer())
            {
                SeedUsers(api, "ldap", "alice:Alice:Smith", "bob:Bob:Brown");
                // sales and dev are ldap groups, local is a manual one.
                var groups = new[] { SeedGroup(api, "ldap", "sales"), SeedGroup(api, "ldap", "dev"), SeedGroup(api, "manual", "local") };
                // alice starts in dev, which the directory gives only to bob, and in local.
                AddMember(api, User(api, "alice"), groups[1]);
                AddMember(api, User(api, "alice"), groups[2]);
                // One query returns both persons and groups through the objectClass OR filter, and
                // the dn field rebuilds each user's distinguished name from uid and Base.
                using (var run = Run(api, ldap, "<query id=\"all\" datasource=\"dir\" fields=\"uid,givenName,sn,mail,name,objectClass,member,objectGUID,distinguishedName\">" +
                    "(|(objectClass=inetOrgPerson)(objectClass=groupOfNames))</query><directoryusergroupsync id=\"sync\" queryid=\"all\" domainid=\"D1\" origin=\"ldap\">" +
                    UserFields + "<field name=\"dn\">uid=$uid$,ou=people," + Base + "</field>\n</directoryusergroupsync>"))
                {
                    // alice gains sales, loses dev and keeps local, which belongs to another
                    // origin.
                    Assert.Equal("local,sales", GroupNames(User(api, "alice")));
                    Assert.Equal("dev", GroupNames(User(api, "bob")));
                }
            }
        }

        [Fact]
        public void AddGroupsForUserAddsTheQueriedUsersAndRemovesTheOthersOfTheOrigin()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith", "Engineer"), Person("bob", "Bob", "Brown", "Engineer"), Person("carol", "Carol", "Clark", "Clerk")))
            using (var api = new LiveApiServer())
            {
                // alice and bob are Engineers and carol is not, and eve is an hr user; carol and
                // eve both start in readers.
                SeedUsers(api, "ldap", "alice:Alice:Smith", "bob:Bob:Brown", "carol:Carol:Clark");
                SeedUsers(api, "hr", "eve:Eve:Evans");
                var readers = SeedGroup(api, "manual", "readers");
                AddMember(api, User(api, "carol"), readers);
                AddMember(api, User(api, "eve"), readers);
                // &amp; is the XML escape for &, so the LDAP filter ANDs objectClass with title;
                // the group element carries a SecurityId, and remove="true" lets the action take
                // the group away from users of the origin that the query no longer returns.
                using (var run = Run(api, ldap, "<query id=\"eng\" datasource=\"dir\" fields=\"uid\">(&amp;(objectClass=inetOrgPerson)(title=Engineer))</query>" +
                    "<addgroupsforuser id=\"add\" queryid=\"eng\" domainid=\"D1\" origin=\"ldap\" originkeycolumn=\"uid\" remove=\"true\"><group>" + readers["SecurityId"] + "</group>\n</addgroupsforuser>"))
                {
                    // alice and bob gain readers, and carol loses it; eve keeps it because she is
                    // outside the origin, giving the counts 2, 2, 1 and 1.
                    Assert.Contains("added 2 groups to 2 users. Removed 1 groups from 1 users.", run.Log);
                    var members = JObject.Parse(api.Call("GET", Domain + "/groups/" + readers["Id"] + "/users"))["Data"].Select(u => (string)u["OriginKey"]);
                    Assert.Equal(new[] { "alice", "bob", "eve" }, members.OrderBy(k => k));
                }
            }
        }

        /// <summary>
        /// Lowercase hex of the SHA-256 of the UTF-8 text, two digits per byte, matching the keys
        /// that $computesha256hash(uid)$ is expected to produce.
        /// </summary>
        internal static string Sha256(string text) =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));

        [Fact]
        public void ReplicateDatasetInsertsUpdatesAndDeletesRowsByTheHashedKey()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Person("bob", "Bob", "Brown")))
            using (var api = new LiveApiServer())
            {
                // The extended value list sits under the v1.0 path, made by swapping the version
                // in Domain.
                var list = Domain.Replace("v1.1", "v1.0") + "/extendedvaluelists/people";
                // Seeds alice with an old name, which the run should update, and zed, missing from
                // the directory, which deleterows should remove; bob is then the only insert,
                // which gives the counts 1, 1 and 1.
                api.Call("PATCH", list, new JArray(new JObject { ["opt"] = "insert", ["path"] = "/data/" + Sha256("alice"), ["values"] = new JArray("Old Name", "alice@example.com") },
                    new JObject { ["opt"] = "insert", ["path"] = "/data/" + Sha256("zed"), ["values"] = new JArray("Zed", "zed@example.com") }).ToString(), "application/json");
                // Each column is a template, so a stored row is the hashed key followed by the
                // columns in order, for example the alice hash, then "Alice Smith", then her mail.
                using (var run = Run(api, ldap, People + "<replicatedataset id=\"rep\" queryid=\"people\" domainid=\"D1\" referenceid=\"people\" keycolumn=\"$computesha256hash(uid)$\" deleterows=\"true\">" +
                    "<column>$givenName$ $sn$</column>\n<column>$mail$</column>\n</replicatedataset>"))
                {
                    Assert.Contains("inserts: 1, updates: 1, deletes: 1", run.Log);
                    // Each row's JSON array is joined with | and the rows are sorted, so the
                    // comparison ignores row order.
                    var rows = JObject.Parse(api.Call("GET", list))["data"].Select(r => string.Join("|", r)).OrderBy(r => r);
                    Assert.Equal(new[] { Sha256("alice") + "|Alice Smith|alice@example.com", Sha256("bob") + "|Bob Brown|bob@example.com" }.OrderBy(r => r), rows);
                }
                // A query id with no result fails the action and deletes nothing.
                using (var run = Run(api, ldap, "<replicatedataset id=\"rep\" queryid=\"absent\" domainid=\"D1\" referenceid=\"people\" keycolumn=\"uid\" deleterows=\"true\"></replicatedataset>"))
                {
                    // No summary line is logged, and both rows from the first run are still there.
                    Assert.DoesNotContain("deletes:", run.Log);
                    Assert.Equal(2, JObject.Parse(api.Call("GET", list))["data"].Count());
                }
            }
        }

        [Fact]
        public void ReplicateValueSetPostsTrimmedValuesAndDeletesTheMissing()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Person("bob", "Bob", "Brown")))
            using (var api = new LiveApiServer())
            {
                // alice is seeded with an old name and zed is not in the directory, so delete
                // should remove zed.
                api.Call("POST", Domain + "/valuesets", "{\"Namespace\":\"people\",\"Values\":[{\"key\":\"alice\",\"name\":\"Old\"},{\"key\":\"zed\",\"name\":\"Zed\"}]}", "application/json");
                // The Value template puts spaces around the full name; with trim on, the stored
                // name becomes "Alice Smith".
                using (var run = Run(api, ldap, People + "<replicatevalueset id=\"rep\" queryid=\"people\" domainid=\"D1\" typenamespace=\"people\" delete=\"true\" trim=\"true\">" +
                    "<field name=\"KeyValue\">$uid$</field>\n<field name=\"Value\"> $givenName$ $sn$ </field>\n<field name=\"Description\">$mail$</field>\n</replicatevalueset>"))
                {
                    // The 2 rows count alice updated and bob added together, and the 1 deleted is
                    // zed.
                    Assert.Contains("added/updated 2 rows, deleted 1 rows.", run.Log);
                    var values = JArray.Parse(api.Call("GET", "/api/types/people/typeinstances")).Select(v => v["Key"] + "|" + v["Name"] + "|" + v["Description"]);
                    Assert.Equal(new[] { "alice|Alice Smith|alice@example.com", "bob|Bob Brown|bob@example.com" }, values.OrderBy(v => v));
                }
            }
        }
    }
}
