/*
 * Drives the server's cloud handlers from end to end. Each test signs in as demo through a Client
 * and gets a token from the cloud host at host.CloudUri, either by following an authorize redirect
 * into the server's OAuth handler or, with CloudToken, by exchanging a code directly. It then
 * calls handler methods through client.Result and checks both the JSON answer and the files that
 * land under host.CloudDir (one subfolder per service) or back under DataDir/Uploads. All tests
 * share the HostFixture of the "host" collection, so files written by one test stay in the same
 * directories for the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>Box, Dropbox, Google Docs and Google Drive against the stand-in of the services (stubs/cloud).</summary>
    [Collection("host")]
    public class CloudTests
    {
        /// <summary>
        /// Injected by xunit through the constructor because the class belongs to the "host"
        /// collection; tests in one collection run one after another, not in parallel.
        /// </summary>
        private readonly HostFixture host;

        public CloudTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Returns a fresh Client already signed in as demo/demo; every test disposes it with
        /// using, so each test gets its own session.
        /// </summary>
        private Client SignedIn()
        {
            var client = new Client(host);
            client.SignIn("demo", "demo");
            return client;
        }

        /// <summary>
        /// Builds a path under DataDir/Uploads; for example Uploads("ToBox", "Many") gives
        /// DataDir/Uploads/ToBox/Many, and no parts gives the Uploads folder itself.
        /// </summary>
        private string Uploads(params string[] parts)
        {
            return Path.Combine(new[] { host.DataDir, "Uploads" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Same idea for CloudDir, where the cloud host stores what it receives; the first part is
        /// the service folder, such as "box" or "drive".
        /// </summary>
        private string Cloud(params string[] parts)
        {
            return Path.Combine(new[] { host.CloudDir }.Concat(parts).ToArray());
        }

        /// <summary>Follows an authorize page of the stand-in and answers where it sends the browser back.</summary>
        private Uri Authorize(string path)
        {
            // Redirects are turned off so the Location header, the URL the browser would be sent
            // back to, can be read instead of followed; .Result blocks until the response arrives.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                return http.GetAsync(new Uri(host.CloudUri, path)).Result.Headers.Location;
        }

        /// <summary>
        /// Answers null when the query has no parameter of that name.
        /// </summary>
        private static string Query(Uri uri, string name)
        {
            return HttpUtility.ParseQueryString(uri.Query)[name];
        }

        [Fact]
        public void Box_SignsIn_SendsAndListsATree_BringsFilesBack_AndRefreshesAndRevokesTheTokens()
        {
            // Builds a local tree of report.txt plus 1001 files in Many, so a full send should
            // count 1002 files and one created folder.
            Directory.CreateDirectory(Uploads("ToBox", "Many"));
            File.WriteAllText(Uploads("ToBox", "report.txt"), "first");
            for (int i = 0; i < 1001; i++)
                File.WriteAllText(Uploads("ToBox", "Many", "n" + i + ".txt"), i.ToString());
            using (var client = SignedIn())
            {
                // The redirect_uri points at the server's Box handler, and only the code parameter
                // of the redirect is kept, then handed to that handler as the browser would.
                string code = Query(Authorize("box/oauth2/authorize?response_type=code&client_id=httpcommander&redirect_uri=" +
                    Uri.EscapeDataString(new Uri(host.BaseUri, "Handlers/BoxOAuth2Handler.ashx").ToString())), "code");
                string page = client.GetString("Handlers/BoxOAuth2Handler.ashx?code=" + code + "&hcuid=main");
                // The lazy pattern captures the first {...} object, the token JSON passed as the
                // first argument; hcuid=main is what puts 'main' into FileManagers['main'].
                var token = JObject.Parse(Regex.Match(page, @"FileManagers\['main'\]\.onBoxAccessToken\((\{.*?\}),null\)").Groups[1].Value);
                Assert.Contains(@"onBoxAccessToken(null,{""error"":""access_denied"",""error_description"":""line 1\r\nline 2""})",
                    client.GetString("Handlers/BoxOAuth2Handler.ashx?error=access_denied&error_description=line+1%0Aline+2&hcuid=main"));
                JToken Box(string method, params object[] data) => client.Result("BoxHandler.ashx", "Box", method, data);
                // Sends report.txt and the folder Many from Uploads/ToBox into the Box root,
                // reusing the token captured above.
                JToken Send() => Box("Download", JObject.FromObject(new { selections = new { path = "Uploads/ToBox", files = new[] { "report.txt" }, folders = new[] { "Many" } }, tokenInfo = token, boxFolder = "/" }));

                var sent = Send();
                Assert.True((bool)sent["success"]);
                Assert.Equal(1002, (int)sent["downloaded"]);
                Assert.Equal(1, (int)sent["foldersCreated"]);
                Assert.Equal("first", File.ReadAllText(Cloud("box", "report.txt")));
                Assert.Equal("1000", File.ReadAllText(Cloud("box", "Many", "n1000.txt")));

                File.WriteAllText(Uploads("ToBox", "report.txt"), "second");
                // The file already exists in Box, so the answer lists it in newNames while the
                // remote copy keeps its name and takes the new content "second".
                var again = Box("Download", JObject.FromObject(new { selections = new { path = "Uploads/ToBox", files = new[] { "report.txt" }, folders = new string[0] }, tokenInfo = token }));
                Assert.Equal("report.txt", (string)again["newNames"]);
                Assert.Equal("second", File.ReadAllText(Cloud("box", "report.txt")));

                // Lists a Box folder by passing the session's access and refresh tokens as
                // separate arguments.
                JToken List(string folder, JToken session) => Box("GetFoldersInfo", "", folder, false, (string)session["access_token"], (string)session["refresh_token"], 3600, "bearer");
                var root = List("/", token)["data"];
                // The root lists Many before report.txt, so root[0] is the folder and root[1] the
                // file; an entry's path value serves as its id below.
                Assert.Equal(new[] { "Many", "report.txt" }, root.Select(i => (string)i["name"]));
                Assert.Equal(1001, List((string)root[0]["path"], token)["data"].Count());

                string reportId = (string)root[1]["path"];
                File.WriteAllText(Uploads("report.txt"), "local");
                // Three entries: report.txt into the Uploads root, where a local report.txt
                // already exists; the same file into the FromBox subfolder; and an unknown id,
                // 999999.
                var brought = Box("Upload", JObject.FromObject(new { path = "Uploads", tokenInfo = token, ignorePaths = false, files = new[] {
                    new { name = "report.txt", id = reportId, path = "" }, new { name = "report.txt", id = reportId, path = "FromBox" }, new { name = "gone.txt", id = "999999", path = "" } } }));
                // Two saved and one rejected: the clash in the root is saved as "report (2).txt",
                // leaving the local file untouched, FromBox gets the original name, and gone.txt
                // fails.
                Assert.Equal(2, (int)brought["filesSaved"]);
                Assert.Equal(1, (int)brought["filesRejected"]);
                Assert.Equal("local", File.ReadAllText(Uploads("report.txt")));
                Assert.Equal("second", File.ReadAllText(Uploads("report (2).txt")));
                Assert.Equal("second", File.ReadAllText(Uploads("FromBox", "report.txt")));

                var refreshed = Box("RefreshToken", JObject.FromObject(new { tokenInfo = token }));
                Assert.True((bool)refreshed["success"]);
                // A second refresh with the same old token fails, so the refresh token is good
                // only once; newToken must be used from here on.
                Assert.False((bool)Box("RefreshToken", JObject.FromObject(new { tokenInfo = token }))["success"]);
                var newToken = refreshed["tokenInfo"];
                Assert.True((bool)List("/", newToken)["success"]);
                Assert.True((bool)Box("RevokeToken", JObject.FromObject(new { tokenInfo = newToken }))["success"]);
                // After revoking, a listing is refused with noaccess instead of an error.
                var refused = List("/", newToken);
                Assert.True((bool)refused["noaccess"]);
                Assert.Equal("Sign in to Box first: the access token is empty or invalid.", (string)refused["message"]);
            }
        }

        [Fact]
        public void Dropbox_OAuthRoundTrip_ThenSendsAFile_AndSaysWhenItExists()
        {
            File.WriteAllText(Uploads("dropbox.txt"), "to dropbox");
            File.WriteAllText(Uploads("Q&A #1.txt"), "questions");
            using (var client = SignedIn())
            {
                string form = client.GetString("Handlers/DropboxOAuthHandler.ashx?method=oauth/request_token");
                // Reads a hidden input's value from the request_token form and HTML-decodes it,
                // since an attribute value such as the callback URL may carry escaped entities.
                string Field(string name) => HttpUtility.HtmlDecode(Regex.Match(form, "name=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
                Uri back = Authorize("dropbox/0/oauth/authorize?oauth_token=" + Field("oauth_token") + "&oauth_callback=" + Uri.EscapeDataString(Field("oauth_callback")));
                // PathAndQuery starts with "/", and trimming it gives the same relative form as
                // the other handler paths passed to the client.
                string signedIn = client.GetString(back.PathAndQuery.TrimStart('/'));
                Assert.Matches(@"opener\.downloadToDropbox\('[0-9a-f]+','[0-9a-f]+'\)", signedIn);

                JToken Send(object data) => client.Result("DropboxHandler.ashx", "Dropbox", "Download", JObject.FromObject(data));
                Assert.True((bool)Send(new { path = "Uploads", name = "dropbox.txt" })["success"]);
                Assert.Equal("to dropbox", File.ReadAllText(Cloud("dropbox", "dropbox.txt")));
                // Sending the same name again does not overwrite; the answer sets fileexists and
                // names the file in the message.
                var exists = Send(new { path = "Uploads", name = "dropbox.txt" });
                Assert.True((bool)exists["fileexists"]);
                Assert.Equal("The file \"dropbox.txt\" already exists in Dropbox.", (string)exists["message"]);
                Assert.True((bool)Send(new { path = "Uploads", name = "dropbox.txt", namenew = "copy.txt" })["success"]);
                Assert.True(File.Exists(Cloud("dropbox", "copy.txt")));
                // The name carries '&', '#' and spaces; the file must arrive under that exact
                // name, and a second send must find it by the same name.
                Assert.True((bool)Send(new { path = "Uploads", name = "Q&A #1.txt" })["success"]);
                Assert.Equal("questions", File.ReadAllText(Cloud("dropbox", "Q&A #1.txt")));
                Assert.True((bool)Send(new { path = "Uploads", name = "Q&A #1.txt" })["fileexists"]);
            }
        }

        [Fact]
        public void GoogleDocs_AuthSub_SendsListsBringsBackAndRevokes()
        {
            File.WriteAllText(Uploads("notes.txt"), "plain notes");
            File.WriteAllText(Uploads("tool.exe"), "MZ");
            using (var client = SignedIn())
            {
                // next points back at the GoogleAuthSub handler with method=put, and the page
                // returned there carries the session token in its downloadToGoogleDocs call.
                Uri back = Authorize("google/accounts/AuthSubRequest?session=1&next=" + Uri.EscapeDataString(new Uri(host.BaseUri, "Handlers/GoogleAuthSubHandler.ashx?method=put").ToString()));
                string page = client.GetString(back.PathAndQuery.TrimStart('/'));
                string token = Regex.Match(page, @"downloadToGoogleDocs\('([0-9a-f]+)'\)").Groups[1].Value;
                JToken Docs(string method, object data) => client.Result("GoogleDocsHandler.ashx", "GoogleDocs", method, JObject.FromObject(data));

                var sent = Docs("DownloadDocs", new { token, selections = new { path = "Uploads", files = new[] { "notes.txt", "tool.exe" } } });
                Assert.Equal(2, (int)sent["downloaded"]);
                // notes.txt is stored as "notes" without its extension, while tool.exe keeps its
                // full title (checked below).
                Assert.Equal("plain notes", File.ReadAllText(Cloud("docs", "notes")));

                var listed = Docs("GetDocs", new { token })["gdocs"];
                var notes = listed.Single(d => (string)d["title"] == "notes");
                // Type 1 with export "doc" marks the converted document; tool.exe is listed with
                // type 0.
                Assert.Equal(1, (int)notes["type"]);
                Assert.Equal("doc", (string)notes["exports"]);
                Assert.Equal(0, (int)listed.Single(d => (string)d["title"] == "tool.exe")["type"]);

                // Asks for the same document twice, as txt and as exe; only the txt export counts
                // as saved.
                var brought = Docs("UploadDocs", new { token, path = "Uploads", gdocs = new[] { new { id = (string)notes["id"], exports = "txt" }, new { id = (string)notes["id"], exports = "exe" } } });
                Assert.Equal(1, (int)brought["filesSaved"]);
                Assert.Equal("plain notes", File.ReadAllText(Uploads("notes.txt")));

                Assert.True((bool)Docs("RevokeToken", new { token })["success"]);
                // After revoking, the same token no longer lists documents.
                Assert.False((bool)Docs("GetDocs", new { token })["success"]);
            }
        }

        [Fact]
        public void GoogleDrive_SendsFilesInChunksAndFolders_AndBringsFilesBack()
        {
            // 1300 KiB (1,331,200 bytes) of seeded random data, so the bytes are the same on every
            // run and are compared byte for byte at 336.
            var big = new byte[1300 * 1024];
            new Random(7).NextBytes(big);
            Directory.CreateDirectory(Uploads("ToDrive", "Sub"));
            File.WriteAllBytes(Uploads("ToDrive", "big.bin"), big);
            File.WriteAllText(Uploads("ToDrive", "small.txt"), "small");
            File.WriteAllText(Uploads("ToDrive", "Sub", "inner.txt"), "inner");
            // Gets an access token straight from the cloud host; no OAuth handler of the server
            // takes part in this test.
            string token = CloudToken("drive");
            using (var client = SignedIn())
            {
                JToken Drive(string method, object data) => client.Result("GoogleDriveHandler.ashx", "GoogleDrive", method, JObject.FromObject(data));
                var sent = Drive("DownloadDocs", new { token, selections = new { path = "Uploads/ToDrive", files = new[] { "big.bin", "small.txt" }, folders = new[] { "Sub" } }, convert = false });
                Assert.True((bool)sent["success"]);
                // Three files (big.bin, small.txt and Sub/inner.txt) and one folder, Sub.
                Assert.Equal(3, (int)sent["downloaded"]["files"]);
                Assert.Equal(1, (int)sent["downloaded"]["folders"]);
                Assert.Equal(big, File.ReadAllBytes(Cloud("drive", "big.bin")));
                Assert.Equal("inner", File.ReadAllText(Cloud("drive", "Sub", "inner.txt")));
                // With a total of 100 and 98 used, 2 bytes are free, fewer than the 5 bytes of
                // "small", so the file is refused and the error states both sizes.
                var full = Drive("DownloadDocs", new { token, quotaBytesTotal = "100", quotaBytesUsed = "98", selections = new { path = "Uploads/ToDrive", files = new[] { "small.txt" }, folders = new string[0] } });
                Assert.Equal(1, (int)full["notDownloaded"]["files"]);
                Assert.Contains("The free space 2 bytes is less than the file size 5 bytes", (string)full["errors"]);

                string link = new Uri(host.CloudUri, "google/drive/v2/files").ToString();
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // Asks the Drive files endpoint directly, with the same bearer token, for
                    // small.txt's downloadUrl, which the bring-back call then uses.
                    link = (string)JObject.Parse(http.GetStringAsync(link).Result)["items"].Single(i => (string)i["title"] == "small.txt")["downloadUrl"];
                }
                // The same link twice with rename on: both are saved, and the second copy becomes
                // "small (2).txt".
                var brought = Drive("UploadDocs", new { token, path = "Uploads", rename = true, gdocs = new[] { new { name = "small.txt", link }, new { name = "small.txt", link } } });
                Assert.Equal(2, (int)brought["filesSaved"]);
                Assert.Equal("small", File.ReadAllText(Uploads("small (2).txt")));

                // A wrong token sets needAuth, and no file is written.
                var refused = Drive("UploadDocs", new { token = "wrong", path = "Uploads", gdocs = new[] { new { name = "x.txt", link } } });
                Assert.True((bool)refused["needAuth"]);
                Assert.False(File.Exists(Uploads("x.txt")));
            }
        }

        /// <summary>
        /// Runs the authorization-code grant by hand: the code from the authorize redirect is
        /// posted to the service's token endpoint, and the access_token of the JSON answer is
        /// returned.
        /// </summary>
        private string CloudToken(string service)
        {
            string code = Query(Authorize(service + "/oauth2/authorize?redirect_uri=" + Uri.EscapeDataString(host.BaseUri.ToString())), "code");
            using (var http = new HttpClient())
                return (string)JObject.Parse(http.PostAsync(new Uri(host.CloudUri, service + "/oauth2/token"), new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "grant_type", "authorization_code" }, { "code", code }, { "client_id", "httpcommander" } })).Result.Content.ReadAsStringAsync().Result)["access_token"];
        }

        [Fact]
        public void OneDrive_SendsATreeTwiceIntoTheSameFolders_BringsFilesBack_AndRefusesAnInvalidToken()
        {
            Directory.CreateDirectory(Uploads("ToLive", "Album"));
            File.WriteAllText(Uploads("ToLive", "Album", "my photo.txt"), "photo");
            string token = CloudToken("live");
            string root = new Uri(host.CloudUri, "live/v5.0/folder.root/files/").ToString();
            using (var client = SignedIn())
            {
                JToken Live(string method, object data) => client.Result("SkyDriveHandler.ashx", "SkyDrive", method, JObject.FromObject(data));
                // The token object the OneDrive handler expects; authentication_token is left
                // empty.
                var wat = new { expires_in = "3600", access_token = token, authentication_token = "" };
                var send = new { wat, folderUrl = root, selections = new { path = "Uploads/ToLive", files = new string[0], folders = new[] { "Album" } } };
                var first = Live("Download", send);
                Assert.Equal(1, (int)first["foldersCreated"]);
                // Sending the same tree again reuses the existing Album folder and stores the file
                // as "my photo (2).txt".
                var second = Live("Download", send);
                Assert.Equal(1, (int)second["downloaded"]);
                Assert.Contains("my photo (2).txt", (string)second["newTitle"]);
                // Exactly these two files sit in one Album folder, so the second send created no
                // second folder.
                Assert.Equal(new[] { "my photo (2).txt", "my photo.txt" }, Directory.GetFiles(Cloud("onedrive", "Album")).Select(Path.GetFileName).OrderBy(n => n));

                string source;
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", token);
                    // Single() fails unless the root holds exactly one folder; its id is used to
                    // list Album's files and take the first file's source URL.
                    string album = (string)JObject.Parse(http.GetStringAsync(root.TrimEnd('/')).Result)["data"].Single()["id"];
                    source = (string)JObject.Parse(http.GetStringAsync(new Uri(host.CloudUri, "live/v5.0/" + album + "/files")).Result)["data"].First()["source"];
                }
                // Creates the empty folder FromLive/Empty and saves the same source twice; the
                // clash is saved as "photo (2).txt".
                var brought = Live("Upload", new { wat, path = "Uploads", ignorePaths = false, folders = new[] { new { name = "Empty", path = "FromLive" } },
                    files = new[] { new { name = "photo.txt", path = "FromLive", url = source }, new { name = "photo.txt", path = "FromLive", url = source } } });
                Assert.Equal(2, (int)brought["filesSaved"]);
                Assert.True(Directory.Exists(Uploads("FromLive", "Empty")));
                Assert.Equal("photo", File.ReadAllText(Uploads("FromLive", "photo (2).txt")));

                Assert.True((bool)Live("GetFoldersInfo", new { })["success"]);
                Assert.True((bool)client.Result("SkyDriveHandler.ashx", "SkyDrive", "RemoveConnection")["success"]);
                var refused = Live("Download", new { wat = new { expires_in = "3600", access_token = "wrong", authentication_token = "" }, folderUrl = root,
                    selections = new { path = "Uploads/ToLive/Album", files = new[] { "my photo.txt" }, folders = new string[0] } });
                // A wrong access token makes the send answer connect false.
                Assert.False((bool)refused["connect"]);
            }
        }

        [Fact]
        public void OneDriveForBusiness_SignsIn_SendsListsBringsBack_AndRefreshesTheToken()
        {
            Directory.CreateDirectory(Uploads("ToO4B", "Team"));
            File.WriteAllText(Uploads("ToO4B", "Plan B.txt"), "plan");
            File.WriteAllText(Uploads("ToO4B", "Team", "Notes.txt"), "notes");
            string handler = new Uri(host.BaseUri, "Handlers/OneDriveForBusinessOAuthHandler.ashx").ToString();
            using (var client = SignedIn())
            {
                // state carries "main=" plus the handler URL; the page returned calls
                // FileManagers['main'] with the token JSON, null and a folder URL.
                Uri back = Authorize("aad/common/oauth2/authorize?redirect_uri=" + Uri.EscapeDataString(handler) + "&state=" + Uri.EscapeDataString("main=" + handler));
                string page = client.GetString(back.PathAndQuery.TrimStart('/'));
                // The greedy \{.*\} runs to the last brace before ",null", so nested objects such
                // as UserInfo stay inside the captured JSON.
                Match call = Regex.Match(page, @"FileManagers\['main'\]\.onOneDriveForBusinessAccessToken\((\{.*\}),null,""([^""]*)""\)");
                var wat = JObject.Parse(call.Groups[1].Value);
                Assert.Equal("demo@localhost", (string)wat["UserInfo"]["UserId"]);
                // Strips "Documents/" from the folder URL in the page and uses the result as the
                // target for sending.
                string personal = call.Groups[2].Value.Replace("Documents/", "");
                JToken O4B(string method, object data) => client.Result("OneDriveForBusinessHandler.ashx", "OneDriveForBusiness", method, JObject.FromObject(data));

                var sent = O4B("Download", new { wat, folderUrl = personal, selections = new { path = "Uploads/ToO4B", files = new[] { "Plan B.txt" }, folders = new[] { "Team" } } });
                // Two files: Plan B.txt and Team/Notes.txt.
                Assert.Equal(2, (int)sent["downloaded"]);
                Assert.Equal("notes", File.ReadAllText(Cloud("onedrive-business", "Team", "Notes.txt")));
                Assert.Equal(new[] { "Plan B.txt", "Team" }, O4B("GetItems", new { tokenInfo = wat, onlyFolders = false })["data"].Select(i => (string)i["Name"]).OrderBy(n => n));
                var team = O4B("GetItems", new { tokenInfo = wat, id = "Team", onlyFolders = false })["data"].Single();
                // Item ids are paths relative to the root, so the one child of Team has the id
                // "Team/Notes.txt".
                Assert.Equal("Team/Notes.txt", (string)team["Id"]);

                var brought = O4B("Upload", new { wat, path = "Uploads", ignorePaths = false, folders = new object[0],
                    files = new[] { new { name = "Notes.txt", path = "FromO4B", url = (string)team["__metadata"]["uri"], id = (string)team["Id"] } } });
                Assert.Equal(1, (int)brought["filesSaved"]);
                Assert.Equal("notes", File.ReadAllText(Uploads("FromO4B", "Notes.txt")));
                // An upload with only a folder entry and no files still creates it and counts one
                // folder.
                Assert.Equal(1, (int)O4B("Upload", new { wat, path = "Uploads", ignorePaths = false, folders = new[] { new { name = "Only", path = "" } }, files = new object[0] })["foldersCreated"]);

                var refreshed = O4B("RefreshToken", new { tokenInfo = wat });
                Assert.True((bool)refreshed["success"]);
                // As with Box, the old refresh token works only once.
                Assert.False((bool)O4B("RefreshToken", new { tokenInfo = wat })["success"]);
                Assert.True((bool)O4B("GetItems", new { tokenInfo = refreshed["tokenInfo"], onlyFolders = true })["success"]);
                // wat is changed in place, so the Download below also sends the wrong token, gets
                // connect false and counts its one file as rejected.
                wat["AccessToken"] = "wrong";
                Assert.False((bool)O4B("GetItems", new { tokenInfo = wat, onlyFolders = true })["connect"]);
                var refused = O4B("Download", new { wat, folderUrl = personal, selections = new { path = "Uploads/ToO4B", files = new[] { "Plan B.txt" }, folders = new string[0] } });
                Assert.False((bool)refused["connect"]);
                Assert.Equal(1, (int)refused["rejected"]);
            }
        }

        [Fact]
        public void OAuthUtils_SignsTheRequestOfTheSpecificationsExample()
        {
            // OAuth Core 1.0, appendix A.5: GET of a photo with an access token.
            string signature = OAuthUtils.GenerateSignature(new Uri("http://photos.example.net/photos?file=vacation.jpg&size=original"),
                "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "nnch734d00sl2jdk", "pfkkdhi9sl3r4s00", "GET", "1191242096", "kllo9940pd9333jh");
            // The expected value is the exact base64 text of the signature, so any change in how
            // parameters are ordered, encoded or joined shows up here.
            Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", signature);
            // Space becomes %20, '+' and '/' are escaped, '~' stays as an unreserved character,
            // and 'é' is written as its two UTF-8 bytes, %C3%A9.
            Assert.Equal("a%20b%2B%2F~%C3%A9", OAuthUtils.EncodingPerRFC3986("a b+/~é"));
        }
    }
}
