/*
 * Checks the core of the web back end over HTTP: signing in and blocking, the folder tree, grid
 * listing, sorting and search, the client configuration script, the main page, and the JSON
 * remoting endpoint the handlers expose. Each test opens its own Client, usually signed in through
 * SignedIn, and calls handlers with Client.Result or Client.Call, passing the handler file, the
 * action and method names, and the method arguments. Expected names, sizes, dates and orders come
 * from the fixture folders the host serves. It runs in the "host" collection and shares one
 * HostFixture with the other test classes there.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>The jobs of the foundation, over HTTP through the back end as ./run serves it.</summary>
    [Collection("host")]
    public class FoundationTests
    {
        private readonly HostFixture host;

        public FoundationTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Signs in with the user name as password and requires 302 Found; the caller disposes the
        /// client.
        /// </summary>
        private Client SignedIn(string user)
        {
            var client = new Client(host);
            Assert.Equal(HttpStatusCode.Found, client.SignIn(user, user).StatusCode);
            return client;
        }

        /// <summary>
        /// Pulls the name column out of a grid result, keeping the order the server sorted it in.
        /// </summary>
        private static string[] Names(JToken gridResult)
        {
            return gridResult["data"].Select(row => (string)row["name"]).ToArray();
        }

        [Fact]
        public void SignIn_AdminIsSignedIn_AndAWrongPasswordIsRefused()
        {
            using (var client = new Client(host))
            {
                // A wrong password answers 403 with the message and leaves the client signed out,
                // so Default.aspx still redirects with 302.
                var wrong = client.SignIn("admin", "nimda");
                Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
                Assert.Contains("Wrong user name or password.", wrong.Content.ReadAsStringAsync().Result);
                Assert.Equal(HttpStatusCode.Found, client.Get("Default.aspx").StatusCode);

                // The right password redirects to /Default.aspx, which then loads with 200.
                var right = client.SignIn("admin", "admin");
                Assert.Equal(HttpStatusCode.Found, right.StatusCode);
                Assert.Equal("/Default.aspx", right.Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, client.Get("Default.aspx").StatusCode);
            }
        }

        [Fact]
        public void SignIn_FiveWrongPasswordsBlockTheUser()
        {
            using (var client = new Client(host))
            {
                // Five wrong attempts in a row block guest, after which even the right password is
                // refused with its own message.
                for (int i = 0; i < 5; i++)
                    Assert.Equal(HttpStatusCode.Forbidden, client.SignIn("guest", "wrong").StatusCode);
                var blocked = client.SignIn("guest", "guest");
                Assert.Equal(HttpStatusCode.Forbidden, blocked.StatusCode);
                Assert.Contains("Too many wrong passwords", blocked.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void SignIn_OverAnotherUsersSession_BelongsToTheNewUser_AndItsLogRecordNamesThem()
        {
            using (var client = SignedIn("admin"))
            {
                // Signing in again on the same client switches the session's user: admin's tree
                // has Private, demo's does not.
                Assert.Contains("Private", client.Result("TreeHandler.ashx", "Tree", "Load", "root", "root").Select(n => (string)n["text"]));
                Assert.Equal(HttpStatusCode.Found, client.SignIn("demo", "demo").StatusCode);
                Assert.DoesNotContain("Private", client.Result("TreeHandler.ashx", "Tree", "Load", "root", "root").Select(n => (string)n["text"]));

                Assert.Equal(HttpStatusCode.Found, client.SignIn("admin", "admin").StatusCode);
                // The log is newest first, so the three latest Login records read admin, demo,
                // admin; each names the user signing in, not the previous owner of the session.
                var logins = client.Result("AdminHandler.ashx", "Admin", "GetLog", 0, 1000, "date", "DESC")["data"].Where(r => (string)r["type"] == "Login");
                Assert.Equal(new[] { "admin", "demo", "admin" }, logins.Take(3).Select(r => (string)r["user"]));
            }
        }

        [Fact]
        public void TreeLoad_RootListsTheFoldersOfTheUser_AndAFolderItsSubfolders()
        {
            using (var admin = SignedIn("admin"))
            using (var demo = SignedIn("demo"))
            {
                // The root is requested with both arguments "root". The folder order is fixed
                // rather than alphabetical, and permissions arrive as a JSON string inside the
                // node, which needs a second parse.
                var adminRoot = admin.Result("TreeHandler.ashx", "Tree", "Load", "root", "root");
                Assert.Equal(new[] { "Documents", "Private", "Pictures", "Uploads", "Shared" }, adminRoot.Select(n => (string)n["text"]).ToArray());
                Assert.True((bool)JObject.Parse((string)adminRoot[0]["permissions"])["upload"]);

                var demoRoot = demo.Result("TreeHandler.ashx", "Tree", "Load", "root", "root");
                Assert.Equal(new[] { "Documents", "Pictures", "Uploads", "Shared" }, demoRoot.Select(n => (string)n["text"]).ToArray());

                // Below the root the second argument is the folder path, and child nodes carry
                // full relative paths such as Documents/Archive.
                var sub = admin.Result("TreeHandler.ashx", "Tree", "Load", "x", "Documents");
                Assert.Equal(new[] { "Documents/Archive", "Documents/Reports" }, sub.Select(n => (string)n["path"]).ToArray());
                var deeper = admin.Result("TreeHandler.ashx", "Tree", "Load", "y", "Documents/Reports");
                Assert.Equal("Documents/Reports/2026", (string)deeper.Single()["path"]);
            }
        }

        [Fact]
        public void GridLoad_ListsAFolderSortedByNameDateSizeAndTypeBothWays()
        {
            using (var client = SignedIn("admin"))
            {
                // Name order puts .. first, then the folders, then the files compared without
                // regard to case, so Welcome.txt follows c-photo.png.
                var byName = client.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "Documents");
                Assert.Equal(new[] { "..", "Archive", "Reports", "a-budget.xls", "b-notes.txt", "c-photo.png", "Welcome.txt" }, Names(byName));
                var file = byName["data"].First(row => (string)row["name"] == "b-notes.txt");
                Assert.Equal("300", (string)file["size"]);
                Assert.Equal("Text document", (string)file["type"]);
                Assert.Equal("file", (string)file["rowtype"]);
                // datemodified is in Unix seconds of the file's modification time, read here in
                // the local time zone.
                Assert.Equal(new DateTimeOffset(new DateTime(2026, 3, 1)).ToUnixTimeSeconds(), (long)file["datemodified"]);
                Assert.True((bool)byName["success"]);

                // Skip(3) drops .., Archive and Reports, which the test expects first in every
                // order, leaving the four files.
                string[] Files(string order, string dir) =>
                    Names(client.Result("GridHandler.ashx", "Grid", "Load", order, dir, "Documents")).Skip(3).ToArray();
                Assert.Equal(new[] { "Welcome.txt", "c-photo.png", "b-notes.txt", "a-budget.xls" }, Files("name", "DESC"));
                Assert.Equal(new[] { "a-budget.xls", "c-photo.png", "b-notes.txt", "Welcome.txt" }, Files("datemodified", "ASC"));
                Assert.Equal(new[] { "Welcome.txt", "b-notes.txt", "c-photo.png", "a-budget.xls" }, Files("datemodified", "DESC"));
                Assert.Equal(new[] { "a-budget.xls", "Welcome.txt", "b-notes.txt", "c-photo.png" }, Files("size", "ASC"));
                Assert.Equal(new[] { "c-photo.png", "b-notes.txt", "Welcome.txt", "a-budget.xls" }, Files("size", "DESC"));
                Assert.Equal(new[] { "c-photo.png", "b-notes.txt", "Welcome.txt", "a-budget.xls" }, Files("type", "ASC"));
                Assert.Equal(new[] { "a-budget.xls", "Welcome.txt", "b-notes.txt", "c-photo.png" }, Files("type", "DESC"));

                // Loading root in the grid lists the user's top folders in the same order as the
                // tree.
                var root = client.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "root");
                Assert.Equal(new[] { "Documents", "Private", "Pictures", "Uploads", "Shared" }, Names(root));
            }
        }

        [Fact]
        public void GridLoad_HidesHiddenFiles_AndFilesTheListRestrictionDenies()
        {
            using (var client = SignedIn("demo"))
            {
                // .hidden-report.txt is hidden from demo, and demo's list restriction leaves only
                // cat.png in Pictures.
                var documents = client.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "Documents");
                Assert.DoesNotContain(".hidden-report.txt", Names(documents));
                var pictures = client.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "Pictures");
                Assert.Equal(new[] { "..", "cat.png" }, Names(pictures));
            }
        }

        [Fact]
        public void GridLoad_RefusesPathsOutsideTheFoldersOfTheUser_AndMissingFolders()
        {
            using (var client = SignedIn("demo"))
            {
                // Three bad paths: a folder outside demo's, a path climbing above the root with
                // .., and an unknown top folder. Each ends in a remoting exception containing "not
                // found" rather than an ordinary result.
                foreach (string path in new[] { "Private", "Documents/../../..", "Nowhere/sub" })
                {
                    var answer = client.Call("GridHandler.ashx", "Grid", "Load", "name", "ASC", path);
                    Assert.Equal("exception", (string)answer["type"]);
                    Assert.Contains("not found", (string)answer["message"]);
                }
                // A missing subfolder of an allowed folder instead gives an ordinary result with
                // success false and this message.
                var missing = client.Result("GridHandler.ashx", "Grid", "Load", "name", "ASC", "Documents/Missing");
                Assert.False((bool)missing["success"]);
                Assert.Equal("Access to the folder \"Documents/Missing\" is denied or the folder does not exist.", (string)missing["msg"]);
            }
        }

        [Fact]
        public void GridSearch_FindsFilesInSubfolders_PageByPage()
        {
            using (var client = SignedIn("admin"))
            {
                // Search takes a pattern, the start folder, a resume top folder, a resume file and
                // a direction; empty resume values start from the beginning. A bare word matches
                // part of a name in every subfolder.
                var reports = client.Result("GridHandler.ashx", "Grid", "Search", "report", "Documents", "", "", "forward");
                Assert.Equal(new[] { "Documents/Archive:old-report.txt", "Documents/Reports/2026:q1-report.txt" },
                    reports["data"].Select(r => (string)r["path"] + ":" + (string)r["name"]).ToArray());

                // A wildcard search from root answers a page of 20. The last row's topFolder and
                // path/name resume the next call just after it, which returns the five remaining
                // matches.
                var first = client.Result("GridHandler.ashx", "Grid", "Search", "scan-*.pdf", "root", "", "", "forward");
                Assert.Equal(20, (int)first["total"]);
                var last = first["data"].Last();
                Assert.Equal("scan-19.pdf", (string)last["name"]);
                var next = client.Result("GridHandler.ashx", "Grid", "Search", "scan-*.pdf", "root", (string)last["topFolder"],
                    (string)last["path"] + "/" + (string)last["name"], "forward");
                Assert.Equal(new[] { "scan-20.pdf", "scan-21.pdf", "scan-22.pdf", "scan-23.pdf", "scan-24.pdf" },
                    next["data"].Select(r => (string)r["name"]).ToArray());
            }
        }

        [Fact]
        public void Config_AnswersTheClientConfigurationOfTheSignedInUser()
        {
            using (var admin = SignedIn("admin"))
            using (var demo = SignedIn("demo"))
            {
                string script = admin.GetString("Handlers/Config.ashx");
                Assert.StartsWith("htcConfig = {", script);
                // The handler returns a script assigning an object literal, so the assignment
                // prefix is cut off before the JSON is parsed.
                var config = JObject.Parse(script.Substring("htcConfig = ".Length));
                Assert.Equal("admin", (string)config["currentUser"]);
                Assert.True((bool)config["isAdmin"]);
                Assert.True((bool)config["showTrial"]);
                Assert.Equal("", (string)config["licenseInfo"]);
                Assert.True((bool)config["toolbar"]["search"]);

                var demoConfig = JObject.Parse(demo.GetString("Handlers/Config.ashx").Substring("htcConfig = ".Length));
                Assert.Equal("demo", (string)demoConfig["currentUser"]);
                Assert.False((bool)demoConfig["isAdmin"]);
            }
        }

        [Fact]
        public void DefaultPage_RendersTheFileManager_ForSignedInUsersOnly()
        {
            // Anonymous requests for the main page are redirected with 302.
            using (var anonymous = new Client(host))
                Assert.Equal(HttpStatusCode.Found, anonymous.Get("Default.aspx").StatusCode);
            // Pages rendered at the same time each carry their own styles and scripts.
            var clients = Enumerable.Range(0, 16).Select(i => SignedIn("demo")).ToArray();
            // Sixteen renders at once, each of which must still contain the stylesheet link.
            string[] pages = clients.AsParallel().WithDegreeOfParallelism(16).Select(c => c.GetString("Default.aspx")).ToArray();
            Assert.All(pages, p => Assert.Contains("href=\"/Images/resources_1.5/css/ext-all", p));
            // Disposed by hand because they were created outside a using block.
            foreach (var c in clients)
                c.Dispose();
            using (var client = SignedIn("demo"))
            {
                string page = client.GetString("Default.aspx");
                Assert.Contains("src=\"/Handlers/TreeHandler.ashx?referrer=", page);
                Assert.Contains("src=\"/Handlers/Config.ashx?relPath=%2f\"", page);
                Assert.Contains("src=\"/Scripts/Main.js\"", page);
                Assert.Contains("var fileManager = HttpCommander.Main.InitFileManager({", page);

                // An empty file is enough here: with it present, the mobile page must reference
                // jquery.mobile.js and contain no alert call.
                string jquery = Path.Combine(host.WebDir, "Scripts", "mobile", "jquery", "jquery.js");
                Directory.CreateDirectory(Path.GetDirectoryName(jquery));
                File.WriteAllText(jquery, "");
                var mobile = new HttpRequestMessage(HttpMethod.Get, "Default.aspx");
                // A phone browser user agent selects the mobile rendering of the same URL.
                mobile.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Android 14; Mobile) Firefox/120.0");
                string mobilePage = client.Send(mobile).Content.ReadAsStringAsync().Result;
                Assert.Contains("jquery.mobile.js", mobilePage);
                Assert.DoesNotContain("alert(", mobilePage);
            }
        }

        [Fact]
        public void DirectApi_GetAnswersTheApiScriptOfTheAction()
        {
            using (var client = SignedIn("demo"))
            {
                // A GET on a remoting handler returns the API description as script. The JSON
                // after "= " lists each action's methods with their argument counts: Load takes 3
                // and Search 5, as used in the grid tests.
                string script = client.GetString("Handlers/GridHandler.ashx");
                Assert.StartsWith("Ext.ns('HttpCommander.Remote');", script);
                string json = script.Substring(script.IndexOf("= ", StringComparison.Ordinal) + 2).TrimEnd(';');
                var api = JObject.Parse(json);
                Assert.Equal("/Handlers/GridHandler.ashx", (string)api["url"]);
                Assert.Equal("HttpCommander", (string)api["namespace"]);
                Assert.Equal(new[] { "Load:3", "Search:5" }, api["actions"]["Grid"].Select(m => (string)m["name"] + ":" + (int)m["len"]).ToArray());
            }
        }

        [Fact]
        public void DirectRouter_AnswersEachCallOfABatch_EvenAfterOneFails()
        {
            using (var client = SignedIn("demo"))
            {
                // A batch of three calls in one POST. tid 7 passes one argument where Load takes
                // two, tid 8 names a method that does not exist, and tid 9 is valid. Each answer
                // keeps its tid and its place, and the failures do not stop the third call.
                var answers = (JArray)client.Post("Handlers/TreeHandler.ashx",
                    "[{action:'Tree',method:'Load',data:['root'],type:'rpc',tid:7}," +
                    "{action:'Tree',method:'Missing',data:[],type:'rpc',tid:8}," +
                    "{action:'Tree',method:'Load',data:['root','root'],type:'rpc',tid:9}]");
                Assert.Equal(new[] { "exception:7", "exception:8", "rpc:9" }, answers.Select(a => (string)a["type"] + ":" + (int)a["tid"]).ToArray());
                Assert.Contains("takes 2 arguments", (string)answers[0]["message"]);
                Assert.Equal("Documents", (string)answers[2]["result"][0]["text"]);
            }
        }
    }
}
