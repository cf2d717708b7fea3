/*
 * Maps export file extensions to the Google Docs document types they apply to, and exposes
 * Ext.Direct methods that move files between the server's file tree and a Google Docs account.
 * GoogleDocsHelper holds a static extension-to-type table. GoogleDocsHandler uses it to pick a
 * default export extension for each remote document and to tag each one with a numeric type taken
 * from the prefix of its resource id. Every handler method first takes the AuthSub token from the
 * session, or from the request when the session has none, and writes a non-empty token back to the
 * session before calling the service. Each method returns a JObject with a success flag and a
 * message.
 */
using Google.GData.Client;
using System.Text.RegularExpressions;
using System.Web;

namespace HttpCommander
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using Google.Documents;
    using Google.GData.Documents;
    using Newtonsoft.Json;
    using Ext.Direct;
    using Newtonsoft.Json.Linq;
    using System.IO;
    using System.Xml;
    using System.Security.Cryptography;

    /// <summary>
    /// Static lookup helpers. The static constructor fills the table before any member runs, so
    /// callers never see it empty.
    /// </summary>
    public static class GoogleDocsHelper
    {
        /// <summary>
        /// Keys are export extensions without a dot, compared case-insensitively; values are flag
        /// combinations naming every document type that can be exported in that format.
        /// </summary>
        static Dictionary<String, GoogleDocsTypes> _googleExportFormats;
        /// <summary>
        /// Captures the word before the first colon of a resource id, for example "spreadsheet"
        /// from "spreadsheet:abc".
        /// </summary>
        static Regex r;

        static GoogleDocsHelper()
        {
            _googleExportFormats = new Dictionary<string, GoogleDocsTypes>(16, StringComparer.OrdinalIgnoreCase);
            r = new Regex(@"^(\w+):", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            _googleExportFormats["doc"] = GoogleDocsTypes.Document;
            _googleExportFormats["xls"] = GoogleDocsTypes.Spreadsheet;
            _googleExportFormats["ppt"] = GoogleDocsTypes.Presentation;
            _googleExportFormats["jpeg"] = GoogleDocsTypes.Drawing;
            _googleExportFormats["pdf"] = GoogleDocsTypes.All;
            _googleExportFormats["html"] = GoogleDocsTypes.Document | GoogleDocsTypes.Spreadsheet;
            _googleExportFormats["odt"] = GoogleDocsTypes.Document;
            _googleExportFormats["png"] = GoogleDocsTypes.Document | GoogleDocsTypes.Presentation | GoogleDocsTypes.Drawing;
            _googleExportFormats["rtf"] = GoogleDocsTypes.Document;
            _googleExportFormats["svg"] = GoogleDocsTypes.Drawing;
            _googleExportFormats["txt"] = GoogleDocsTypes.Document | GoogleDocsTypes.Presentation;
            _googleExportFormats["zip"] = GoogleDocsTypes.Document;
            _googleExportFormats["swf"] = GoogleDocsTypes.Presentation;
            _googleExportFormats["csv"] = GoogleDocsTypes.Spreadsheet;
            _googleExportFormats["ods"] = GoogleDocsTypes.Spreadsheet;
            _googleExportFormats["tsv"] = GoogleDocsTypes.Spreadsheet;
        }

        /// <summary>
        /// Returns false for null or empty input. Leading dots are removed, so ".PDF" and "pdf"
        /// both count as known.
        /// </summary>
        public static Boolean IsKnownFormat(String ext)
        {
            if (String.IsNullOrEmpty(ext))
                return false;
            // Lowercased so the lookup matches the lowercase keys whatever comparer Contains ends
            // up using.
            string e = ext.TrimStart('.').ToLower();
            return _googleExportFormats.Keys.Contains(e);
        }

        /// <summary>
        /// Turns the resource id prefix into a type number: document 1, spreadsheet 2, presentation
        /// 4, pdf 8, drawing 16, and 0 for an empty id or any other prefix. GetFirstFormat casts
        /// these numbers to GoogleDocsTypes and uses them as bit masks.
        /// </summary>
        public static Int32 GetTypeNum(String gDocsId)
        {
            if (String.IsNullOrEmpty(gDocsId))
                return 0;
            string matched = r.Match(gDocsId).Result("$1");
            switch (matched)
            {
                case "document":
                    return 1;
                case "drawing":
                    return 16;
                case "pdf":
                    return 8;
                case "presentation":
                    return 4;
                case "spreadsheet":
                    return 2;
            }
            return 0;
        }


        /// <summary>
        /// Returns the key of the first table entry whose type flags share a bit with typeNum, in
        /// the dictionary's enumeration order. For typeNum 0 nothing matches, FirstOrDefault yields
        /// a default pair, and the result is null rather than empty. Callers therefore test with
        /// IsNullOrEmpty and fall back to the default export text.
        /// </summary>
        public static string GetFirstFormat(Int32 typeNum)
        {
            try
            {
                return _googleExportFormats.FirstOrDefault(p => (p.Value & (GoogleDocsTypes)typeNum) != 0).Key;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Builds a JSON array of arrays of one-element string arrays. Slot 0 holds only the
        /// localized "upload as default" text. After it comes one slot for each enum value other
        /// than None and All, in the order Enum.GetValues returns them, listing every extension
        /// whose flags include that value. A type with no matching extension gets the default text
        /// instead, so no slot is empty. The shape is roughly
        /// [[["default"]],[["doc"],["pdf"],...],...].
        /// </summary>
        static String GetArrayExportFormats(Dictionary<String, GoogleDocsTypes> dict)
        {
            List<List<List<String>>> all = new List<List<List<string>>>();
            List<String> firstJ = new List<string>();
            firstJ.Add(Utils.LocalizationsManager.GetString("GoogleDocsUploadAsDefaultText"));
            List<List<String>> first = new List<List<string>>();
            first.Add(firstJ);
            all.Add(first);

            foreach (var value in Enum.GetValues(typeof(GoogleDocsTypes)))
            {
                var t = (GoogleDocsTypes)value;
                if (t == GoogleDocsTypes.None || t == GoogleDocsTypes.All) continue;
                var cur = new List<List<String>>();
                // ToList materializes the filtered pairs before the inner list is filled.
                foreach (var p in dict.Where(p => (p.Value & t) != 0).ToList())
                    cur.Add(new List<String>(new[] { p.Key }));
                if (cur.Count == 0)
                    cur.Add(firstJ);
                all.Add(cur);
            }

            return JsonConvert.SerializeObject(all);
        }

        /// <summary>
        /// Serializes the built-in format table through the private overload.
        /// </summary>
        public static String GetArrayExportFormats()
        {

            return GetArrayExportFormats(_googleExportFormats);
        }
    }

    /// <summary>
    /// Ext.Direct action exposed to the client as "GoogleDocs". It needs session state because the
    /// AuthSub token is cached in the session between calls.
    /// </summary>
    [DirectAction("GoogleDocs")]
    public sealed class GoogleDocsHandler : DirectHandler, System.Web.SessionState.IRequiresSessionState
    {
        public override string ProviderName { get { return "HttpCommander.Remote." + GetType().Name; } }
        public override string Namespace { get { return "HttpCommander"; } }


        /// <summary>
        /// Sends the listed files from one server folder to Google Docs. The account metadata feed
        /// supplies the import formats, quota, upload limits and the upload_any feature before any
        /// file is sent. Per-file failures are counted and collected in "errors" without stopping
        /// the loop, except a quota failure, which ends it. Failures that abort the whole run go to
        /// "message". The result reports "downloaded" and "notdownloaded" counts.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject DownloadDocs(JObject data)
        {
            String error = null;
            String errors = String.Empty;
            Int32 success = 0;
            Int32 rejected = 0;

            String token = Utils.GoogleAuthSubSessionToken;
            if (String.IsNullOrEmpty(token))
                token = (string)data["token"];


            JObject selections = (JObject)data["selections"];
            String p = (String)selections.Property("path").Value;
            JArray pending = (JArray)selections.Property("files").Value;

            // Both the download permission on the source folder and the site-wide
            // download-to-Google setting are required.
            if (Utils.GetCurrentPermission(Utils.GetFullPath(p)).Download == false || Utils.UserSettings.EnableDownloadToGoogle == false)
            {
                error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else if (String.IsNullOrEmpty(token))
            {
                error = Utils.LocalizationsManager.GetString("GoogleAuthSubTokenEmptyInvalidMessage");
            }
            else
            {
                // Caches a token that came from the request, so later calls can take it from the
                // session.
                Utils.GoogleAuthSubSessionToken = token;

                Stream quotaStream = null;

                try
                {
                    GAuthSubRequestFactory authFactory = new GAuthSubRequestFactory("writely", Namespace);
                    authFactory.Token = token;
                    authFactory.UseSSL = true;
                    authFactory.Timeout = Int32.MaxValue;
                    DocumentsService service = new DocumentsService(authFactory.ApplicationName);
                    service.RequestFactory = authFactory;

                    // The metadata feed is read as raw XML instead of through the typed service
                    // API. The stream is closed in the finally block.
                    quotaStream = service.Query(new Uri(Utils.UserSettings.GoogleDocsMetadataUrl));
                    Dictionary<String, String> formats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    Boolean upload_any = false;
                    Dictionary<String, Int64> freeSpaces = new Dictionary<string, Int64>(StringComparer.OrdinalIgnoreCase);
                    Int64 totalFreeSpace = 0;
                    using (XmlReader reader = XmlReader.Create(quotaStream))
                    {
                        reader.MoveToContent();
                        Boolean advanced = false;
                        // ReadElementContentAs* consumes the whole element and leaves the reader
                        // on the following node. Those branches set advanced so the loop skips its
                        // next Read; otherwise that node, which may be another element of
                        // interest, would be skipped.
                        while (advanced || reader.Read())
                        {
                            advanced = false;
                            if (reader.NodeType != XmlNodeType.Element)
                                continue;
                            switch (reader.Name)
                            {
                                case "docs:importFormat":
                                    // Maps a source MIME type to the kind of document it converts
                                    // into, which later indexes freeSpaces.
                                    formats[reader.GetAttribute("source")] = reader.GetAttribute("target");
                                    break;
                                case "gd:quotaBytesTotal":
                                    // Remaining quota is total minus used. Both are added into one
                                    // running value, so their order in the feed does not matter.
                                    totalFreeSpace += reader.ReadElementContentAsLong();
                                    advanced = true;
                                    break;
                                case "gd:quotaBytesUsed":
                                    totalFreeSpace -= reader.ReadElementContentAsLong();
                                    advanced = true;
                                    break;
                                case "docs:featureName":
                                    // Set once any featureName equals "upload_any", ignoring case.
                                    // Later names cannot clear it.
                                    upload_any |= reader.ReadElementContentAsString().Equals("upload_any", StringComparison.InvariantCultureIgnoreCase);
                                    advanced = true;
                                    break;
                                case "docs:maxUploadSize":
                                    // Per-kind maximum upload size in bytes, keyed by the kind
                                    // attribute.
                                    freeSpaces[reader.GetAttribute("kind")] = reader.ReadElementContentAsLong(); 
                                    advanced = true;
                                    break;
                            }
                        }
                    }

                    // A used value above the total would make the remaining quota negative, so it
                    // is clamped to zero.
                    if (totalFreeSpace < 0)
                        totalFreeSpace = 0;


                    // Document and spreadsheet limits are always set here, replacing any feed
                    // value: 1 MB (1,048,576 bytes) and 20 MB (20,971,520 bytes). The remaining
                    // kinds keep the feed value and only get a default when the feed gave none:
                    // presentation 10 MB, drawing 2 MB, pdf and plain file 1 GB.
                    freeSpaces["document"] = 1024L * 1024;
                    freeSpaces["spreadsheet"] = 1024L * 1024 * 20;
                    if (!freeSpaces.Keys.Contains("presentation", StringComparer.OrdinalIgnoreCase))
                        freeSpaces["presentation"] = 1024L * 1024 * 10;
                    if (!freeSpaces.Keys.Contains("drawing", StringComparer.OrdinalIgnoreCase))
                        freeSpaces["drawing"] = 1024L * 1024 * 2;
                    if (!freeSpaces.Keys.Contains("pdf", StringComparer.OrdinalIgnoreCase))
                        freeSpaces["pdf"] = 1024L * 1024 * 1024;
                    if (!freeSpaces.Keys.Contains("file", StringComparer.OrdinalIgnoreCase))
                        freeSpaces["file"] = 1024L * 1024 * 1024;

                    // Set only by the quota check, so that the catch block stops processing
                    // further files.
                    Boolean freeSpaceError = false;
                    foreach (var filename in pending)
                    {
                        string f = (string)filename;
                        string fullpath = p + "/" + f;
                        try
                        {
                            // Only a bare file name is accepted. Names with a directory part, "."
                            // or ".." are rejected before the path is resolved.
                            if (String.IsNullOrEmpty(f) || f != Path.GetFileName(f) || f == "." || f == "..")
                                throw new Exception(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));

                            var fi = new FileInfo(Utils.GetFullPath(fullpath));
                            // Compared against the quota left after earlier uploads in this call,
                            // since each success subtracts its length.
                            if (fi.Length > totalFreeSpace)
                            {
                                freeSpaceError = true;
                                throw new Exception(string.Format(Utils.LocalizationsManager.GetString("GoogleDocsFreeSpaceError"), totalFreeSpace, fi.Length));
                            }

                            string mimetype = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(fi.Extension);
                            // The OpenDocument spreadsheet MIME type is rewritten to the x-vnd
                            // form before it is looked up in the import formats.
                            if (mimetype.Equals("application/vnd.oasis.opendocument.spreadsheet", StringComparison.InvariantCultureIgnoreCase))
                                mimetype = "application/x-vnd.oasis.opendocument.spreadsheet";

                            DocumentEntry addedDocument = null;
                            // A convertible type is uploaded with conversion, titled with the name
                            // minus its extension, and limited by the size for its target kind. If
                            // the target kind has no freeSpaces entry, the lookup throws and only
                            // this file is rejected.
                            if (formats.Keys.Contains(mimetype, StringComparer.OrdinalIgnoreCase))
                            {
                                if (fi.Length > freeSpaces[formats[mimetype]])
                                    throw new Exception(String.Format(Utils.LocalizationsManager.GetString("GoogleDocsMaxUploadSizeError"), mimetype, freeSpaces[formats[mimetype]]));

                                addedDocument = service.UploadFile(fi.FullName, Path.GetFileNameWithoutExtension(f), mimetype, true);
                            }
                            else if (upload_any)
                            {
                                if (fi.Length > freeSpaces["file"])
                                    throw new Exception(String.Format(Utils.LocalizationsManager.GetString("GoogleDocsMaxUploadSizeError"), mimetype, freeSpaces["file"]));

                                addedDocument = service.UploadFile(fi.FullName, null, mimetype, false);
                            }
                            else
                                throw new Exception(String.Format(Utils.LocalizationsManager.GetString("DownloadToGoogleNotSupportedContentTypeMessage"), mimetype));

                            // Only a completed upload reduces the remaining quota and is logged.
                            success++;
                            totalFreeSpace -= fi.Length;
                            Log.OnDownload(fullpath);
                        }
                        catch (Exception ex)
                        {
                            rejected++;
                            errors += f + ": " + ex.Message + "<br />";
                            // After a quota failure any later file would also not fit, so the loop
                            // stops. Unprocessed files are counted neither as downloaded nor as
                            // not downloaded.
                            if (freeSpaceError) break;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the per-file block, such as authentication or feed parsing
                    // errors, end the run and become the message. Counts reached so far are still
                    // returned.
                    Utils.LogError(ex);
                    error = ex.Message;
                }
                finally
                {
                    if (quotaStream != null) quotaStream.Close();
                }
            }

            JObject jsResult = new JObject();
            // True only when at least one file went through and no run-level error occurred.
            // Per-file errors alone do not clear it.
            jsResult.Add(new JProperty("success", (success > 0) && String.IsNullOrEmpty(error)));
            jsResult.Add(new JProperty("message", error ?? ""));
            jsResult.Add(new JProperty("token", token));

            jsResult.Add(new JProperty("downloaded", success));
            jsResult.Add(new JProperty("notdownloaded", rejected));
            jsResult.Add(new JProperty("errors", errors));
            return jsResult;
        }

        /// <summary>
        /// Revokes the AuthSub token and clears it from the session. Either Google feature being
        /// enabled is enough to allow this. If revocation throws, the session token is left in
        /// place and the exception message is returned.
        /// </summary>
        [ParseAsJson]
        [DirectMethod]
        public JObject RevokeToken(JObject data)
        {
            String error = null;

            String token = Utils.GoogleAuthSubSessionToken;
            if (String.IsNullOrEmpty(token))
                token = (string)data["token"];
            if (Utils.UserSettings.EnableDownloadToGoogle == false && Utils.UserSettings.EnableUploadFromGoogle == false)
            {
                error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else if (String.IsNullOrEmpty(token))
            {
                error = Utils.LocalizationsManager.GetString("GoogleAuthSubTokenEmptyInvalidMessage");
            }
            else
            {
                try
                {
                    AuthSubUtil.revokeToken(token, null);
                    Utils.GoogleAuthSubSessionToken = null;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            JObject jsResult = new JObject();
            jsResult.Add(new JProperty("success", String.IsNullOrEmpty(error)));
            jsResult.Add(new JProperty("message", error ?? ""));
            return jsResult;
        }

        /// <summary>
        /// Saves selected Google Docs documents into a server folder and returns the refreshed
        /// document list. Every non-folder entry in the account is listed. Entries whose id appears
        /// in the request's "gdocs" array are exported in the requested format and written to disk.
        /// For each listed document, "checked" tells whether it was saved, and "exports" holds the
        /// format used or a suggested default.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject UploadDocs(JObject data)
        {
            String error = null;
            String errors = String.Empty;
            JArray jaDocs = new JArray();
            Int32 saved = 0;
            Int32 rejected = 0;

            String token = Utils.GoogleAuthSubSessionToken;
            if (string.IsNullOrEmpty(token))
                token = (String)data["token"];

            String p = (String)data["path"];
            String dir = Utils.GetFullPath(p);

            if (Utils.GetCurrentPermission(dir).Upload == false || Utils.UserSettings.EnableUploadFromGoogle == false)
            {
                error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else if (String.IsNullOrEmpty(token))
            {
                error = Utils.LocalizationsManager.GetString("GoogleAuthSubTokenEmptyInvalidMessage");
            }
            else
            {
                Utils.GoogleAuthSubSessionToken = token;
                Permission userPermission = Utils.GetCurrentPermission(dir);
                // Permission is read again into a Permission object, which is also needed below
                // for extension and modify checks.
                if (!userPermission.Upload)
                {
                    error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else
                {
                    String defaultExportOption = Utils.LocalizationsManager.GetString("GoogleDocsUploadAsDefaultText");
                    // This local r shadows the helper's static regex name. It is the documents
                    // request client used for listing and export.
                    DocumentsRequest r = new DocumentsRequest(new RequestSettings(Namespace, token) { UseSSL = true, Timeout = Int32.MaxValue });


                    try
                    {
                        var jGdocsObjects = (JArray)data["gdocs"];

                        foreach (Google.Documents.Document d in r.GetEverything().Entries)
                        {
                            if (d.Type == Google.Documents.Document.DocumentType.Folder)
                                continue;

                            bool fileChecked = false;
                            String exports = null;
                            // Finds the request entry for this document. It is removed once
                            // matched, which shrinks later scans, and the loop breaks at once, so
                            // the array is not enumerated after the change.
                            foreach (var jGdocsObject in jGdocsObjects)
                            {
                                var jo = (JObject)jGdocsObject;
                                if ((String)jo.Property("id") != d.ResourceId)
                                    continue;

                                exports = (String)jo.Property("exports");
                                fileChecked = true;
                                jGdocsObjects.Remove(jo);
                                break;
                            }

                            bool fileSaved = false;
                            if (fileChecked)
                            {
                                // Blank or default export text means "keep the original format":
                                // the extension is taken from the title. A title with no extension
                                // gives an empty string.
                                if (String.IsNullOrEmpty(exports) || exports == defaultExportOption)
                                    exports = Path.GetExtension(d.Title).TrimStart('.');

                                // The target extension must be allowed for this user before
                                // anything is downloaded.
                                if (Utils.IsExtensionAllowed(userPermission, exports, true) == false)
                                {
                                    rejected++;
                                    errors = errors + Utils.LocalizationsManager.GetString("ServerPermissionDenied") + "\\r\\n";
                                }
                                else
                                {
                                    Stream gDocsStream = null;
                                    FileStream fileStream = null;

                                    try
                                    {
                                        gDocsStream = r.Download(d, exports);
                                        var filename = Path.GetFileNameWithoutExtension(d.Title);
                                        // The stored name is the title without its extension plus
                                        // the export extension. For example, "Budget.xlsx"
                                        // exported as "csv" gives "Budget.csv". With no export
                                        // extension, the title's own extension is kept.
                                        filename += String.IsNullOrEmpty(exports) ? Path.GetExtension(d.Title) : "." + exports;
                                        // The derived name must be a bare file name, so a title
                                        // containing path separators cannot write outside the
                                        // target folder.
                                        if (String.IsNullOrEmpty(filename) || filename != Path.GetFileName(filename) || filename == "." || filename == "..")
                                            throw new Exception(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                                        var fileExists = File.Exists(Path.Combine(dir, filename));
                                        // Overwriting needs Modify permission. The continue jumps
                                        // to the next document after the finally block closes the
                                        // download stream, so this document gets no entry in the
                                        // returned list.
                                        if (fileExists && userPermission.Modify == false)
                                        {
                                            rejected++;
                                            errors = errors + Utils.LocalizationsManager.GetString("ServerPermissionDenied") + "\\r\\n";
                                            continue;
                                        }
                                        fileStream = File.Create(Path.Combine(dir, filename));
                                        if (fileStream != null)
                                        {
                                            const Int32 bufferSize = 2048;
                                            Int32 count = 0;
                                            byte[] buffer = new byte[bufferSize];
                                            // Copies in 2 KB chunks until Read returns 0. The
                                            // final pass writes zero bytes.
                                            do
                                            {
                                                count = gDocsStream.Read(buffer, 0, bufferSize);
                                                fileStream.Write(buffer, 0, count);
                                            }
                                            while (count > 0);

                                            saved++;
                                            fileSaved = true;

                                            var filePath = p + "/" + filename;

                                            // Records the file as uploaded by this user and logs a
                                            // modify or an upload depending on whether it replaced
                                            // an existing file.
                                            Utils.AddUserUploadFile(filePath, fileExists);

                                            if (fileExists)
                                                Log.OnModify(filePath);
                                            else
                                                Log.OnUpload(filePath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        rejected++;
                                        errors = errors + d.Title + ": " + ex.Message + "<br />";
                                    }
                                    finally
                                    {
                                        if (gDocsStream != null) gDocsStream.Close();
                                        if (fileStream != null)
                                        {
                                            fileStream.Flush();
                                            fileStream.Close();
                                        }
                                    }
                                }
                            }

                            Int32 typenum = GoogleDocsHelper.GetTypeNum(d.ResourceId);
                            // A saved document reports the format it was saved in, or the default
                            // text when its type number is 0. An unsaved one gets the first export
                            // format for its type, and null falls back to the default text below.
                            exports = fileSaved ? typenum == 0 ? defaultExportOption : exports : GoogleDocsHelper.GetFirstFormat(typenum);
                            if (String.IsNullOrEmpty(exports))
                                exports = defaultExportOption;
                            var folders = d.DocumentEntry.ParentFolders;
                            jaDocs.Add(new JObject(new JProperty("checked", fileSaved)
                                    , new JProperty("id", d.ResourceId)
                                    , new JProperty("title", d.Title)
                                    , new JProperty("type", typenum)
                                    , new JProperty("exports", exports)
                                    , new JProperty("folder", folders.Count > 0 ? folders[0].Title : "")
                                )
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogError(ex);
                        error = ex.Message;
                    }

                }
            }

            // Without this, a run that found nothing and did nothing would return success false
            // with an empty message.
            if (saved == 0 && rejected == 0 && String.IsNullOrEmpty(error) && jaDocs.Count == 0)
            {
                error = Utils.LocalizationsManager.GetString("GoogleDocsUploadNoFilesMessage");
            }

            JObject jsResult = new JObject();
            // Success requires at least one saved file. A pure listing with no selection reports
            // false even when it had no error.
            jsResult.Add(new JProperty("success", (saved > 0) && String.IsNullOrEmpty(error)));
            jsResult.Add(new JProperty("message", error ?? ""));
            jsResult.Add(new JProperty("token", token ?? ""));
            jsResult.Add(new JProperty("gdocs", jaDocs));
            jsResult.Add(new JProperty("filesSaved", saved));
            jsResult.Add(new JProperty("filesRejected", rejected));
            jsResult.Add(new JProperty("errors", errors));
            return jsResult;
        }

        /// <summary>
        /// Lists every non-folder document in the account without downloading anything. Each entry
        /// is unchecked, with its type number and the first export format for that type, or the
        /// default text when no format matches. Only the upload-from-Google setting and a token are
        /// required.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject GetDocs(JObject data)
        {
            String error = null;
            JArray jaDocs = new JArray();


            String token = Utils.GoogleAuthSubSessionToken;
            if (string.IsNullOrEmpty(token))
                token = (String)data["token"];


            if (Utils.UserSettings.EnableUploadFromGoogle == false)
            {
                error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else if (String.IsNullOrEmpty(token))
            {
                error = Utils.LocalizationsManager.GetString("GoogleAuthSubTokenEmptyInvalidMessage");
            }
            else
            {
                Utils.GoogleAuthSubSessionToken = token;

                String defaultExportOption = Utils.LocalizationsManager.GetString("GoogleDocsUploadAsDefaultText");
                DocumentsRequest r = new DocumentsRequest(new RequestSettings(Namespace, token) { UseSSL = true, Timeout = Int32.MaxValue });

                try
                {
                    foreach (Google.Documents.Document d in r.GetEverything().Entries)
                    {
                        if (d.Type == Google.Documents.Document.DocumentType.Folder)
                            continue;


                        Int32 typenum = GoogleDocsHelper.GetTypeNum(d.ResourceId);
                        // GetFirstFormat returns null for type 0, and the default text replaces
                        // it.
                        String exports = GoogleDocsHelper.GetFirstFormat(typenum);
                        if (String.IsNullOrEmpty(exports))
                            exports = defaultExportOption;

                        var folders = d.DocumentEntry.ParentFolders;
                        jaDocs.Add(new JObject(new JProperty("checked", false)
                                , new JProperty("id", d.ResourceId)
                                , new JProperty("title", d.Title)
                                , new JProperty("type", typenum)
                                , new JProperty("exports", exports)
                                , new JProperty("folder", folders.Count > 0 ? folders[0].Title : "")
                            )
                        );
                    }

                }
                catch (Exception ex)
                {
                    Utils.LogError(ex);
                    error = ex.Message;
                }

            }


            JObject jsResult = new JObject();
            // Unlike the transfer methods, success here depends only on the absence of an error,
            // so an empty list still counts as success.
            jsResult.Add(new JProperty("success", String.IsNullOrEmpty(error)));
            jsResult.Add(new JProperty("message", error ?? ""));
            jsResult.Add(new JProperty("token", token ?? ""));
            jsResult.Add(new JProperty("gdocs", jaDocs));
            return jsResult;
        }
    }
}
