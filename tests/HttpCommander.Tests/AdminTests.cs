/*
 * Drives the admin back end over HTTP on a shared host. Each test signs in with a Client, calls
 * Admin methods of AdminHandler.ashx as Ext.Direct requests and checks the JSON answers, and in
 * some tests the XML files under the host's data folder as well. Tests in the "host" collection
 * run one after another against the same fixture. So the tests that add users, groups or folder
 * entries delete them again before they end. Other tests fetch the WebForms pages (AdminStart,
 * Diagnostics, ForceLogout, Captcha) or post back to them. DemoModeTests runs against a separate
 * demo host where the starting accounts and folders are protected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>The Admin actions, the stores behind them and the admin pages, over HTTP.</summary>
    [Collection("host")]
    public class AdminTests
    {
        /// <summary>
        /// One fixture instance serves every test class in the "host" collection, so its data
        /// folder and activity log carry over from test to test.
        /// </summary>
        private readonly HostFixture host;

        public AdminTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Signs a new client in. The password defaults to the user name, which fits the
        /// admin/admin and demo/demo accounts the start page names. Success shows as 302 Found
        /// because the client does not follow redirects.
        /// </summary>
        private Client SignedIn(string user, string password = null)
        {
            var client = new Client(host);
            Assert.Equal(HttpStatusCode.Found, client.SignIn(user, password ?? user).StatusCode);
            return client;
        }

        /// <summary>
        /// Returns only the result of one Admin call. Client.Result throws when the answer is not
        /// of type rpc, so a server-side exception fails the test here.
        /// </summary>
        private static JToken Admin(Client client, string method, params object[] data)
        {
            return client.Result("AdminHandler.ashx", "Admin", method, data);
        }

        /// <summary>
        /// The Admin actions report their own outcome in a status field inside the result, apart
        /// from the Ext.Direct envelope.
        /// </summary>
        private static void Success(JToken answer)
        {
            Assert.Equal("success", (string)answer["status"]);
        }

        [Fact]
        public void Folders_AreAddedUpdatedAndDeleted_WithUserAndGroupPermissions()
        {
            // Makes the Team directory on disk under the host's data folder before AddFolder
            // refers to it by the %APPROOT%/Data/Team pattern.
            Directory.CreateDirectory(Path.Combine(host.DataDir, "Team"));
            using (var admin = SignedIn("admin"))
            using (var demo = SignedIn("demo"))
            {
                // The user 'demo' gets an explicit upload:false and the Users group gets
                // del:false, which lets the checks below tell the two sources apart.
                var folder = JObject.Parse(@"{name:'Team',path:'%APPROOT%/Data/Team',description:'team files',
                    userPerms:[{identityName:'demo',upload:false}],groupPerms:[{identityName:'Users',del:false}]}");
                Success(Admin(admin, "AddFolder", folder));
                var listed = Admin(admin, "GetFolders").Single(f => (string)f["name"] == "Team");
                Assert.False((bool)listed["userPerms"][0]["upload"]);
                Assert.Equal("Users", (string)listed["groupPerms"][0]["identityName"]);
                // The same permission is checked in Folders.xml, where the boolean is stored as
                // lowercase text.
                var stored = XElement.Load(Path.Combine(host.DataDir, "Folders.xml")).Elements("Folder").Single(f => (string)f.Element("Name") == "Team");
                Assert.Equal("false", (string)stored.Element("UserPermissions").Element("Permission").Element("Upload"));

                // A tree node carries its permissions as a JSON string, so that string is parsed a
                // second time before upload is read.
                var demoTeam = demo.Result("TreeHandler.ashx", "Tree", "Load", "root", "root").Single(n => (string)n["text"] == "Team");
                Assert.False((bool)JObject.Parse((string)demoTeam["permissions"])["upload"]);

                // The same object is sent back with the user entries emptied, so only the Users
                // group entry still applies to 'demo'.
                folder["description"] = "renamed team files";
                folder["userPerms"] = new JArray();
                Success(Admin(admin, "UpdateFolder", folder));
                // With no user entry, the rights of 'demo' come from the Users group. Upload now
                // reads true while del stays false, as the group entry set it.
                var groupPermission = JObject.Parse((string)demo.Result("TreeHandler.ashx", "Tree", "Load", "root", "root").Single(n => (string)n["text"] == "Team")["permissions"]);
                Assert.True((bool)groupPermission["upload"]);
                Assert.False((bool)groupPermission["del"]);

                Success(Admin(admin, "DeleteFolder", new JObject(new JProperty("name", "Team"))));
                Assert.DoesNotContain("Team", Admin(admin, "GetFolders").Select(f => (string)f["name"]));
                // Deleting the same name a second time answers status error instead of success.
                Assert.Equal("error", (string)Admin(admin, "DeleteFolder", new JObject(new JProperty("name", "Team")))["status"]);
            }
        }

        [Fact]
        public void Folders_OutsideTheAllowedPathsAreRefused_AndTheAllowedPathsAreListed()
        {
            using (var admin = SignedIn("admin"))
            {
                // /tmp lies outside the allowed paths, and the error message names the allowed
                // root pattern.
                var outside = Admin(admin, "AddFolder", JObject.Parse("{name:'Temp',path:'/tmp',userPerms:[],groupPerms:[]}"));
                Assert.Equal("error", (string)outside["status"]);
                Assert.Contains("%APPROOT%/Data", (string)outside["message"]);

                // The first allowed path is the root pattern itself. Configured folders such as
                // Documents appear in the same list.
                var allowed = Admin(admin, "GetAllowedFolders").Select(f => (string)f["path"]).ToArray();
                Assert.Equal("%APPROOT%/Data", allowed[0]);
                Assert.Contains("%APPROOT%/Data/Documents", allowed);

                // TestAccess reports on a path without failing. An existing folder gives success
                // true; a missing one gives success false with error false, so a missing folder
                // does not count as an error.
                var good = Admin(admin, "TestAccess", new JObject(new JProperty("path", "%APPROOT%/Data/Documents")));
                Assert.True((bool)good["success"]);
                var bad = Admin(admin, "TestAccess", new JObject(new JProperty("path", "%APPROOT%/Data/Nowhere")));
                Assert.False((bool)bad["success"]);
                Assert.False((bool)bad["error"]);
            }
        }

        [Fact]
        public void Users_AreAddedRenamedAndDeleted_AndTheirGroupsFollow()
        {
            using (var admin = SignedIn("admin"))
            {
                // The group is created with the new user as its member, so the rename below can be
                // seen to reach the group.
                Success(Admin(admin, "AddUser", JObject.Parse("{name:'carol',password:'c1',email:'carol@localhost'}")));
                Success(Admin(admin, "AddGroup", JObject.Parse("{name:'Carols',users:['carol']}")));
                Assert.Equal("carol@localhost", (string)Admin(admin, "GetUsers").Single(u => (string)u["name"] == "carol")["email"]);

                // origName picks the account and name is its new name. The membership is rewritten
                // to the new name, and the password is kept, as the sign-in with the old password
                // below shows.
                Success(Admin(admin, "UpdateUser", JObject.Parse("{name:'caroline',email:'caroline@localhost',origName:'carol'}")));
                var users = Admin(admin, "GetUsers").Select(u => (string)u["name"]).ToArray();
                Assert.Contains("caroline", users);
                Assert.DoesNotContain("carol", users);
                Assert.Equal(new[] { "caroline" }, Admin(admin, "GetGroups").Single(g => (string)g["name"] == "Carols")["users"].Select(u => (string)u).ToArray());
                using (var renamed = new Client(host))
                    Assert.Equal(HttpStatusCode.Found, renamed.SignIn("caroline", "c1").StatusCode);

                // The delete succeeds with the name in capitals, so account names match without
                // regard to case. It also removes the user from the group.
                Success(Admin(admin, "DeleteUser", new JObject(new JProperty("name", "CAROLINE"))));
                Assert.Empty(Admin(admin, "GetGroups").Single(g => (string)g["name"] == "Carols")["users"]);
                // A second delete of the same account answers the not-found message.
                var missing = Admin(admin, "DeleteUser", new JObject(new JProperty("name", "caroline")));
                Assert.Equal("The user is not found.", (string)missing["message"]);
                Success(Admin(admin, "DeleteGroup", new JObject(new JProperty("name", "Carols"))));

                // The account file no longer holds the name after the delete.
                var accounts = XElement.Load(Path.Combine(host.DataDir, "Accounts.xml"));
                Assert.DoesNotContain("caroline", accounts.Descendants("Name").Select(n => n.Value));
            }
        }

        [Fact]
        public void Passwords_AreChangedWithTheOldOne_AndSetByTheAdministrator()
        {
            using (var admin = SignedIn("admin"))
            {
                Success(Admin(admin, "AddUser", JObject.Parse("{name:'dave',password:'d1'}")));
                // ChangePasswordUser checks the old password first. A wrong one is refused with
                // "Invalid password." and the password stays d1, as the next call shows.
                var wrong = Admin(admin, "ChangePasswordUser", JObject.Parse("{name:'dave','old-password':'nope','new-password':'d2'}"));
                Assert.Equal("Invalid password.", (string)wrong["message"]);
                Success(Admin(admin, "ChangePasswordUser", JObject.Parse("{name:'dave','old-password':'d1','new-password':'d2'}")));
                using (var dave = new Client(host))
                {
                    // A refused sign-in answers 403 Forbidden, so the old password no longer works
                    // after the change.
                    Assert.Equal(HttpStatusCode.Forbidden, dave.SignIn("dave", "d1").StatusCode);
                    Assert.Equal(HttpStatusCode.Found, dave.SignIn("dave", "d2").StatusCode);
                }
                // SetUserPassword takes only the new password and needs no old one.
                Success(Admin(admin, "SetUserPassword", JObject.Parse("{name:'dave',password:'d3'}")));
                using (var dave = new Client(host))
                    Assert.Equal(HttpStatusCode.Found, dave.SignIn("dave", "d3").StatusCode);
                Success(Admin(admin, "DeleteUser", new JObject(new JProperty("name", "dave"))));
            }
        }

        [Fact]
        public void Groups_AreAddedRenamedAndDeleted()
        {
            using (var admin = SignedIn("admin"))
            {
                Success(Admin(admin, "AddGroup", JObject.Parse("{name:'Staff',users:['demo']}")));
                // origName 'staff' finds the group created as 'Staff', so group names match
                // without regard to case. The update renames the group and replaces its member
                // list.
                Success(Admin(admin, "UpdateGroup", JObject.Parse("{name:'Team',users:['demo','admin'],origName:'staff'}")));
                var groups = Admin(admin, "GetGroups");
                Assert.DoesNotContain("Staff", groups.Select(g => (string)g["name"]));
                // The members come back in the order they were sent.
                Assert.Equal(new[] { "demo", "admin" }, groups.Single(g => (string)g["name"] == "Team")["users"].Select(u => (string)u).ToArray());
                Success(Admin(admin, "DeleteGroup", new JObject(new JProperty("name", "team"))));
                // Deleting the same group again answers the not-found message.
                Assert.Equal("The group is not found.", (string)Admin(admin, "DeleteGroup", new JObject(new JProperty("name", "team")))["message"]);
            }
        }

        [Fact]
        public void GetLog_PagesAndSortsTheActivityOfTheHandlers()
        {
            using (var admin = SignedIn("admin"))
            {
                // Opening Documents/Archive in the grid, sorted by name ascending, writes an
                // OpenFolder entry to the activity log for the signed-in user.
                admin.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "Documents/Archive");
                // GetLog takes start, limit, sort field and direction. With date DESC the newest
                // entries come first: the OpenFolder just made, then the Login written by
                // SignedIn. The total also counts entries from earlier tests on the shared host,
                // so only a lower bound is checked.
                var page = Admin(admin, "GetLog", 0, 2, "date", "DESC");
                Assert.True((long)page["total"] >= 2);
                Assert.Equal(2, page["data"].Count());
                Assert.Equal("OpenFolder", (string)page["data"][0]["type"]);
                Assert.Equal("Documents/Archive", (string)page["data"][0]["info"]);
                Assert.Equal("admin", (string)page["data"][0]["user"]);
                Assert.Equal("Login", (string)page["data"][1]["type"]);

                // The limit of 1000 is meant to take the whole log in one page. Sorting by type
                // must give the same order as sorting the returned types in memory.
                var byType = Admin(admin, "GetLog", 0, 1000, "type", "ASC")["data"].Select(r => (string)r["type"]).ToArray();
                Assert.Equal(byType.OrderBy(t => t).ToArray(), byType);
            }
        }

        [Fact]
        public void TheAdminActions_AnswerNullToOthers_AndTheWindowsListsAreEmptyInFormsMode()
        {
            using (var demo = SignedIn("demo"))
            using (var admin = SignedIn("admin"))
            {
                // For a non-admin the Admin methods answer a null result instead of an Ext.Direct
                // exception, so Result does not throw. The same holds for paged and modifying
                // calls such as GetLog and DeleteUser.
                foreach (string method in new[] { "GetUsers", "GetGroups", "GetFolders", "GetSharedFolders", "GetAllowedFolders" })
                    Assert.Equal(JTokenType.Null, demo.Result("AdminHandler.ashx", "Admin", method).Type);
                Assert.Equal(JTokenType.Null, demo.Result("AdminHandler.ashx", "Admin", "GetLog", 0, 10, "date", "ASC").Type);
                Assert.Equal(JTokenType.Null, demo.Result("AdminHandler.ashx", "Admin", "DeleteUser", JObject.Parse("{name:'admin'}")).Type);

                // In Forms mode the lists of shared folders and of DACL users and groups are
                // empty, even for the administrator.
                Assert.Empty(Admin(admin, "GetSharedFolders"));
                Assert.Empty(Admin(admin, "GetUsersFromDACL", "Documents"));
                Assert.Empty(Admin(admin, "GetGroupsFromDACL", "Documents"));
            }
        }

        [Fact]
        public void Errors_OfTheHandlersGoToTheErrorLog()
        {
            using (var admin = SignedIn("admin"))
            {
                // A failing admin action also writes an entry to Errors.xml, named after the
                // exception type and holding its message and the request URL. Last() expects new
                // entries to be appended at the end.
                Admin(admin, "DeleteGroup", new JObject(new JProperty("name", "no-such-group")));
                var errors = XElement.Load(Path.Combine(host.DataDir, "Errors.xml"));
                var last = errors.Elements().Last();
                Assert.Equal("System.Exception", last.Name.LocalName);
                Assert.Equal("The group is not found.", (string)last.Element("Message"));
                Assert.EndsWith("/Handlers/AdminHandler.ashx", (string)last.Element("Url"));
            }
        }

        [Fact]
        public void AdminStart_ShowsTheStartLinksWithTheFormsAccounts()
        {
            using (var anonymous = new Client(host))
            {
                // The start page is fetched with no sign-in.
                string page = anonymous.GetString("AdminStart.aspx");
                Assert.Contains("href=\"Diagnostics.aspx\"", page);
                Assert.Contains("By default you can login as <b>admin/admin</b> or <b>demo/demo</b> users.", page);
            }
        }

        [Fact]
        public void Diagnostics_ReportsToTheAdministrator_SendsATestMailAndChecksAPath()
        {
            // A non-admin gets the page with a refusal instead of the report.
            using (var demo = SignedIn("demo"))
                Assert.Contains("User 'demo' is not admin", demo.GetString("Diagnostics.aspx"));
            using (var admin = SignedIn("admin"))
            {
                string report = admin.GetString("Diagnostics.aspx");
                // The match includes the label's inline style, so any change to the markup of
                // lblCurrentUser breaks it.
                Assert.Contains("id=\"lblCurrentUser\" style=\"color:Black;\">admin<", report);
                Assert.Contains("Documents (Location with patterns: %APPROOT%/Data/Documents", report);

                // Postback reads the page first, so the view state and the button value go out
                // together with the address field.
                string sent = admin.Postback("Diagnostics.aspx", "btnSendEmail", new Dictionary<string, string> { { "txtSendTestEmail", "someone@localhost" } });
                Assert.Contains("Email sent success!", sent);
                // Waits briefly so the mail can arrive before the host's mailbox is read.
                System.Threading.Thread.Sleep(500);
                Assert.Contains(host.Mails(), m => m.Contains("To: someone@localhost") && m.Contains("This is test email"));

                // Checks an existing folder, then a path below it that does not exist.
                string found = admin.Postback("Diagnostics.aspx", "btnCheckNTFS", new Dictionary<string, string> { { "txtTestNTFS", host.FilesDir } });
                Assert.Contains("Folder exists and can be read.", found);
                string missing = admin.Postback("Diagnostics.aspx", "btnCheckNTFS", new Dictionary<string, string> { { "txtTestNTFS", host.FilesDir + "/nowhere" } });
                Assert.Contains("not exists or no read NTFS permissions", missing);
            }
        }

        [Fact]
        public void ForceLogout_Answers401WithTheBasicRealm_UntilTheWantedCredentialsCome()
        {
            using (var client = new Client(host))
            {
                // The request carries no credentials, so the page answers 401 and asks for Basic
                // authentication with an empty realm.
                var response = client.Get("ForceLogout.aspx?id=x");
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Equal("basic realm=\"\"", response.Headers.WwwAuthenticate.Single().ToString());
            }
        }

        [Fact]
        public void Captcha_AnswersAJpegImage()
        {
            using (var client = new Client(host))
            {
                var response = client.Get("Captcha.aspx");
                // Checks the media type, that the body starts with the JPEG signature bytes, and
                // that System.Drawing decodes it to an image 200 pixels wide.
                Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
                byte[] image = response.Content.ReadAsByteArrayAsync().Result;
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2).ToArray());
                using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(image)))
                    Assert.Equal(200, bitmap.Width);
            }
        }
    }

    /// <summary>Demo mode keeps the users, groups and folders the application started with.</summary>
    [Collection("demo host")]
    public class DemoModeTests
    {
        /// <summary>
        /// The demo host is a separate fixture, so the changes made here do not reach the shared
        /// host of AdminTests.
        /// </summary>
        private readonly DemoHostFixture host;

        public DemoModeTests(DemoHostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void DemoMode_ProtectsTheStartingAccountsAndFolders_ButNotNewOnes()
        {
            using (var admin = new Client(host))
            {
                Assert.Equal(HttpStatusCode.Found, admin.SignIn("admin", "admin").StatusCode);
                // Local helper that parses the JSON text and calls one Admin method on the
                // signed-in admin client.
                JToken Admin(string method, string data) => admin.Result("AdminHandler.ashx", "Admin", method, JObject.Parse(data));
                const string refused = "This is not allowed in the demo mode.";

                Assert.Equal(refused, (string)Admin("DeleteUser", "{name:'demo'}")["message"]);
                // The refusal still holds when the starting user's name is given in capitals.
                Assert.Equal(refused, (string)Admin("SetUserPassword", "{name:'DEMO',password:'x'}")["message"]);
                Assert.Equal(refused, (string)Admin("DeleteGroup", "{name:'Users'}")["message"]);
                Assert.Equal(refused, (string)Admin("DeleteFolder", "{name:'Documents'}")["message"]);
                // The Mail path is refused with the demo message, while a folder under Documents
                // is accepted below.
                Assert.Equal(refused, (string)Admin("AddFolder", "{name:'Elsewhere',path:'%APPROOT%/Data/Mail',userPerms:[],groupPerms:[]}")["message"]);

                // Accounts and folders added after start-up are not protected, so they can be
                // deleted again.
                Assert.Equal("success", (string)Admin("AddUser", "{name:'visitor',password:'v'}")["status"]);
                Assert.Equal("success", (string)Admin("DeleteUser", "{name:'visitor'}")["status"]);
                Assert.Equal("success", (string)Admin("AddFolder", "{name:'Inside',path:'%APPROOT%/Data/Documents/Archive',userPerms:[],groupPerms:[]}")["status"]);
                Assert.Equal("success", (string)Admin("DeleteFolder", "{name:'Inside'}")["status"]);
            }
        }
    }
}
