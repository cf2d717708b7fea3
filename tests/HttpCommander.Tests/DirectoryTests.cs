/*
 * Tests the sign-in modes backed by a directory, and the libraries under them. EDirectoryTests
 * signs in by LDAP bind on its own host and checks which root folders and admin lists each user
 * gets. ShibbolethTests sends the identity agent's headers with each request to another host.
 * DirectoryLibraryTests calls the libraries directly, with no host: Group Policy drive import into
 * the folder store, user and group filter expressions, LDAP path and user name parsing, the AD
 * account file and the IIS manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ADManagement;
using IISHelper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>eDirectory mode: sign-in by an LDAP bind, users, groups and group folders from the directory (slapd).</summary>
    [Collection("edirectory host")]
    public class EDirectoryTests
    {
        private readonly EDirectoryHostFixture host;

        public EDirectoryTests(EDirectoryHostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Returns the root folder names the client's user sees in the tree, in the tree's order.
        /// </summary>
        private static string[] RootFolders(Client client)
        {
            return client.Result("TreeHandler.ashx", "Tree", "Load", "root", "root").Select(n => (string)n["text"]).ToArray();
        }

        [Fact]
        public void SignIn_BindsToTheDirectory_AndTheGroupsAndFilterChooseTheFolders()
        {
            using (var bob = new Client(host))
            using (var alice = new Client(host))
            {
                // A wrong password is refused with 403, and the same client can still sign in
                // afterwards.
                Assert.Equal(HttpStatusCode.Forbidden, bob.SignIn("bob", "wrong").StatusCode);
                Assert.Equal(HttpStatusCode.Found, bob.SignIn("bob", "bob-pw").StatusCode);
                // The first user sees only Staff and, not being admin, gets a null result from
                // GetUsers.
                Assert.Equal(new[] { "Staff" }, RootFolders(bob));
                Assert.Equal(JTokenType.Null, bob.Result("AdminHandler.ashx", "Admin", "GetUsers").Type);

                Assert.Equal(HttpStatusCode.Found, alice.SignIn("alice", "alice-pw").StatusCode);
                // The second user sees three roots in this order and may list users and groups.
                // Group members come back by their short account names.
                Assert.Equal(new[] { "Staff", "Board", "Filtered" }, RootFolders(alice));
                Assert.Equal(new[] { "alice", "bob" }, alice.Result("AdminHandler.ashx", "Admin", "GetUsers").Select(u => (string)u["name"]));
                var groups = alice.Result("AdminHandler.ashx", "Admin", "GetGroups");
                Assert.Equal(new[] { "alice", "bob" }, groups.Single(g => (string)g["name"] == "staff")["users"].Select(u => (string)u));
                Assert.Equal(new[] { "alice" }, groups.Single(g => (string)g["name"] == "managers")["users"].Select(u => (string)u));
            }
            // Mono's LDAP reader thread may throw when a connection is disposed: the server goes on answering.
            for (int i = 0; i < 50; i++)
                using (var client = new Client(host))
                {
                    // Even i signs in the first user and odd i the second, each on a new client.
                    // The root count must stay 1 or 3 every time, so each fresh sign-in is checked
                    // against the directory again.
                    Assert.Equal(HttpStatusCode.Found, client.SignIn(i % 2 == 0 ? "bob" : "alice", i % 2 == 0 ? "bob-pw" : "alice-pw").StatusCode);
                    Assert.Equal(i % 2 == 0 ? 1 : 3, RootFolders(client).Length);
                }
        }
    }

    /// <summary>Shibboleth mode: the user and groups come from the headers of the identity provider's agent.</summary>
    [Collection("shibboleth host")]
    public class ShibbolethTests
    {
        private readonly ShibbolethHostFixture host;

        public ShibbolethTests(ShibbolethHostFixture host)
        {
            this.host = host;
        }

        private HttpResponseMessage Post(string handler, string body, params string[] headers)
        {
            // Uses a new HttpClient per request, so no cookie or session from an earlier request
            // goes with it, only the headers given.
            using (var http = new HttpClient { BaseAddress = host.BaseUri })
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "Handlers/" + handler) { Content = new StringContent(body) };
                // headers holds names and values in turn, so the loop steps by two. An odd count
                // throws at headers[i + 1].
                for (int i = 0; i < headers.Length; i += 2)
                    request.Headers.Add(headers[i], headers[i + 1]);
                var response = http.SendAsync(request).Result;
                // Buffers the body before the HttpClient is disposed, so the caller can still read
                // it.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        [Fact]
        public void TheAgentsHeaders_SignTheUserInWithItsGroups_AndARequestWithoutThemIsRefused()
        {
            const string tree = "{\"action\":\"Tree\",\"method\":\"Load\",\"data\":[\"root\",\"root\"],\"type\":\"rpc\",\"tid\":1}";
            // Without the agent's headers the handler answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("TreeHandler.ashx", tree).StatusCode);
            JToken Roots(params string[] headers) => JObject.Parse(Post("TreeHandler.ashx", tree, headers).Content.ReadAsStringAsync().Result)["result"];
            // The member header lists groups separated by semicolons. Adding researchers opens the
            // Research folder, while staff alone gives no root folder.
            Assert.Equal(new[] { "Research" }, Roots("remote-user", "carol@idp.example", "member", "staff;researchers").Select(n => (string)n["text"]));
            Assert.Empty(Roots("remote-user", "dave@idp.example", "member", "staff"));

            // Sends GetUsers with only a remote-user header and null data. The answer lists the
            // earlier user under the part before the @, with the full header value as email.
            var users = JObject.Parse(Post("AdminHandler.ashx", "{\"action\":\"Admin\",\"method\":\"GetUsers\",\"data\":null,\"type\":\"rpc\",\"tid\":2}",
                "remote-user", "admin@idp.example").Content.ReadAsStringAsync().Result)["result"];
            Assert.Equal("carol@idp.example", (string)users.Single(u => (string)u["name"] == "carol")["email"]);
        }
    }

    /// <summary>The directory libraries and the rules the sign-in modes rest on.</summary>
    public class DirectoryLibraryTests
    {
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hc-directory-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void GroupPolicyDrives_AreImportedFromAFile_WithTheirFilterAsQuery()
        {
            string dir = TempDir();
            // An empty folder store for the import to fill.
            File.WriteAllText(Path.Combine(dir, "Folders.xml"), "<Folders />");
            // Three drives: one with a label, a group filter and a negated user filter; one with
            // no label; and one whose action is D.
            File.WriteAllText(Path.Combine(dir, "Drives.xml"), @"<Drives>
  <Drive name=""S:"" desc=""Team share""><Properties action=""U"" path=""\\fs\team"" label=""Team"" letter=""S"" />
    <Filters><FilterGroup bool=""AND"" not=""0"" name=""EXAMPLE\staff"" sid=""S-1-5-21-1-2-3-1101"" />
      <FilterUser bool=""AND"" not=""1"" name=""EXAMPLE\bob"" sid=""S-1-5-21-1-2-3-1102"" /></Filters></Drive>
  <Drive name=""P:""><Properties action=""U"" path=""\\fs\public"" letter=""P"" /></Drive>
  <Drive name=""X:""><Properties action=""D"" path=""\\fs\old"" letter=""X"" /></Drive>
</Drives>");
            try
            {
                var folders = new XmlFolderManager(Path.Combine(dir, "Folders.xml"));
                // Two folders are added, because the drive with action D is left out.
                var result = GPOLDrivesHelper.LoadDrives(false, Path.Combine(dir, "Drives.xml"), false, folders);
                Assert.Null(result.Error);
                Assert.Equal(2, result.Added);
                var team = folders.GetFolders().Single(f => f.Name == "Team");
                Assert.Equal(@"\\fs\team", team.Location);
                // Each filter entry becomes one term, and the terms are joined by the entry's bool
                // value. not="1" wraps the user term in (!...), so the folder is for staff members
                // except that one user.
                Assert.Equal(@"(&(group=""EXAMPLE\staff"")(!(user=""EXAMPLE\bob"")))", team.Filter);
                // The drive without a label is named by its letter.
                Assert.Equal("P", folders.GetFolders().Single(f => f.Location == @"\\fs\public").Name);

                // Evaluates the filter with a domain, a user and groups. A staff member passes,
                // the excluded user fails although in staff, and a user only in sales fails the
                // group term.
                var filter = UserGroupFilterHelper.GetTree(team.Filter);
                Assert.True(filter.Calc("EXAMPLE", "alice", "staff"));
                Assert.False(filter.Calc("EXAMPLE", "bob", "staff"));
                Assert.False(filter.Calc("EXAMPLE", "carol", "sales"));
                // A second manager reading the same file gets the filter back unchanged with the
                // folder.
                var saved = new XmlFolderManager(Path.Combine(dir, "Folders.xml")).GetFolders("carol", new List<string>());
                Assert.Equal(team.Filter, saved.Single(f => f.Name == "Team").Filter);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UserGroupFilters_MatchWildcardsAndDomains_AndRefuseBrokenSyntax()
        {
            // The user term has a * wildcard and a domain; the group term has a ? wildcard and no
            // domain.
            var anyAdmin = UserGroupFilterHelper.GetTree(@"(|(user=""EXAMPLE\adm*"")(group=""?ales""))");
            // adm* matches a longer name in domain EXAMPLE, and also a name that already carries
            // the domain prefix. The same user term fails in OTHER, but there the group sales
            // still matches ?ales, since the group term has no domain.
            Assert.True(anyAdmin.Calc("EXAMPLE", "administrator"));
            Assert.True(anyAdmin.Calc("EXAMPLE", "EXAMPLE\\admin"));
            Assert.False(anyAdmin.Calc("OTHER", "admin"));
            Assert.True(anyAdmin.Calc("OTHER", "carol", "sales"));
            // A user term in name@domain form matches that user in the domain after the @.
            Assert.True(UserGroupFilterHelper.GetTree(@"(user=""carol@example.org"")").Calc("example.org", "carol"));
            // An unbalanced expression throws instead of being read partly.
            Assert.ThrowsAny<Exception>(() => UserGroupFilterHelper.GetTree(@"(&(user=""x"")"));
        }

        [Fact]
        public void LdapPaths_AndUserNames_AreTakenApart()
        {
            Assert.True(LdapPath.ParseLdapPath("ldap://127.0.0.1:389/uid=alice,ou=people,dc=example,dc=org", out string server, out string dn));
            Assert.Equal("127.0.0.1:389", server);
            Assert.Equal("uid=alice,ou=people,dc=example,dc=org", dn);
            // The escaped comma stays escaped in the DN taken from the ADsPath. ParseDN unescapes
            // it into name and value rows.
            Assert.Equal("cn=a\\,b,dc=example", LdapPath.GetDNByADsPath("LDAP://cn=a\\,b,dc=example"));
            Assert.Equal(new[,] { { "cn", "a,b" }, { "dc", "example" } }, LdapPath.ParseDN("cn=a\\,b,dc=example"));
            // Filter special characters become a backslash followed by two hex digits, as LDAP
            // string filters require.
            Assert.Equal("\\28x\\2A\\29", LdapPath.EscapeFilter("(x*)"));

            Assert.Equal("alice", AccountUtils.GetSimpleUserName("EXAMPLE\\alice"));
            Assert.Equal("alice", AccountUtils.GetSimpleUserName("alice@example.org"));
            Assert.Equal("example.org", AccountUtils.GetDomainPartOfName("alice@example.org"));
            AccountUtils.ParseUserName("EXAMPLE\\alice", out string domain, out string user);
            Assert.Equal(new[] { "EXAMPLE", "alice" }, new[] { domain, user });
        }

        [Fact]
        public void ADAccounts_SurviveTheRoundTripThroughTheirFile()
        {
            string dir = TempDir();
            try
            {
                // Builds one group and one user, links them both ways by SID, then saves them to
                // the file and loads them back.
                var accounts = new ADAccounts();
                var staff = new ADGroup("S-1-5-21-1-2-3-1101", "staff", "staff@example.org", null);
                var alice = new ADUser("S-1-5-21-1-2-3-1001", "alice", "alice@example.org", null, @"\\fs\home\alice");
                alice.Groups.Add(staff.Sid);
                staff.Users.Add(alice.Sid);
                accounts.ADGroups.Add(staff);
                accounts.ADUsers.Add(alice);
                string file = Path.Combine(dir, "ADAccounts.xml");
                ADManagementHelper.SaveAccountsToFile(accounts, file);

                var loaded = ADManagementHelper.LoadAccountsFromFile(file);
                var user = loaded.FindUser("alice");
                Assert.Equal(@"\\fs\home\alice", user.HomeFolder);
                Assert.Equal("S-1-5-21-1-2-3-1001", user.ObjectSid.Value);
                // Membership is stored as a SID and resolved back to the group by FindGroupBySid
                // after loading.
                Assert.Equal("staff", loaded.FindGroupBySid(user.Groups.Single()).Name);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void IIS7Manager_ReadsAndChangesTheSitesAndPoolsOfTheServer()
        {
            // Registers a site with one application, and a pool, through ServerManager and commits
            // them, so the IIS manager below reads them from the server configuration.
            using (var server = new Microsoft.Web.Administration.ServerManager())
            {
                var site = server.Sites.Add("HttpCommander", "/srv/httpcommander", 8081);
                site.Applications.Add("/files", "/srv/files");
                server.ApplicationPools.Add("HttpCommanderPool").ProcessModel.MaxProcesses = 2;
                server.CommitChanges();
            }
            // The factory returns an IIS7Manager in this setup.
            IISManager iis = IISManagerFactory.Create();
            Assert.IsType<IIS7Manager>(iis);
            string id = iis.GetWebSites().Single(s => s.Name == "HttpCommander").Id;
            // The site URL is built from the port of the site's binding.
            Assert.Equal("http://localhost:8081/", iis.GetSiteUrl(id));
            Assert.Equal(new[] { "files" }, iis.GetAppsAndVDirs(id));
            var pool = iis.GetAppPool("HttpCommanderPool");
            // Only MaxProcesses was set above. The version, pipeline mode and identity are read
            // back as the pool was created.
            Assert.Equal(new object[] { "v4.0", true, "ApplicationPoolIdentity", 2L }, new object[] { pool.NetVersion, pool.IntegratedMode, pool.IdentityType, pool.MaxProcesses });

            // The root of the new site starts with anonymous authentication.
            Assert.Equal(IISAuth.Anonymous, iis.GetWebVirtualDir(id, "/").Auth);
            iis.SetBasicAuth(id, "/");
            Assert.Equal(IISAuth.Basic, iis.GetWebVirtualDir(id, "/").Auth);
            // The application is reached by different path forms: "files", "files" with an empty
            // sub path, and "/files/". All of them name the same virtual directory.
            iis.SetBasicAuth(id, "files");
            Assert.Equal(IISAuth.Basic, iis.GetWebVirtualDir(id, "files", "").Auth);
            iis.SetAnonymousAuthentication(id, "files", null);
            Assert.Equal(IISAuth.Anonymous, iis.GetWebVirtualDir(id, "/files/").Auth);
            // After the removal the site lists no applications or virtual directories.
            iis.RemoveApplication(id, "files");
            Assert.Empty(iis.GetAppsAndVDirs(id));
        }
    }
}
