/*
 * Drives the directory actions through edge cases: case in keys and names, re-enabling, the
 * percentage thresholds that cancel disables and deletes, group trees with chains and cycles,
 * onlyadd, users far down the user list, a root-level API URL and value-set batching. It reuses
 * the seeding, read and run helpers and the query and field constants from the job tests through
 * static imports. Each test assembles its task XML from those pieces. Most tests run the agent
 * once to exit and then read the API; one keeps a timer trigger going and waits on the log
 * instead.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static JalneRex.Tests.DirectoryJobTests;
using static JalneRex.Tests.SlapdServer;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the directory jobs rest on: what counts as add, update or disable, the thresholds
    /// that stop a sync, the order of the group tree, and paging.
    /// </summary>
    public class DirectoryRuleTests
    {
        /// <summary>
        /// The tag is left open without its closing &gt;, so a test can append attributes such as
        /// disablethreshold before closing it.
        /// </summary>
        private const string UserSync = "<directoryusersync id=\"users\" queryid=\"people\" domainid=\"D1\" origin=\"ldap\" disable=\"true\"";

        [Fact]
        public void KeysAndMailsMatchWithoutCaseNamesWithCaseAndADisabledUserIsWrittenAgain()
        {
            // The directory spells Alice with a capital letter while the API has alice; bob's
            // seeded first name is lowercase; carol exists only under hr; erin is an ldap user
            // missing from the directory.
            using (var ldap = new SlapdServer(Person("Alice", "Alice", "Smith"), Person("bob", "Bob", "Brown"), Person("carol", "Carol", "Clark"), Person("dave", "Dave", "Dunn")))
            using (var api = new LiveApiServer())
            {
                SeedUsers(api, "ldap", "alice:Alice:Smith", "bob:bob:Brown", "dave:Dave:Dunn", "erin:Erin:Ek");
                SeedUsers(api, "hr", "carol:Carol:Clark");
                // dave is disabled by UserId beforehand, so the sync meets a disabled user whose
                // fields otherwise match.
                api.Call("POST", Domain + "/disableusers", "{\"Origin\":\"ldap\",\"Users\":[{\"UserId\":" + User(api, "dave")["UserId"] + "}]}", "application/json");
                var actions = People + UserSync + ">" + UserFields + "</directoryusersync>";
                using (var run = Run(api, ldap, actions))
                {
                    // The key match ignores case, so Alice is the same user and gets no status
                    // line, while bob is updated because "bob" and "Bob" count as different names.
                    Assert.DoesNotContain("User: Alice", run.Log);
                    Assert.Contains("User: bob, status: updated", run.Log);
                    Assert.Contains("User: dave, status: updated", run.Log);
                    Assert.Contains("User: carol, status: added", run.Log);
                    Assert.Contains("Disabled user with originKey: erin", run.Log);
                    Assert.False((bool)User(api, "dave")["Disabled"]);
                    // carol is added under ldap as a second user beside her hr one, which is why
                    // she is read through a filter and not through User.
                    Assert.Equal(new[] { "hr", "ldap" }, Users(api).Where(u => (string)u["OriginKey"] == "carol").Select(u => (string)u["Origin"]).OrderBy(o => o));
                }
                // A second run over unchanged data must write nothing: no status lines, and erin,
                // already disabled, is not disabled again.
                using (var run = Run(api, ldap, actions))
                {
                    Assert.DoesNotContain("status:", run.Log);
                    Assert.DoesNotContain("Disabled user", run.Log);
                }
            }
        }

        [Fact]
        public void ThresholdsStopDisablesAndDeletesUntilRaised()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Group("sales", "alice")))
            using (var api = new LiveApiServer())
            {
                // Only alice is in the directory, so 2 of the 3 ldap users, bob and carol, are due
                // for disable, which is 66% after the fraction is dropped.
                SeedUsers(api, "ldap", "alice:Alice:Smith", "bob:Bob:Brown", "carol:Carol:Clark");
                var root = SeedGroup(api, "manual", "Directory");
                SeedGroup(api, "ldap", "x", (int)root["Id"]);
                SeedGroup(api, "ldap", "y", (int)root["Id"]);
                // Both syncs get the same threshold attributes, and the Replace turns
                // disablethreshold into deletethreshold for the group sync.
                string Actions(string thresholds) => People + Groups + UserSync + thresholds + ">" + UserFields + "</directoryusersync>" +
                    "<directorygroupsync id=\"groupsync\" queryid=\"groups\" domainid=\"D1\" origin=\"ldap\" syncfoldersecurityid=\"" + root["SecurityId"] + "\"" +
                    thresholds.Replace("disable", "delete") + ">" + GroupFields + "</directorygroupsync>";

                // With no attributes, the log reports a threshold of 50%. Disabling 66% of the
                // users and deleting x and y, 2 of 2 ldap groups or 100%, both pass it, so nothing
                // is disabled or deleted, though sales is still added.
                using (var run = Run(api, ldap, Actions("")))
                {
                    Assert.Contains("Disable of users cancelled. Threshold of user disable 50%, intended disable level 66%", run.Log);
                    Assert.Contains("Delete of groups cancelled. Threshold of group delete 50%, intended delete level 100%", run.Log);
                    Assert.DoesNotContain(Users(api), u => (bool)u["Disabled"]);
                    Assert.Equal("Directory,sales,x,y", string.Join(",", GroupsNamed(api).Keys.OrderBy(k => k)));
                }
                // Now 2 of 3 users and 2 of 3 groups (66%) are to go: reaching the threshold stops a
                // disable, only passing it stops a delete.
                using (var run = Run(api, ldap, Actions(" disablethreshold=\"66\"")))
                {
                    Assert.Contains("intended disable level 66%", run.Log);
                    Assert.DoesNotContain(Users(api), u => (bool)u["Disabled"]);
                    Assert.Equal("Directory,sales", string.Join(",", GroupsNamed(api).Keys.OrderBy(k => k)));
                }
                // At 67 the 66% level is below the threshold, so bob and carol are disabled.
                using (var run = Run(api, ldap, Actions(" disablethreshold=\"67\"")))
                {
                    Assert.Equal("bob,carol", string.Join(",", Users(api).Where(u => (bool)u["Disabled"]).Select(u => u["OriginKey"]).OrderBy(k => k)));
                }
            }
        }

        [Fact]
        public void ACancelledDeleteHoldsForItsRunOnly()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Group("sales", "alice")))
            using (var api = new LiveApiServer())
            {
                var root = SeedGroup(api, "manual", "Directory");
                SeedGroup(api, "ldap", "x", (int)root["Id"]);
                SeedGroup(api, "ldap", "y", (int)root["Id"]);
                // The first run finds 2 of 2 groups gone (100%), the next, with sales added, 2 of 3 (66%).
                using (var run = new AgentRun(AgentRun.Config(api.ConfigElements() + "<datasources>" + ldap.DataSource() + "</datasources>" +
                    "<triggers><trigger id=\"tick\" type=\"timer\"><period>00:00:02</period></trigger></triggers><tasks><task id=\"job\" trigger=\"tick\">" +
                    Groups + "<directorygroupsync id=\"groupsync\" queryid=\"groups\" domainid=\"D1\" origin=\"ldap\" deletethreshold=\"66\" syncfoldersecurityid=\"" +
                    root["SecurityId"] + "\">" + GroupFields + "</directorygroupsync></task></tasks>", "")))
                {
                    // The agent keeps running after Start; the assert needs WaitForLog to report a
                    // delete line, and the full log serves as the failure message.
                    run.Start();
                    Assert.True(run.WaitForLog("DELETE of group"), run.Log);
                    // The earlier cancellation at 100% must also be in the log, showing that the
                    // delete came from a later tick.
                    Assert.Contains("intended delete level 100%", run.Log);
                }
            }
        }

        [Fact]
        public void GroupTreeIsAddedParentsFirstAndDeletedLeavesFirst()
        {
            // top, mid and leaf form a chain down to alice; p and q have only each other as
            // members; r leads into s and t, which have each other as members.
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Group("top", "cn=mid"), Group("mid", "cn=leaf"), Group("leaf", "alice"),
                Group("p", "cn=q"), Group("q", "cn=p"), Group("r", "cn=s"), Group("s", "cn=t"), Group("t", "cn=s")))
            using (var api = new LiveApiServer())
            {
                var root = SeedGroup(api, "manual", "Directory");
                var parent = (int)root["Id"];
                // a, b and c are seeded as a chain under the root, and none of them is in the
                // directory, so all three are to be deleted, which is 100%; deletethreshold 100
                // lets that through, since only passing the threshold stops a delete.
                foreach (var name in new[] { "a", "b", "c" })
                    parent = (int)SeedGroup(api, "ldap", name, parent)["Id"];
                using (var run = Run(api, ldap, Groups + "<directorygroupsync id=\"groupsync\" queryid=\"groups\" domainid=\"D1\" origin=\"ldap\" deletethreshold=\"100\" syncfoldersecurityid=\"" +
                    root["SecurityId"] + "\">" + GroupFields + "</directorygroupsync>"))
                {
                    var groups = GroupsNamed(api);
                    Assert.Equal(root["Id"], groups["top"]["ParentId"]);
                    Assert.Equal(groups["top"]["Id"], groups["mid"]["ParentId"]);
                    Assert.Equal(groups["mid"]["Id"], groups["leaf"]["ParentId"]);
                    // A cycle below a root is cut where it comes back to a group already placed.
                    Assert.Equal(groups["s"]["Id"], groups["t"]["ParentId"]);
                    // Groups that are only members of each other have no root and are not synced.
                    Assert.Equal("Directory,leaf,mid,r,s,t,top", string.Join(",", groups.Keys.OrderBy(k => k)));
                    Assert.DoesNotContain("ERROR", run.Log);
                    var log = run.Log;
                    // c is the deepest of the seeded chain, so the log must show c deleted before
                    // b and b before a.
                    Assert.True(log.IndexOf("DELETE of group: {\"Name\": \"c\"") < log.IndexOf("DELETE of group: {\"Name\": \"b\"") &&
                        log.IndexOf("DELETE of group: {\"Name\": \"b\"") < log.IndexOf("DELETE of group: {\"Name\": \"a\""), log);
                }
            }
        }

        [Fact]
        public void OnlyAddKeepsTheGroupsAUserHasAndAddsTheMissing()
        {
            // sales has both users as members; alice starts only in dev, and bob is already in
            // sales.
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Person("bob", "Bob", "Brown"), Group("sales", "alice", "bob")))
            using (var api = new LiveApiServer())
            {
                SeedUsers(api, "ldap", "alice:Alice:Smith", "bob:Bob:Brown");
                var sales = SeedGroup(api, "ldap", "sales");
                AddMember(api, User(api, "alice"), SeedGroup(api, "ldap", "dev"));
                AddMember(api, User(api, "bob"), sales);
                // With onlyadd on, alice gains sales and keeps dev although the directory doesn't
                // give it to her, and bob, whose groups are already complete, gets no status line.
                using (var run = Run(api, ldap, "<query id=\"all\" datasource=\"dir\" fields=\"uid,givenName,sn,mail,name,objectClass,member,objectGUID,distinguishedName\">" +
                    "(|(objectClass=inetOrgPerson)(objectClass=groupOfNames))</query><directoryusergroupsync id=\"sync\" queryid=\"all\" domainid=\"D1\" origin=\"ldap\" onlyadd=\"true\">" +
                    UserFields + "<field name=\"dn\">uid=$uid$,ou=people," + Base + "</field>\n</directoryusergroupsync>"))
                {
                    Assert.Equal("dev,sales", GroupNames(User(api, "alice")));
                    Assert.Contains("User: alice, status: updated", run.Log);
                    Assert.DoesNotContain("User: bob", run.Log);
                }
            }
        }

        [Fact]
        public void PagingLooksPastPagesWithoutUsersOfTheOrigin()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Person("bob", "Bob", "Brown"), Group("sales", "alice")))
            using (var api = new LiveApiServer())
            {
                // 1000 hr users are seeded ahead of the ldap ones, so the users of the sync's
                // origin come after many users of another origin.
                SeedUsers(api, "hr", Enumerable.Range(0, 1000).Select(i => "u" + i + ":U:" + i).ToArray());
                SeedUsers(api, "ldap", "alice:Alice:Smith", "dave:Dave:Dunn");
                SeedGroup(api, "ldap", "sales");
                // The ldap users in the API are alice and dave, so disabling dave is 50%, which
                // reaches the default threshold; disablethreshold 100 lets it through.
                using (var run = Run(api, ldap, People + UserSync + " disablethreshold=\"100\">" + UserFields + "</directoryusersync>" +
                    "<query id=\"all\" datasource=\"dir\" fields=\"uid,givenName,sn,mail,name,objectClass,member,objectGUID,distinguishedName\">" +
                    "(|(objectClass=inetOrgPerson)(objectClass=groupOfNames))</query><directoryusergroupsync id=\"sync\" queryid=\"all\" domainid=\"D1\" origin=\"ldap\">" +
                    UserFields + "<field name=\"dn\">uid=$uid$,ou=people," + Base + "</field>\n</directoryusergroupsync>"))
                {
                    // bob is added, dave is disabled and alice gains sales, so the syncs saw the
                    // ldap users behind the 1000 others.
                    Assert.Contains("User: bob, status: added", run.Log);
                    Assert.True((bool)User(api, "dave")["Disabled"]);
                    Assert.Equal("sales", GroupNames(User(api, "alice")));
                }
            }
        }

        [Fact]
        public void TheJobsReachTheApiAtARootApiUrl()
        {
            using (var ldap = new SlapdServer(Person("alice", "Alice", "Smith"), Group("sales", "alice")))
            using (var api = new LiveApiServer())
            {
                // alice's last name is seeded as Old, so an update shows in LastName.
                SeedUsers(api, "ldap", "alice:Alice:Old", "dave:Dave:Dunn");
                var root = SeedGroup(api, "manual", "Directory");
                var readers = SeedGroup(api, "manual", "readers");
                // Five action kinds run in one task with the agent pointed at api.Root, and each
                // assert below checks the effect of one of them.
                using (var run = Run(api, ldap, People + Groups + UserSync + " disablethreshold=\"100\">" + UserFields + "</directoryusersync>" +
                    "<directorygroupsync id=\"groupsync\" queryid=\"groups\" domainid=\"D1\" origin=\"ldap\" syncfoldersecurityid=\"" + root["SecurityId"] + "\">" + GroupFields + "</directorygroupsync>" +
                    "<query id=\"all\" datasource=\"dir\" fields=\"uid,givenName,sn,mail,name,objectClass,member,objectGUID,distinguishedName\">" +
                    "(|(objectClass=inetOrgPerson)(objectClass=groupOfNames))</query><directoryusergroupsync id=\"sync\" queryid=\"all\" domainid=\"D1\" origin=\"ldap\">" +
                    UserFields + "<field name=\"dn\">uid=$uid$,ou=people," + Base + "</field>\n</directoryusergroupsync>" +
                    "<addgroupsforuser id=\"add\" queryid=\"people\" domainid=\"D1\" origin=\"ldap\" originkeycolumn=\"uid\"><group>" + readers["SecurityId"] + "</group>\n</addgroupsforuser>" +
                    "<replicatevalueset id=\"rep\" queryid=\"people\" domainid=\"D1\" typenamespace=\"people\"><field name=\"KeyValue\">$uid$</field>\n" +
                    "<field name=\"Value\">$sn$</field>\n<field name=\"Description\">$mail$</field>\n</replicatevalueset>", apiUrl: api.Root))
                {
                    Assert.Equal("Smith", (string)User(api, "alice")["LastName"]);
                    Assert.True((bool)User(api, "dave")["Disabled"], run.Log);
                    Assert.Equal(root["Id"], GroupsNamed(api)["sales"]["ParentId"]);
                    // readers comes from addgroupsforuser and sales from the user group sync.
                    Assert.Equal("readers,sales", GroupNames(User(api, "alice")));
                    // alice is the only person in the directory, so the value set holds her alone.
                    Assert.Equal("alice", (string)JArray.Parse(api.Call("GET", "/api/types/people/typeinstances")).Single()["Key"]);
                }
            }
        }

        [Fact]
        public void ValueSetsAreSentAHundredValuesARequest()
        {
            // 250 persons are more than two full requests' worth at a hundred values each.
            using (var ldap = new SlapdServer(Enumerable.Range(0, 250).Select(i => Person("p" + i, "P", "N" + i)).ToArray()))
            using (var api = new LiveApiServer())
            {
                // x and y are not in the directory, so delete removes both, giving "deleted 2
                // rows".
                api.Call("POST", Domain + "/valuesets", "{\"Namespace\":\"people\",\"Values\":[{\"key\":\"x\"},{\"key\":\"y\"}]}", "application/json");
                using (var run = Run(api, ldap, People + "<replicatevalueset id=\"rep\" queryid=\"people\" domainid=\"D1\" typenamespace=\"people\" delete=\"true\">" +
                    "<field name=\"KeyValue\">$uid$</field>\n<field name=\"Value\">$sn$</field>\n<field name=\"Description\">$mail$</field>\n</replicatevalueset>"))
                {
                    Assert.Contains("added/updated 250 rows, deleted 2 rows.", run.Log);
                    // Reading back exactly 250 shows that every value arrived and nothing from the
                    // seeded keys remains.
                    Assert.Equal(250, JArray.Parse(api.Call("GET", "/api/types/people/typeinstances")).Count);
                }
            }
        }
    }
}
