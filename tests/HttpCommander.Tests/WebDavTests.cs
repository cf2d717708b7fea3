/*
 * Exercises the WebDAV endpoint under /hcwebdav/ against a shared host fixture, sending raw HTTP
 * requests for each WebDAV method and checking status codes, headers, multistatus XML bodies and
 * the files left on disk. Each test makes its own folder under the fixture's Uploads data
 * directory with Dir, then drives requests through Dav, which signs in as "demo" with Basic
 * credentials unless told otherwise. Url builds the absolute hrefs the server is expected to
 * return and that Destination headers carry, and Xml parses the 207 bodies. The class belongs to
 * the "host" collection, so xUnit runs it serially with the other tests of that collection against
 * one server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>The WebDAV server (FileWebDavModule on /hcwebdav/) with a WebDAV client's requests.</summary>
    [Collection("host")]
    public class WebDavTests : IDisposable
    {
        /// <summary>
        /// WebDAV elements live in the "DAV:" XML namespace, so queries build qualified names as D
        /// + "href".
        /// </summary>
        private static readonly XNamespace D = "DAV:";
        private readonly HostFixture host;
        private readonly HttpClient http;

        public WebDavTests(HostFixture host)
        {
            this.host = host;
            // With redirects off, a redirect answer comes back as its own status instead of being
            // followed; BaseAddress lets every request use a relative "hcwebdav/..." path.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.BaseUri };
        }

        public void Dispose()
        {
            http.Dispose();
        }

        /// <summary>
        /// Returns the disk path of a test folder under DataDir/Uploads, creating it if needed;
        /// CreateDirectory does nothing when the folder exists, so a rerun reuses it.
        /// </summary>
        private string Dir(string name)
        {
            string path = Path.Combine(host.DataDir, "Uploads", name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The password sent is the user name again, so "demo" gives Basic credentials of
        /// "demo:demo"; a null user sends no Authorization at all. Extra headers come as flat
        /// name/value pairs, so { "Depth", "0" } adds "Depth: 0" and the array must hold an even
        /// count.
        /// </summary>
        private HttpResponseMessage Dav(string method, string path, string body = null, string user = "demo", params string[] headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "hcwebdav/" + path);
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + user)));
            // Headers are added without validation, so hand-built values such as a Digest
            // Authorization or an If list pass through as written.
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
            // ResponseHeadersRead returns once headers arrive; the body is then buffered so tests
            // can read it after the call, except for HEAD, which carries none.
            var response = http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
            if (method != "HEAD")
                response.Content.LoadIntoBufferAsync().Wait();
            return response;
        }

        /// <summary>
        /// Reads the whole buffered body and parses it as XML, throwing if it is not well formed.
        /// </summary>
        private static XDocument Xml(HttpResponseMessage response)
        {
            return XDocument.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private string Url(string path)
        {
            // AbsoluteUri gives the escaped form, so a path already holding "%20" stays as is and
            // matches the hrefs the server writes.
            return new Uri(host.BaseUri, "hcwebdav/" + path).AbsoluteUri;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving the
        /// 32-character form Digest authentication hashes together.
        /// </summary>
        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// An unsigned OPTIONS is answered with the method list and DAV compliance classes 1 and 2,
        /// while an unsigned PROPFIND gets 401 with a single Digest challenge offering qop auth; an
        /// unknown user is refused and Basic "demo" gets 207.
        /// </summary>
        [Fact]
        public void SignIn_IsBasicOrDigest_AndAnUnsignedClientGetsTheDigestChallenge()
        {
            Dir("DavAuth");
            var options = Dav("OPTIONS", "Uploads/DavAuth/", user: null);
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("OPTIONS, GET, HEAD, PUT, DELETE, MKCOL, COPY, MOVE, LOCK, UNLOCK, PROPFIND, PROPPATCH", string.Join(", ", options.Content.Headers.Allow));
            Assert.Equal("1, 2", options.Headers.GetValues("DAV").Single());

            var unsigned = Dav("PROPFIND", "Uploads/DavAuth/", user: null);
            Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
            var challenge = unsigned.Headers.WwwAuthenticate.Single();
            Assert.Equal("Digest", challenge.Scheme);
            Assert.Contains("qop=\"auth\"", challenge.Parameter);
            Assert.Equal(HttpStatusCode.Unauthorized, Dav("PROPFIND", "Uploads/DavAuth/", user: "nobody").StatusCode);
            Assert.Equal((HttpStatusCode)207, Dav("PROPFIND", "Uploads/DavAuth/", headers: new[] { "Depth", "0" }).StatusCode);

            // The nonce from the challenge is reused in the Digest answers below so the server can
            // match them to the challenge it issued.
            string nonce = Regex.Match(challenge.Parameter, "nonce=\"([^\"]*)\"").Groups[1].Value;
            // Computes the qop=auth Digest response: MD5 of user:realm:password, then MD5 of
            // method:uri, then MD5 of HA1:nonce:nc:cnonce:qop:HA2. The uri and method must match
            // the request actually sent, since the server hashes them the same way.
            HttpStatusCode Digest(string password)
            {
                const string uri = "/hcwebdav/Uploads/DavAuth/", cnonce = "MTIzNDU2Nzg=";
                string response = Md5(string.Join(":", Md5("demo:HttpCommander:" + password), nonce, "00000001", cnonce, "auth", Md5("PROPFIND:" + uri)));
                return Dav("PROPFIND", "Uploads/DavAuth/", user: null, headers: new[] { "Depth", "0", "Authorization",
                    $"Digest username=\"demo\", realm=\"HttpCommander\", nonce=\"{nonce}\", uri=\"{uri}\", qop=auth, nc=00000001, cnonce=\"{cnonce}\", response=\"{response}\"" }).StatusCode;
            }
            // The right password yields 207, a wrong one changes HA1 and so the response, giving
            // 401.
            Assert.Equal((HttpStatusCode)207, Digest("demo"));
            Assert.Equal(HttpStatusCode.Unauthorized, Digest("wrong"));
        }

        /// <summary>
        /// Depth 0 returns only the folder itself, marked as a collection; Depth 1 adds its
        /// children, here in the order folder, "inner/" with its trailing slash, then the file with
        /// its space escaped as %20.
        /// </summary>
        [Fact]
        public void Propfind_ListsAFolderToItsDepth_AFile_AndTheAskedProperties()
        {
            string dir = Dir("DavList");
            Directory.CreateDirectory(Path.Combine(dir, "inner"));
            File.WriteAllText(Path.Combine(dir, "a b.txt"), "12345");

            var self = Xml(Dav("PROPFIND", "Uploads/DavList/", headers: new[] { "Depth", "0" }));
            Assert.Equal(new[] { Url("Uploads/DavList/") }, self.Descendants(D + "href").Select(h => h.Value));
            Assert.NotNull(self.Descendants(D + "collection").SingleOrDefault());

            var children = Xml(Dav("PROPFIND", "Uploads/DavList/", headers: new[] { "Depth", "1" }));
            Assert.Equal(new[] { Url("Uploads/DavList/"), Url("Uploads/DavList/inner/"), Url("Uploads/DavList/a%20b.txt") },
                children.Descendants(D + "href").Select(h => h.Value));

            // Asking for named properties splits the answer: found ones in the first propstat with
            // their values, the unknown urn:z color in a second propstat marked 404 but still
            // named.
            var file = Dav("PROPFIND", "Uploads/DavList/a%20b.txt", "<D:propfind xmlns:D=\"DAV:\" xmlns:Z=\"urn:z\"><D:prop><D:getcontentlength/><Z:color/></D:prop></D:propfind>");
            Assert.Equal((HttpStatusCode)207, file.StatusCode);
            var propstats = Xml(file).Descendants(D + "propstat").ToList();
            Assert.Equal("5", propstats[0].Descendants(D + "getcontentlength").Single().Value);
            Assert.Equal("HTTP/1.1 404 Not Found", propstats[1].Element(D + "status").Value);
            Assert.NotNull(propstats[1].Descendants((XNamespace)"urn:z" + "color").SingleOrDefault());

            // A 3 GiB file (3L << 30 = 3221225472 bytes, above int.MaxValue of 2147483647) checks
            // that lengths are not cut to 32 bits in PROPFIND at both depths and in HEAD; it is
            // deleted afterwards.
            string big = Path.Combine(dir, "inner", "big.iso");
            using (var stream = File.Create(big))
                stream.SetLength(3L << 30);
            string length = (3L << 30).ToString();
            Assert.Equal(length, Xml(Dav("PROPFIND", "Uploads/DavList/inner/big.iso", headers: new[] { "Depth", "0" })).Descendants(D + "getcontentlength").Single().Value);
            Assert.Equal(length, Xml(Dav("PROPFIND", "Uploads/DavList/inner/", headers: new[] { "Depth", "1" })).Descendants(D + "getcontentlength").Single().Value);
            Assert.Equal(3L << 30, Dav("HEAD", "Uploads/DavList/inner/big.iso").Content.Headers.ContentLength);
            File.Delete(big);

            // A missing file gives 404, a body that is not well-formed XML gives 400, and
            // "Uploads" without its trailing slash is answered 405.
            Assert.Equal(HttpStatusCode.NotFound, Dav("PROPFIND", "Uploads/DavList/none.txt").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Dav("PROPFIND", "Uploads/DavList/", "<not-closed>").StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Dav("PROPFIND", "Uploads").StatusCode);
        }

        [Fact]
        public void PutGetHead_WriteAndReadFiles_WithinThePermissions()
        {
            string dir = Dir("DavFiles");
            // This first PUT is built by hand with a plain StringContent, so unlike Dav it carries
            // no text/xml content type.
            var put = new HttpRequestMessage(HttpMethod.Put, "hcwebdav/Uploads/DavFiles/new.txt") { Content = new StringContent("first") };
            put.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("demo:demo")));
            Assert.Equal(HttpStatusCode.Created, http.SendAsync(put).Result.StatusCode);
            Assert.Equal("first", File.ReadAllText(Path.Combine(dir, "new.txt")));
            // Overwriting an existing file is still answered 201.
            Assert.Equal(HttpStatusCode.Created, Dav("PUT", "Uploads/DavFiles/new.txt", "2nd").StatusCode);

            var get = Dav("GET", "Uploads/DavFiles/new.txt");
            Assert.Equal("2nd", get.Content.ReadAsStringAsync().Result);
            // HEAD reports the three bytes of "2nd" and a Last-Modified date without sending a
            // body.
            Assert.Equal("text/plain", get.Content.Headers.ContentType.MediaType);
            var head = Dav("HEAD", "Uploads/DavFiles/new.txt");
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal(3, head.Content.Headers.ContentLength);
            Assert.NotNull(head.Content.Headers.LastModified);

            // Writing an .exe is refused with 403 and leaves no file; reading under Shared is
            // refused by GET and HEAD alike for demo.
            Assert.Equal(HttpStatusCode.Forbidden, Dav("PUT", "Uploads/DavFiles/tool.exe", "MZ").StatusCode);
            Assert.False(File.Exists(Path.Combine(dir, "tool.exe")));
            Assert.Equal(HttpStatusCode.Forbidden, Dav("GET", "Shared/secret.txt").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Dav("HEAD", "Shared/secret.txt").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Dav("GET", "Uploads/DavFiles/none.txt").StatusCode);

            // Signed in as admin, the log shows the first PUT as an Upload and the overwrite as a
            // Modify, each with the path followed by "(WebDAV)".
            using (var admin = new Client(host))
            {
                admin.SignIn("admin", "admin");
                var log = admin.Result("AdminHandler.ashx", "Admin", "GetLog", 0, 1000, "date", "DESC")["data"];
                Assert.Contains(log, r => (string)r["type"] == "Upload" && (string)r["info"] == "Uploads/DavFiles/new.txt (WebDAV)");
                Assert.Contains(log, r => (string)r["type"] == "Modify" && (string)r["info"] == "Uploads/DavFiles/new.txt (WebDAV)");
            }
        }

        /// <summary>
        /// MKCOL answers 201 for a new folder, 405 when it already exists and 409 when its parent
        /// is missing.
        /// </summary>
        [Fact]
        public void MkcolAndDelete_CreateAndRemoveFoldersAndFiles()
        {
            string dir = Dir("DavTree");
            Assert.Equal(HttpStatusCode.Created, Dav("MKCOL", "Uploads/DavTree/made").StatusCode);
            Assert.True(Directory.Exists(Path.Combine(dir, "made")));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Dav("MKCOL", "Uploads/DavTree/made").StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, Dav("MKCOL", "Uploads/DavTree/none/made").StatusCode);

            File.WriteAllText(Path.Combine(dir, "made", "f.txt"), "x");
            File.WriteAllText(Path.Combine(dir, "g.txt"), "y");
            // DELETE answers 204 and removes a folder together with the file inside it; a path
            // under Private is refused with 403.
            Assert.Equal(HttpStatusCode.NoContent, Dav("DELETE", "Uploads/DavTree/g.txt").StatusCode);
            Assert.False(File.Exists(Path.Combine(dir, "g.txt")));
            Assert.Equal(HttpStatusCode.NoContent, Dav("DELETE", "Uploads/DavTree/made/").StatusCode);
            Assert.False(Directory.Exists(Path.Combine(dir, "made")));
            Assert.Equal(HttpStatusCode.Forbidden, Dav("DELETE", "Private/x.txt").StatusCode);
        }

        /// <summary>
        /// COPY overwrites by default, but "Overwrite: F" on an existing target gives 412; copying
        /// onto itself gives 409 and a missing Destination gives 400.
        /// </summary>
        [Fact]
        public void CopyAndMove_FollowTheDestinationDepthAndOverwriteHeaders()
        {
            string dir = Dir("DavCopy");
            Directory.CreateDirectory(Path.Combine(dir, "src", "deep"));
            File.WriteAllText(Path.Combine(dir, "src", "deep", "d.txt"), "deep");
            File.WriteAllText(Path.Combine(dir, "src", "deep", "tool.exe"), "MZ");
            File.WriteAllText(Path.Combine(dir, "one.txt"), "one");
            File.WriteAllText(Path.Combine(dir, "two.txt"), "two");

            Assert.Equal(HttpStatusCode.Created, Dav("COPY", "Uploads/DavCopy/one.txt", headers: new[] { "Destination", Url("Uploads/DavCopy/copy.txt") }).StatusCode);
            Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "copy.txt")));
            Assert.Equal(HttpStatusCode.PreconditionFailed, Dav("COPY", "Uploads/DavCopy/two.txt", headers: new[] { "Destination", Url("Uploads/DavCopy/copy.txt"), "Overwrite", "F" }).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Dav("COPY", "Uploads/DavCopy/two.txt", headers: new[] { "Destination", Url("Uploads/DavCopy/copy.txt") }).StatusCode);
            Assert.Equal("two", File.ReadAllText(Path.Combine(dir, "copy.txt")));
            Assert.Equal(HttpStatusCode.Conflict, Dav("COPY", "Uploads/DavCopy/one.txt", headers: new[] { "Destination", Url("Uploads/DavCopy/one.txt") }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Dav("COPY", "Uploads/DavCopy/one.txt").StatusCode);

            // A folder copy without Depth takes the whole tree but leaves out the .exe file, while
            // Depth 0 creates only the empty target folder.
            Assert.Equal(HttpStatusCode.Created, Dav("COPY", "Uploads/DavCopy/src/", headers: new[] { "Destination", Url("Uploads/DavCopy/tree") }).StatusCode);
            Assert.Equal("deep", File.ReadAllText(Path.Combine(dir, "tree", "deep", "d.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "tree", "deep", "tool.exe")));
            Assert.Equal(HttpStatusCode.Created, Dav("COPY", "Uploads/DavCopy/src/", headers: new[] { "Destination", Url("Uploads/DavCopy/flat"), "Depth", "0" }).StatusCode);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "flat")));

            // MOVE can rename a file into another folder and moves a whole tree, removing the
            // source; a Destination outside /hcwebdav/ is answered 405.
            Assert.Equal(HttpStatusCode.Created, Dav("MOVE", "Uploads/DavCopy/one.txt", headers: new[] { "Destination", Url("Uploads/DavCopy/src/renamed.txt") }).StatusCode);
            Assert.False(File.Exists(Path.Combine(dir, "one.txt")));
            Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "src", "renamed.txt")));
            Assert.Equal(HttpStatusCode.Created, Dav("MOVE", "Uploads/DavCopy/src/", headers: new[] { "Destination", Url("Uploads/DavCopy/moved") }).StatusCode);
            Assert.True(File.Exists(Path.Combine(dir, "moved", "deep", "d.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "src")));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Dav("MOVE", "Uploads/DavCopy/two.txt", headers: new[] { "Destination", Url("two.txt") }).StatusCode);
        }

        /// <summary>
        /// LOCK on a missing file creates it empty and answers 201; the Lock-Token header equals
        /// the activelock href wrapped in angle brackets, and the asked timeout and owner are
        /// echoed back.
        /// </summary>
        [Fact]
        public void LockAndUnlock_AnswerTheTokenOfTheLock()
        {
            string dir = Dir("DavLock");
            const string lockInfo = "<D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner>demo</D:owner></D:lockinfo>";
            var created = Dav("LOCK", "Uploads/DavLock/doc.txt", lockInfo, headers: new[] { "Timeout", "Second-600", "Depth", "0" });
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.True(File.Exists(Path.Combine(dir, "doc.txt")));
            string token = created.Headers.GetValues("Lock-Token").Single();
            var active = Xml(created).Descendants(D + "activelock").Single();
            Assert.Equal(token, "<" + active.Element(D + "locktoken").Element(D + "href").Value + ">");
            Assert.Equal("Second-600", active.Element(D + "timeout").Value);
            Assert.Equal("demo", active.Element(D + "owner").Value);
            // Locking the now-existing file again with a body is answered 200 instead of 201.
            Assert.Equal(HttpStatusCode.OK, Dav("LOCK", "Uploads/DavLock/doc.txt", lockInfo).StatusCode);

            // Locks are kept in an NTFS alternate data stream: on this file system nothing is stored, so the
            // refresh and the unlock find no lock of that token.
            Assert.Equal(HttpStatusCode.PreconditionFailed, Dav("LOCK", "Uploads/DavLock/doc.txt", headers: new[] { "If", "(" + token + ")" }).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, Dav("UNLOCK", "Uploads/DavLock/doc.txt", headers: new[] { "Lock-Token", token }).StatusCode);
            // UNLOCK without a Lock-Token and LOCK with neither body nor If header both give 400;
            // locking an .exe name is refused with 403.
            Assert.Equal(HttpStatusCode.BadRequest, Dav("UNLOCK", "Uploads/DavLock/doc.txt").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Dav("LOCK", "Uploads/DavLock/doc.txt").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Dav("LOCK", "Uploads/DavLock/tool.exe", lockInfo).StatusCode);
        }

        /// <summary>
        /// PROPPATCH answers one propstat naming both the set and the removed property with 200.
        /// </summary>
        [Fact]
        public void Proppatch_AnswersThePropertiesItSet()
        {
            string dir = Dir("DavProps");
            File.WriteAllText(Path.Combine(dir, "p.txt"), "p");
            const string update = "<D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:z\"><D:set><D:prop><Z:author>Jo</Z:author></D:prop></D:set>" +
                "<D:remove><D:prop><Z:color/></D:prop></D:remove></D:propertyupdate>";
            var patched = Dav("PROPPATCH", "Uploads/DavProps/p.txt", update);
            Assert.Equal((HttpStatusCode)207, patched.StatusCode);
            var propstat = Xml(patched).Descendants(D + "propstat").Single();
            Assert.Equal(new[] { "author", "color" }, propstat.Element(D + "prop").Elements().Select(e => e.Name.LocalName));
            Assert.Equal("HTTP/1.1 200 OK", propstat.Element(D + "status").Value);
            // For a refused path the 403 comes inside the multistatus body, not as the HTTP
            // status; a body that is not a propertyupdate gives 400.
            var refused = Xml(Dav("PROPPATCH", "Private/x.txt", update));
            Assert.Equal("HTTP/1.1 403 Forbidden", refused.Descendants(D + "status").Single().Value);
            Assert.Equal(HttpStatusCode.BadRequest, Dav("PROPPATCH", "Uploads/DavProps/p.txt", "<D:propfind xmlns:D=\"DAV:\"/>").StatusCode);
        }
    }
}
