/*
 * Exercises the file-transfer handlers of the running host over HTTP. Each test writes fixture
 * files straight into the host's data directory, signs a user in through a Client, calls a
 * handler, and then checks both the response and what ended up on disk. SignedIn, Uploads, Send
 * and Form are shared helpers. Send lets a test set request headers such as Range or If-None-Match
 * that the plain Get call cannot, and Form builds the multipart body the upload handlers read.
 * xUnit runs the tests of the "host" collection one at a time against one HostFixture, so they
 * share its data directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpCommander.Tests
{
    /// <summary>Downloads, the uploaders, editor links, thumbnails and e-mail notifications, over HTTP.</summary>
    [Collection("host")]
    public class FileTransferTests
    {
        /// <summary>
        /// The shared fixture; its DataDir, WebDir and BaseUri locate the served folders and the
        /// address the handlers answer on.
        /// </summary>
        private readonly HostFixture host;

        public FileTransferTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Returns a Client signed in with the user name as its own password. The sign-in must
        /// answer 302 Found, so a failed sign-in fails the test here rather than as a later, harder
        /// to read 403. The caller owns the client and disposes it.
        /// </summary>
        private Client SignedIn(string user)
        {
            var client = new Client(host);
            Assert.Equal(HttpStatusCode.Found, client.SignIn(user, user).StatusCode);
            return client;
        }

        /// <summary>
        /// Builds a path under the data directory's Uploads folder, e.g. Uploads("Java", "b.txt")
        /// gives DataDir/Uploads/Java/b.txt, so assertions read files exactly where the handlers
        /// save them.
        /// </summary>
        private string Uploads(params string[] parts)
        {
            return Path.Combine(new[] { host.DataDir, "Uploads" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Sends a GET whose headers are set by the callback before sending, so a test can add
        /// conditional and range headers, including extra entries in Range.Ranges.
        /// </summary>
        private static HttpResponseMessage Send(Client client, string url, Action<HttpRequestHeaders> headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            headers(request.Headers);
            return client.Send(request);
        }

        /// <summary>
        /// Builds an upload form: a "path" field naming the target folder, then for each tuple
        /// (file name, text content, client-side relative path) a "fileN" part holding the UTF-8
        /// bytes. When the third item is not null, a "SelectedPath_N" field with the same N is
        /// added first. i grows only after both parts are added, so the first file is file0 with
        /// SelectedPath_0. A null third item just leaves that index without a path.
        /// </summary>
        private static MultipartFormDataContent Form(string path, params Tuple<string, string, string>[] files)
        {
            var form = new MultipartFormDataContent { { new StringContent(path), "path" } };
            int i = 0;
            foreach (var file in files)
            {
                if (file.Item3 != null)
                    form.Add(new StringContent(file.Item3), "SelectedPath_" + i);
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(file.Item2)), "file" + i++, file.Item1);
            }
            return form;
        }

        [Fact]
        public void Download_SendsTheFile_ByRanges_AndAnswersConditionalRequests()
        {
            // Twenty ASCII characters, so each byte offset equals its character index: bytes 2-5
            // are "2345" and the total in Content-Range is 20.
            File.WriteAllText(Uploads("digits.txt"), "0123456789abcdefghij");
            using (var client = SignedIn("admin"))
            {
                const string url = "Handlers/Download.ashx?file=Uploads/digits.txt";
                var whole = client.Get(url);
                Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
                Assert.Equal("0123456789abcdefghij", whole.Content.ReadAsStringAsync().Result);
                Assert.Equal("attachment", whole.Content.Headers.ContentDisposition.DispositionType);
                Assert.Equal("bytes", whole.Headers.AcceptRanges.Single());
                // The validators of the full response are kept so they can be replayed below as
                // If-None-Match, If-Modified-Since and If-Range.
                var etag = whole.Headers.ETag;
                var lastModified = whole.Content.Headers.LastModified.Value;

                var single = Send(client, url, h => h.Range = new RangeHeaderValue(2, 5));
                Assert.Equal(HttpStatusCode.PartialContent, single.StatusCode);
                Assert.Equal("2345", single.Content.ReadAsStringAsync().Result);
                Assert.Equal("bytes 2-5/20", single.Content.Headers.ContentRange.ToString());

                // Two ranges in one header must come back as a single multipart/byteranges body,
                // each part carrying its own Content-Range line, a blank line, then its bytes.
                var multi = Send(client, url, h => { h.Range = new RangeHeaderValue(0, 1); h.Range.Ranges.Add(new RangeItemHeaderValue(5, 6)); });
                Assert.Equal(HttpStatusCode.PartialContent, multi.StatusCode);
                Assert.Equal("multipart/byteranges", multi.Content.Headers.ContentType.MediaType);
                string parts = multi.Content.ReadAsStringAsync().Result;
                Assert.Contains("bytes 0-1/20\r\n\r\n01\r\n", parts);
                Assert.Contains("bytes 5-6/20\r\n\r\n56\r\n", parts);

                // A matching ETag or an unchanged modification date answers 304. A date one day
                // before Last-Modified means the file changed since, so the full 200 comes back.
                Assert.Equal(HttpStatusCode.NotModified, Send(client, url, h => h.IfNoneMatch.Add(etag)).StatusCode);
                Assert.Equal(HttpStatusCode.NotModified, Send(client, url, h => h.IfModifiedSince = lastModified).StatusCode);
                Assert.Equal(HttpStatusCode.OK, Send(client, url, h => h.IfModifiedSince = lastModified.AddDays(-1)).StatusCode);
                // If-Range with an entity tag that does not match makes the server ignore Range
                // and send all 20 bytes with 200; with the current ETag the range is honoured with
                // 206.
                var stale = Send(client, url, h => { h.Range = new RangeHeaderValue(2, 5); h.IfRange = new RangeConditionHeaderValue("\"#1\""); });
                Assert.Equal(HttpStatusCode.OK, stale.StatusCode);
                Assert.Equal(20, stale.Content.ReadAsByteArrayAsync().Result.Length);
                Assert.Equal(HttpStatusCode.PartialContent, Send(client, url, h => { h.Range = new RangeHeaderValue(2, 5); h.IfRange = new RangeConditionHeaderValue(etag); }).StatusCode);
                // 416 Range Not Satisfiable: both bounds lie past the last byte, which is 19.
                Assert.Equal((HttpStatusCode)416, Send(client, url, h => h.Range = new RangeHeaderValue(50, 60)).StatusCode);

                // Log page from row 0, up to 1000 rows, newest first; the download must be
                // recorded with the path exactly as sent in the query.
                var log = client.Result("AdminHandler.ashx", "Admin", "GetLog", 0, 1000, "date", "DESC")["data"];
                Assert.Contains(log, r => (string)r["type"] == "Download" && (string)r["info"] == "Uploads/digits.txt");
            }
        }

        [Fact]
        public void Download_IsRefusedWithoutTheDownloadPermission_AndOutsideTheUsersFolders()
        {
            using (var client = SignedIn("demo"))
            {
                // demo can reach Shared but lacks download permission there, so 403. Private is
                // not among demo's folders, and a missing file in a folder demo has both answer
                // 404, so an outside folder looks the same as a missing file.
                Assert.Equal(HttpStatusCode.Forbidden, client.Get("Handlers/Download.ashx?file=Shared/secret.txt").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, client.Get("Handlers/Download.ashx?file=Private/x.txt").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, client.Get("Handlers/Download.ashx?file=Documents/none.txt").StatusCode);
            }
        }

        [Fact]
        public void JavaUpload_SavesFilesWithTheClientSubfolders_AndRefusesDeniedOnes()
        {
            using (var client = SignedIn("demo"))
            {
                // a.txt keeps its sub1/sub2 subfolders under the target and b.txt goes to the
                // target itself. c.exe is rejected by extension. d.txt's "../" does not climb out
                // of Uploads/Java but ends under Uploads/Java/pp.
                var saved = JObject.Parse(client.PostForm("Handlers/JavaUpload.ashx", Form("Uploads/Java",
                    Tuple.Create("a.txt", "first", "sub1/sub2/a.txt"), Tuple.Create("b.txt", "second", "b.txt"),
                    Tuple.Create("c.exe", "program", "c.exe"), Tuple.Create("d.txt", "fourth", "../d.txt"))));
                // With 3 saved and 1 rejected, success stays true: a partial rejection is reported
                // in msg rather than failing the whole request.
                Assert.True((bool)saved["success"]);
                Assert.Equal(3, (int)saved["filesSaved"]);
                Assert.Equal(1, (int)saved["filesRejected"]);
                Assert.Equal("Files with the extensions exe are not allowed.", (string)saved["msg"]);
                Assert.Equal("first", File.ReadAllText(Uploads("Java", "sub1", "sub2", "a.txt")));
                Assert.Equal("second", File.ReadAllText(Uploads("Java", "b.txt")));
                Assert.False(File.Exists(Uploads("d.txt")));
                Assert.Equal("fourth", File.ReadAllText(Uploads("Java", "pp", "d.txt")));

                // A folder without upload permission refuses the whole request with success false
                // and writes nothing; the null third item means no SelectedPath_0 field is sent.
                var refused = JObject.Parse(client.PostForm("Handlers/JavaUpload.ashx", Form("Shared", Tuple.Create("e.txt", "x", (string)null))));
                Assert.False((bool)refused["success"]);
                Assert.Equal("Permission denied.", (string)refused["msg"]);
                Assert.False(File.Exists(Path.Combine(host.DataDir, "Shared", "e.txt")));
            }
        }

        [Fact]
        public void SilverlightUpload_AssemblesTheChunks_ThenMovesTheFileIntoTheFolder()
        {
            using (var client = SignedIn("demo"))
            {
                // Every chunk posts raw body bytes with the same FileName, FileId and Tag (the
                // target folder); StartByte is the chunk's offset in the file and Complete=true
                // marks the last chunk.
                string Chunk(string query, string body) => client.PostBody("Handlers/SilverlightUpload.ashx?FileName=sl.txt&FileId=f1&Tag=Uploads&" + query, body);
                Assert.Equal("Creating the file.", Chunk("StartByte=0&Complete=false", "part1-"));
                // QuerySize answers how many bytes the server holds for this FileId: 6, the length
                // of "part1-". The file is not yet in Uploads while it is incomplete.
                Assert.Equal("6", Chunk("QuerySize=true", ""));
                Assert.False(File.Exists(Uploads("sl.txt")));
                // Appending at offset 6 with Complete=true finishes the file and moves it into
                // Uploads: 6 + 5 bytes give "part1-part2".
                Assert.Equal("The file is uploaded.", Chunk("StartByte=6&Complete=true", "part2"));
                Assert.Equal("part1-part2", File.ReadAllText(Uploads("sl.txt")));

                // Refusals come back as body text prefixed with "$": the extension check applies
                // to the first chunk, and Shared gives the permission refusal.
                string denied = client.PostBody("Handlers/SilverlightUpload.ashx?FileName=x.exe&FileId=f2&Tag=Uploads&StartByte=0", "program");
                Assert.Equal("$Files with the extensions exe are not allowed.", denied);
                Assert.Equal("$Permission denied.", client.PostBody("Handlers/SilverlightUpload.ashx?FileName=s.txt&FileId=f3&Tag=Shared&StartByte=0", "x"));
            }
        }

        [Fact]
        public void UploadJQuery_ShowsTheResultOfTheSimpleUpload()
        {
            using (var client = SignedIn("demo"))
            {
                // One allowed file and one .exe in a single post; the returned page reports both
                // counts and the reason in one paragraph.
                string page = client.PostForm("UploadJQuery.aspx", Form("Uploads", Tuple.Create("mobile.txt", "from a phone", (string)null), Tuple.Create("m.exe", "program", (string)null)));
                Assert.Contains("<p>1 file(s) uploaded, 1 file(s) not uploaded. Files with the extensions exe are not allowed.</p>", page);
                Assert.Equal("from a phone", File.ReadAllText(Uploads("mobile.txt")));
                // A plain GET of the page carries no upload result, so the result appears only in
                // the response to the post.
                Assert.DoesNotContain("uploadResult", client.GetString("UploadJQuery.aspx?path=Uploads"));
            }
        }

        [Fact]
        public void UploadFromUrl_FetchesAFileFromThisMachineIntoTheFolder()
        {
            using (var client = SignedIn("demo"))
            {
                // The source URL points back at a static script on the host itself, so no outside
                // network is needed; the empty name keeps the file name from the URL, ext-base.js.
                string url = new Uri(host.BaseUri, "Scripts/ext-base.js").ToString();
                var result = client.Result("UploadFromURLHandler.ashx", "UploadFromURL", "Upload", JObject.FromObject(new { url, path = "Uploads", name = "" }));
                Assert.True((bool)result["success"]);
                Assert.Equal("ext-base.js", (string)result["file"]);
                Assert.Equal(File.ReadAllText(Path.Combine(host.WebDir, "Scripts", "ext-base.js")), File.ReadAllText(Uploads("ext-base.js")));

                // A URL the host cannot serve reports success false and leaves no file, even when
                // an explicit name is given.
                var missing = client.Result("UploadFromURLHandler.ashx", "UploadFromURL", "Upload",
                    JObject.FromObject(new { url = new Uri(host.BaseUri, "Scripts/none.js").ToString(), path = "Uploads", name = "none.js" }));
                Assert.False((bool)missing["success"]);
                Assert.False(File.Exists(Uploads("none.js")));
            }
        }

        [Fact]
        public void AnonymousDownload_AnswersNotFoundForAKeyNothingGave()
        {
            // No sign-in is needed to reach this handler; a fresh GUID was never issued as a key,
            // so the answer is 404.
            using (var client = new Client(host))
                Assert.Equal(HttpStatusCode.NotFound, client.Get("Handlers/AnonymousDownload.ashx?file=" + Guid.NewGuid()).StatusCode);
        }

        [Fact]
        public void Thumbnails_AreMadeFromImages_AndCachedForTheGridView()
        {
            // A 400x300 PNG: the thumbnail keeps the 4:3 shape at 160x120, and the grid view's
            // 80-pixel size gives 80x60.
            using (var bitmap = new Bitmap(400, 300))
                bitmap.Save(Uploads("picture.png"), System.Drawing.Imaging.ImageFormat.Png);
            using (var client = SignedIn("demo"))
            {
                var thumbnail = client.Get("Handlers/ThumbnailHandler.ashx?file=Uploads/picture.png");
                Assert.Equal("image/png", thumbnail.Content.Headers.ContentType.MediaType);
                using (var image = new Bitmap(new MemoryStream(thumbnail.Content.ReadAsByteArrayAsync().Result)))
                    Assert.Equal(new Size(160, 120), image.Size);
                // The thumbnail's Last-Modified, replayed as If-Modified-Since, answers 304.
                var since = thumbnail.Content.Headers.LastModified.Value;
                Assert.Equal(HttpStatusCode.NotModified, Send(client, "Handlers/ThumbnailHandler.ashx?file=Uploads/picture.png", h => h.IfModifiedSince = since).StatusCode);

                byte[] grid = client.Get("Handlers/ThumbsGridViewHandler.ashx?file=Uploads/picture.png").Content.ReadAsByteArrayAsync().Result;
                using (var image = new Bitmap(new MemoryStream(grid)))
                    Assert.Equal(new Size(80, 60), image.Size);
                // Exactly one PNG must sit in the Thumbnails cache, holding the same bytes that
                // were served, and a second request returns those identical bytes.
                string cached = Directory.GetFiles(Path.Combine(host.DataDir, "Thumbnails"), "*.png").Single();
                Assert.Equal(grid, File.ReadAllBytes(cached));
                Assert.Equal(grid, client.Get("Handlers/ThumbsGridViewHandler.ashx?file=Uploads/picture.png").Content.ReadAsByteArrayAsync().Result);

                // A missing file answers 404; an existing file that is not an image answers 403.
                Assert.Equal(HttpStatusCode.NotFound, client.Get("Handlers/ThumbnailHandler.ashx?file=Documents/none.png").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, client.Get("Handlers/ThumbnailHandler.ashx?file=Documents/b-notes.txt").StatusCode);

                using (var bitmap = new Bitmap(40, 30))
                    bitmap.Save(Path.Combine(host.DataDir, "Pictures", "photo.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                // demo sees only cat.png in Pictures under the list restriction, so photo.jpg is
                // refused by the thumbnail handler and is not served as a JPEG by the grid view
                // handler either.
                Assert.Equal(HttpStatusCode.Forbidden, client.Get("Handlers/ThumbnailHandler.ashx?file=Pictures/photo.jpg").StatusCode);
                Assert.NotEqual("image/jpeg", client.Get("Handlers/ThumbsGridViewHandler.ashx?file=Pictures/photo.jpg").Content.Headers.ContentType?.MediaType);

                // A 96x96 icon of 32 bits (with alpha), larger than the grid view's 80x80: header, entry, bitmap header, pixels, mask.
                var icon = new MemoryStream();
                var w = new BinaryWriter(icon);
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)96); w.Write((byte)96); w.Write((short)0); w.Write((short)1); w.Write((short)32); w.Write(40 + 96 * 96 * 4 + 96 * 12); w.Write(22);
                w.Write(40); w.Write(96); w.Write(192); w.Write((short)1); w.Write((short)32); w.Write(new byte[24]);
                for (int i = 0; i < 96 * 96; i++) w.Write(0x80FF0000);
                w.Write(new byte[96 * 12]);
                File.WriteAllBytes(Uploads("logo.ico"), icon.ToArray());
                // The icon must come back converted to PNG and scaled into the 80x80 grid box;
                // being square, it fills it at 80x80.
                var iconThumb = client.Get("Handlers/ThumbsGridViewHandler.ashx?file=Uploads/logo.ico");
                Assert.Equal("image/png", iconThumb.Content.Headers.ContentType.MediaType);
                using (var image = new Bitmap(new MemoryStream(iconThumb.Content.ReadAsByteArrayAsync().Result)))
                    Assert.Equal(new Size(80, 80), image.Size);
            }
        }

        [Fact]
        public void EmailNotifications_TellTheRecipientOfTheFilesOfItsPaths_GroupedByEvent()
        {
            // Only Uploads/Notified is expected to produce mail for this recipient: report.txt is
            // uploaded and downloaded there, while elsewhere.txt is uploaded outside it.
            Directory.CreateDirectory(Uploads("Notified"));
            using (var client = SignedIn("demo"))
            {
                client.PostForm("UploadJQuery.aspx", Form("Uploads/Notified", Tuple.Create("report.txt", "numbers", (string)null)));
                client.PostForm("UploadJQuery.aspx", Form("Uploads", Tuple.Create("elsewhere.txt", "other", (string)null)));
                Assert.Equal(HttpStatusCode.OK, client.Get("Handlers/Download.ashx?file=Uploads/Notified/report.txt").StatusCode);
            }
            string mail = null;
            // The mail is not sent within the requests, so the captured mails are polled once a
            // second for up to 45 seconds, stopping at the first one addressed to the recipient.
            for (int i = 0; i < 45 && mail == null; i++)
            {
                Thread.Sleep(1000);
                mail = host.Mails().FirstOrDefault(m => m.Contains("To: boss@localhost"));
            }
            Assert.NotNull(mail);
            Assert.Contains("Subject: Files in HTTP Commander", mail);
            // Line endings are normalised to \n before matching. Paths are written with
            // backslashes, and uploads and downloads are listed under separate headings.
            Assert.Contains("Uploaded files by demo:\n" + @"Uploads\Notified\report.txt", mail.Replace("\r\n", "\n"));
            Assert.Contains("Downloaded files by demo:\n" + @"Uploads\Notified\report.txt", mail.Replace("\r\n", "\n"));
            Assert.DoesNotContain("elsewhere.txt", mail);
        }
    }
}
