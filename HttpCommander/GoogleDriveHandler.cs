/*
 * Exposes two Ext.Direct methods that move files between the server's file system and Google
 * Drive, using its REST API and an OAuth2 bearer token that the client supplies. DownloadDocs
 * walks the selected local files and folders. It recreates folders remotely through CreateFolder
 * and sends each file through the nested resumable uploader, which opens an upload session and
 * then PUTs the stream in fixed-size parts until the service answers 200 or 201. UploadDocs
 * fetches each requested Drive link with DownloadFile and writes it under the current folder,
 * creating subfolders through GetSavedFolder. Both methods collect per-item errors as HTML
 * fragments and return a JSON summary, and a 401 reply becomes AuthenticationError so the client
 * can ask for a new token; DownloadDocs stores conversion and size-limit settings in instance
 * fields that InsertFile reads, so it must set them before any upload.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.Net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Sphorium.WebDAV.Server.Framework;
using Ext.Direct;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace HttpCommander
{
    /// <summary>
    /// Registered with Ext.Direct under the action name GoogleDrive; IRequiresSessionState gives
    /// the handler read and write access to the ASP.NET session.
    /// </summary>
    [DirectAction("GoogleDrive")]
    public sealed class GoogleDriveHandler : DirectHandler, IRequiresSessionState
    {
            
        /// <summary>
        /// Sends one stream to Drive through the resumable upload protocol. InitiateUpload posts
        /// the metadata and receives a session URI in the Location header. UploadStream then calls
        /// UploadStreamPart repeatedly, and its CopyData writes the next part and records the new
        /// offset in lastChunks. The folder and convert settings are mutable fields, so one
        /// instance keeps the last parent folder between Upload calls.
        /// </summary>
        internal sealed class GoogleDriveResumableUploader
        {
            /// <summary>
            /// Per-part request timeout in milliseconds, as HttpWebRequest.Timeout expects, so each
            /// PUT may take up to ten minutes.
            /// </summary>
            const int timeout = 600000;
            /// <summary>
            /// chunkSize is counted in these units; the default of 512 gives 512 * 1024 = 524288
            /// bytes per part.
            /// </summary>
            const long KB = 1024;

            private const string initiateUploadMethod = "POST";
            private const string uploadMethod = "PUT";
            private const string xuContentTypeHeader = "X-Upload-Content-Type";
            private const string xuContentLengthHeader = "X-Upload-Content-Length";
            private const string gDataVersionHeader = "GData-Version";
            private const string slugHeader = "Slug";
            private const string gDataVersion = "3.0";

            /// <summary>
            /// Content-Range for a part of known total length; for example, the second 512 KB part
            /// of a 1,000,000-byte file is "bytes 524288-999999/1000000".
            /// </summary>
            private const string rangeTemplate = "bytes {0}-{1}/{2}";
            private const string rangeResumeTemplate = "bytes */{0}";

            /// <summary>
            /// Doubled braces are literal braces for string.Format; slot 2 receives either nothing
            /// or the parents fragment below, which begins with its own comma.
            /// </summary>
            private const string initUploadMetadataJson = "{{\"title\":\"{0}\",\"mimeType\":\"{1}\"{2}}}";
            private const string parentsJsonTemplate = ",\"parents\":[{{\"kind\":\"drive#fileLink\",\"id\":\"{0}\"}}]";
            /// <summary>
            /// Starts with '&amp;', so it extends a query string that the configured session link
            /// already carries.
            /// </summary>
            private const string convertParam = "&convert=true";

            private int chunkSize;
            private Uri resumableCreateMediaLink;
            private string token;
            private bool sendMetadata;
            private string folderId;
            private bool convert;

            public string Token { get { return token; } }
            /// <summary>
            /// Offset of the next unsent byte for each open session, keyed by session URI.
            /// UploadStream adds the entry at 0 and removes it after the final part; CopyData reads
            /// it and advances it.
            /// </summary>
            private Dictionary<Uri, long> lastChunks = new Dictionary<Uri, long>();

            /// <summary>
            /// Without a folder id the metadata omits the parents entry, unless a later Upload call
            /// supplies a parent.
            /// </summary>
            public GoogleDriveResumableUploader(string resumableCreateMediaLink, string token) :
                this(resumableCreateMediaLink, token, null)
            {
            }

            /// <summary>
            /// Uses 512 KB parts and sends JSON metadata rather than a Slug header.
            /// </summary>
            public GoogleDriveResumableUploader(string resumableCreateMediaLink, string token, string folderId) :
                this(512, resumableCreateMediaLink, token, true, folderId)
            {
            }

            public GoogleDriveResumableUploader(int chunkSize, string resumableCreateMediaLink, string token, bool sendMetadata, string folderId)
            {
                if (chunkSize < 1)
                {
                    throw new ArgumentException("chunkSize needs to be > 0");
                }
                if (string.IsNullOrEmpty(resumableCreateMediaLink))
                {
                    throw new ArgumentNullException("resumableCreateMediaLink");
                }

                // The link is parsed here, so a malformed URL fails with UriFormatException before
                // the token is checked.
                this.resumableCreateMediaLink = new Uri(resumableCreateMediaLink);
                if (string.IsNullOrEmpty(token))
                {
                    throw new ArgumentNullException(token);
                }

                this.chunkSize = chunkSize;
                this.token = token;
                this.sendMetadata = sendMetadata;
                this.folderId = folderId;
                // This ServicePointManager setting is process-wide: later HttpWebRequests stop
                // sending Expect: 100-continue and send their bodies without waiting for an
                // interim reply.
                System.Net.ServicePointManager.Expect100Continue = false;
            }

            private long GetStreamLength(System.IO.Stream s)
            {
                try
                {
                    return s.Length;
                }
                // Not all Streams support getting Length.
                catch (NotSupportedException)
                {
                    return -1;
                }
            }

            /// <summary>
            /// Opens the upload session and returns its URI from the Location header. Redirects are
            /// disabled so that header is read from the first response rather than followed.
            /// </summary>
            private Uri InitiateUpload(string contentType, long contentLength, string fileName)
            {
                var request = (HttpWebRequest)WebRequest.Create(resumableCreateMediaLink + (convert ? convertParam : string.Empty));
                request.Method = initiateUploadMethod;
                request.AllowAutoRedirect = false;
                request.Headers.Add(HttpRequestHeader.Authorization, string.Format(oauth2TokenTemplate, token));
                request.Headers.Add(xuContentTypeHeader, contentType);
                if (contentLength != -1)
                {
                    request.Headers.Add(xuContentLengthHeader, contentLength.ToString());
                }
                request.Headers.Add(gDataVersionHeader, gDataVersion);
                // With metadata, the title, MIME type and optional parent go in a JSON body, such
                // as {"title":"a.txt","mimeType":"text/plain"} when no folder is set. Without
                // metadata the body is empty and the name travels in the Slug header.
                if (sendMetadata == true)
                {
                    request.ContentType = jsonContentType;
                    // Buffering is off, so ContentLength has to be known before GetRequestStream;
                    // that is why it is taken from the encoded bytes first.
                    request.AllowWriteStreamBuffering = false;
                    // PrepareLiteralString is applied only to the file name; contentType and
                    // folderId go into the JSON unchanged.
                    var json = string.Format(initUploadMetadataJson, 
                        Utils.PrepareLiteralString(fileName),
                        contentType,
                        string.IsNullOrEmpty(folderId) ? string.Empty : string.Format(parentsJsonTemplate, folderId)
                        );
                    byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
                    request.ContentLength = jsonBytes.Length;
                    using (var dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(jsonBytes, 0, jsonBytes.Length);
                        dataStream.Close();
                    }
                }
                else
                {
                    // No body is written in this branch, so the request declares a length of zero.
                    request.ContentLength = 0;
                    request.Headers.Add(slugHeader, fileName);
                }

                // The reply must carry a Location header; without one the Uri constructor throws
                // and the upload fails before any data is sent.
                using (var metaDataResponse = request.GetResponse())
                    return new Uri(metaDataResponse.Headers[HttpResponseHeader.Location]);
            }

            /// <summary>
            /// Builds one PUT for the session, lets CopyData set Content-Length and Content-Range
            /// and write the bytes, then returns the response for the caller to inspect and close.
            /// </summary>
            private System.Net.HttpWebResponse UploadStreamPart(int partIndex, Uri sessionUri, System.IO.Stream fileStream, string mediaType)
            {
                var request = (HttpWebRequest)WebRequest.Create(sessionUri);
                request.Method = uploadMethod;
                request.AllowAutoRedirect = false;
                request.Headers.Add(HttpRequestHeader.Authorization, string.Format(oauth2TokenTemplate, token));
                // Without write buffering the part is streamed straight from the file, so
                // ContentLength must already be set when CopyData opens the request stream.
                request.AllowWriteStreamBuffering = false;
                request.Timeout = timeout;

                request.ContentType = mediaType;
                CopyData(fileStream, request, partIndex, sessionUri);

                var response = request.GetResponse() as HttpWebResponse;
                return response;
            }

            /// <summary>
            /// Sends parts until the service reports completion. A 308 reply means more data is
            /// expected, 200 or 201 ends the loop with that response, and any other status raises
            /// ApplicationException. Adding the session to lastChunks throws ArgumentException if
            /// that URI is already present.
            /// </summary>
            private WebResponse UploadStream(Uri sessionUri, Stream fileStream, string mediaType)
            {
                HttpWebResponse response = null;
                int partIndex = 0;
                lastChunks.Add(sessionUri, 0);
                bool success = false;
                try
                {
                    if (fileStream.Position != 0)
                    {
                        partIndex = (int)((double)fileStream.Position / (chunkSize * KB));
                    }
                } catch(NotSupportedException) 
                {
                    partIndex = 0;
                }
                do
                {
                    HttpWebResponse partResponse = null;
                    try
                    {
                        partResponse = UploadStreamPart(partIndex, sessionUri, fileStream, mediaType);
                        partIndex++;
                        switch ((int)partResponse.StatusCode)
                        {
                            case 200: //OK
                            case 201: //Created
                                success = true;
                                response = partResponse;
                                break;
                            case 308: //Resume Incomplete
                                success = false;
                                break;
                            default:
                                throw new ApplicationException("Unexpected return code during resumable upload");
                        }
                    }
                    finally
                    {
                        // Every part response is closed here, including the final one kept in
                        // response, so the response handed back has already been closed; callers
                        // in this file do not use it.
                        if (partResponse != null) partResponse.Close();
                    }
                } while (success == false);

                lastChunks.Remove(sessionUri);
                return response;

            }

            /// <summary>
            /// Finds the next part's length by reading ahead from the stored offset, then sets
            /// Content-Length and Content-Range and advances the stored offset. It then seeks back
            /// and copies the same bytes into the request, so the input must be seekable. The
            /// returned flag is true when the part came out shorter than a full chunk.
            /// </summary>
            private bool CopyData(System.IO.Stream input, System.Net.HttpWebRequest request, int partIndex, Uri requestId)
            {


                long partLength = 0;
                var lastChunk = lastChunks[requestId];
                var partSize = chunkSize * KB;
                long streamLength = GetStreamLength(input);


                input.Seek(lastChunk, System.IO.SeekOrigin.Begin);

                // Reads happen in 256 KB blocks, so a part ends at the first block boundary at or
                // past partSize. With the default 512 KB chunk that is exactly two blocks: offsets
                // 0-524287 for the first part of a 1,000,000-byte file and 524288-999999 for the
                // second.
                var buffer = new byte[256 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, 256 * 1024)) > 0)
                {
                    partLength += read;
                    if (partLength >= partSize)
                    {
                        break;
                    }
                }
                request.ContentLength = partLength;


                var nextChunk = lastChunk + partLength;


                var contentRange = streamLength > 0 ? string.Format(rangeTemplate, lastChunk, nextChunk - 1, streamLength) :
                    string.Format(rangeResumeTemplate, 0);

                request.Headers.Add(HttpRequestHeader.ContentRange, contentRange);

                // Stored now, so the next call, which seeks to this offset, starts right after
                // this part.
                lastChunks[requestId] = nextChunk;

                using (var output = request.GetRequestStream())
                {
                    // Seeks back because the measuring loop above has already consumed the part.
                    input.Seek(lastChunk, System.IO.SeekOrigin.Begin);
                    partLength = 0;
                    while ((read = input.Read(buffer, 0, 256 * 1024)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        
                        partLength += read;
                        if (partLength >= request.ContentLength)
                        {
                            break;
                        }
                    }
                }

                return partLength < partSize;
            }

            public WebResponse Upload(Stream fileStream, string contentType, string fileName)
            {
                return Upload(fileStream, contentType, fileName, null);
            }

            public WebResponse Upload(Stream fileStream, string contentType, string fileName, string parentId)
            {
                return Upload(fileStream, contentType, fileName, parentId, false);
            }

            /// <summary>
            /// Stores the parent folder and convert flag in fields before starting, since
            /// InitiateUpload reads them. An empty parentId leaves the previous folderId in place,
            /// so the file goes to the folder used last.
            /// </summary>
            public WebResponse Upload(Stream fileStream, string contentType, string fileName, string parentId, bool convert)
            {
                if (!string.IsNullOrEmpty(parentId))
                {
                    folderId = parentId;
                }
                this.convert = convert;
                // The length measured here decides whether the session is opened with an
                // X-Upload-Content-Length header.
                var session = InitiateUpload(contentType, GetStreamLength(fileStream), fileName);
                return UploadStream(session, fileStream, contentType);
            }
        }        

        /// <summary>
        /// Google import formats; InsertFile uses them as keys into maxUploadSizes when a file will
        /// be converted.
        /// </summary>
        private const string documentIF = "application/vnd.google-apps.document";
        private const string spreadsheetIF = "application/vnd.google-apps.spreadsheet";
        private const string presentationIF = "application/vnd.google-apps.presentation";
        private const string drawingIF = "application/vnd.google-apps.drawing";

        private const string pdfIF = "application/pdf";
        /// <summary>
        /// Size-limit key for files uploaded without conversion.
        /// </summary>
        private const string anyFiles = "*";

        /// <summary>
        /// Read from the user settings on each access, so a changed setting applies to the next
        /// request.
        /// </summary>
        private static string driveApiUrl { get { return Utils.UserSettings.GoogleDriveApiUrl; } }
        private static string resumableUrl { get { return Utils.UserSettings.GoogleDriveUploadUrl; } }

        private const string oauth2TokenTemplate = "Bearer {0}";
        private const string jsonContentType = "application/json; charset=UTF-8";
        private const string idEntry = "id";
        private const string rootFolderAlias = "root";
        /// <summary>
        /// Folder creation body: the title goes in slot 0, the parent id in slot 1, and the fixed
        /// MIME type marks the new item as a folder.
        /// </summary>
        private const string createFolderJson = 
@"{{""title"":""{0}"",""parents"":[{{""id"":""{1}""}}],""mimeType"":""application/vnd.google-apps.folder""}}";
        /// <summary>
        /// Buffer size in bytes for copying a downloaded Drive file to disk.
        /// </summary>
        private const int defaultChunkOnFileSave = 2048;

        /// <summary>
        /// One HTML line per failed item: the name in bold, a non-breaking space, then the reason.
        /// Callers HTML-encode the name before formatting.
        /// </summary>
        private const string singleFileErrorTemplate = "<b>{0}</b>:&nbsp;{1}<br />";

        /// <summary>
        /// Shared defaults: the first maps each source MIME type to the Google format it converts
        /// into, and the second holds the byte limit for each format. Both compare keys ignoring
        /// case.
        /// </summary>
        private static readonly Dictionary<string, string> defaultImportFormats = new Dictionary<string, string>(20, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> defaultMaxUploadSizes = new Dictionary<string, long>(6, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-request settings filled in by DownloadDocs and read by InsertFile; importFormats may
        /// point to the shared static dictionary rather than to a copy.
        /// </summary>
        private Dictionary<string, long> maxUploadSizes = null;
        private Dictionary<string, string> importFormats = null;
        private bool allowConvert = false;

        /// <summary>
        /// Fills the static tables once per AppDomain. Each listed source type maps to a document,
        /// spreadsheet, drawing or presentation target, and every target, plus pdf and "*", gets a
        /// byte limit.
        /// </summary>
        static GoogleDriveHandler()
        {
            defaultImportFormats["image/gif"] = defaultImportFormats["text/html"] = defaultImportFormats[GoogleDriveHandler.pdfIF] =
                defaultImportFormats["image/jpeg"] = defaultImportFormats["image/png"] = defaultImportFormats["text/plain"] = defaultImportFormats["application/rtf"] =
                defaultImportFormats["application/vnd.oasis.opendocument.text"] = defaultImportFormats["application/msword"] = defaultImportFormats["image/bmp"] =
                defaultImportFormats["application/vnd.sun.xml.writer"] = defaultImportFormats["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] =
                GoogleDriveHandler.documentIF;

            defaultMaxUploadSizes[GoogleDriveHandler.documentIF] = 10485760; // 10 MB

            defaultImportFormats["text/csv"] = defaultImportFormats["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"] = defaultImportFormats["application/x-vnd.oasis.opendocument.spreadsheet"] = defaultImportFormats["application/vnd.ms-excel"] = defaultImportFormats["text/tab-separated-values"] = GoogleDriveHandler.spreadsheetIF;
            defaultMaxUploadSizes[GoogleDriveHandler.spreadsheetIF] = 20971520; // 20 MB

            defaultImportFormats["application/x-msmetafile"] = GoogleDriveHandler.drawingIF;
            defaultMaxUploadSizes[GoogleDriveHandler.drawingIF] = 2097152; // 2 MB

            defaultImportFormats["application/vnd.ms-powerpoint"] = defaultImportFormats["application/vnd.openxmlformats-officedocument.presentationml.presentation"] = GoogleDriveHandler.presentationIF;
            defaultMaxUploadSizes[GoogleDriveHandler.presentationIF] = 52428800; // 50 MB

            defaultMaxUploadSizes[GoogleDriveHandler.pdfIF] = defaultMaxUploadSizes[GoogleDriveHandler.anyFiles] = 10737418240; // 10 GB
        }

        #region result structs
        /// <summary>
        /// Thrown from InsertFolder when the remaining quota reaches zero; callers catch it to stop
        /// sending the rest of the selection.
        /// </summary>
        internal sealed class FreeSpaceError : Exception { }
        /// <summary>
        /// Carries the body of a 401 reply so the client can be told to sign in again.
        /// </summary>
        internal sealed class AuthenticationError : Exception
        {
            public AuthenticationError(string message) : base(message) { }
        }
        #endregion

        #region implementation
        /// <summary>
        /// Creates every missing folder named by relPath under baseFolder and returns the deepest
        /// one. deleteOnError receives the first folder this call created, so deleting it
        /// recursively removes everything created here and nothing that existed before; it stays
        /// null when all folders existed. For example, relPath naming a then b, where a exists and
        /// b does not, returns baseFolder/a/b and sets deleteOnError to that same path.
        /// </summary>
        string GetSavedFolder(string baseFolder, string relPath, out string deleteOnError)
        {
            deleteOnError = null;
            string physicalFolderName = baseFolder.TrimEnd(Utils.PhysicalPathSeparatorChars);

            if (string.IsNullOrEmpty(relPath))
            {
                return physicalFolderName;
            }
            string[] dirNames = relPath.Trim(Utils.PhysicalPathSeparatorChars).Split(Utils.PhysicalPathSeparatorChars,
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < dirNames.Length; i++)
            {
                // Names made only of dots and spaces, such as ".." or " . ", are rejected with
                // ArgumentException before any later folder in the path is created.
                if (dirNames[i].Trim().Trim('.').Trim().Length == 0)
                {
                    throw new ArgumentException("Invalid folder name: " + dirNames[i]);
                }
                physicalFolderName = physicalFolderName + Path.DirectorySeparatorChar + dirNames[i];
                if (!Directory.Exists(physicalFolderName))
                {
                    Directory.CreateDirectory(physicalFolderName);
                    if (string.IsNullOrEmpty(deleteOnError))
                    {
                        deleteOnError = physicalFolderName;
                    }
                }
            }
            return physicalFolderName;
        }

        /// <summary>
        /// Creates a folder on Drive with one POST and returns the id from the JSON reply, or null
        /// when the reply has no id. A null parentId places the folder under the root alias. HTTP
        /// errors come out of GetResponse as WebException and are handled by the caller.
        /// </summary>
        private string CreateFolder(string folderName, string parentId, string token)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                throw new ArgumentNullException("Folder name");
            }
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException("Google OAuth2 access token");
            }

            string result = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(driveApiUrl);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.Headers.Add(HttpRequestHeader.Authorization, string.Format(oauth2TokenTemplate, token));
            request.ContentType = jsonContentType;
            request.AllowWriteStreamBuffering = false;

            // The folder name goes through PrepareLiteralString before being placed in the JSON;
            // the parent id is inserted as it is.
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(createFolderJson, Utils.PrepareLiteralString(folderName), parentId ?? rootFolderAlias));
            request.ContentLength = jsonBytes.Length;
            using (var dataStream = request.GetRequestStream())
            {
                dataStream.Write(jsonBytes, 0, jsonBytes.Length);
                dataStream.Close();
            }

            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        JObject jsonResult = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                        if (jsonResult != null)
                        {
                            result = (string)jsonResult[idEntry];
                        }
                    }
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads one local file to the Drive folder parentId, updating the counters and error
        /// text in results. Files filtered out by extension permission, hidden attributes or a
        /// leading dot are skipped silently and counted nowhere, while quota overruns, size-limit
        /// overruns and upload failures count as errors. A 401 reply is rethrown as
        /// AuthenticationError so the caller stops; importFormats and maxUploadSizes must already
        /// be set by DownloadDocs.
        /// </summary>
        private void InsertFile(FileInfo file, string parentId, GoogleDriveResumableUploader resumableUploader, 
            string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, ref InsertResults results)
        {
            if (p != null && !Utils.IsExtensionAllowed(p, Path.GetExtension(file.Name), false))
            {
                return;
            }
            if (checkAttr && (file.Attributes & hideFilesAttributes) != 0)
            {
                return;
            }
            if (checkDot && file.Name.TrimStart().StartsWith("."))
            {
                return;
            }
            // Quota is checked against the running free space, which successful uploads reduce;
            // null means no known limit.
            if (results.FreeSpace.HasValue && file.Length > results.FreeSpace.Value)
            {
                results.FilesError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name),
                    string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceError"), Utils.SizeRenderer(results.FreeSpace.Value),
                        Utils.SizeRenderer(file.Length), CloudName));
                return;
            }
            string mimeType = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(file.Extension);
            // Renames this MIME type to the x- form that the import tables use as a key.
            if (string.Equals(mimeType, "application/vnd.oasis.opendocument.spreadsheet", StringComparison.OrdinalIgnoreCase))
            {
                mimeType = "application/x-vnd.oasis.opendocument.spreadsheet";
            }
            // The limit is looked up under the Google target format when the file will be
            // converted, and under "*" otherwise. With the default tables, a text/plain file with
            // conversion allowed is checked against documentIF's 10485760 bytes; with conversion
            // off, it is checked against the "*" limit.
            string sizedType = anyFiles;
            bool convert = importFormats.ContainsKey(mimeType);
            if (convert)
            {
                convert = allowConvert;
                if (convert)
                {
                    sizedType = importFormats[mimeType];
                }
            }
            if (maxUploadSizes.ContainsKey(sizedType) && file.Length > maxUploadSizes[sizedType])
            {
                results.FilesError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name),
                    string.Format(Utils.LocalizationsManager.GetString("GoogleDriveMaxUploadSizeError"),
                        mimeType, Utils.SizeRenderer(maxUploadSizes[sizedType])));
                return;
            }

            try
            {
                using (var fileStream = file.OpenRead())
                {
                    // The returned response is not used; the upload counts as successful when no
                    // exception is thrown.
                    resumableUploader.Upload(fileStream, mimeType, file.Name, parentId, convert);
                }
                results.Files++;
                if (results.FreeSpace.HasValue)
                {
                    results.FreeSpace = results.FreeSpace.Value - file.Length;
                }
                try
                {
                    // Logged as a download from the server's point of view; a logging failure does
                    // not undo the counted upload.
                    Log.OnDownload(Utils.CombineVirtualPaths(virtualFolderPath, file.Name));
                }
                catch { }
            }
            catch (Exception exc)
            {
                results.FilesError++;
                string message = HttpUtility.HtmlEncode(exc.Message);
                // For HTTP errors, the body of the reply replaces the exception text as the
                // message.
                if ((exc is WebException) && ((exc as WebException).Response != null))
                {
                    HttpWebResponse response = (exc as WebException).Response as HttpWebResponse;
                    try
                    {
                        using (System.IO.Stream stream = (exc as WebException).Response.GetResponseStream())
                        {
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                            {
                                message = reader.ReadToEnd();
                            }
                        }
                    }
                    catch { }
                    // A 401 escapes as AuthenticationError; FilesError is already incremented, but
                    // no line for this file is added to Errors.
                    if ((response != null) && (response.StatusCode == HttpStatusCode.Unauthorized))
                    {
                        throw new AuthenticationError(message);
                    }
                }
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name), message);
            }
        }

        /// <summary>
        /// Recreates a local folder tree on Drive depth-first: the folder is created under
        /// parentId, then its files and subfolders are sent into the new folder id. The same
        /// hidden, dot and version-folder filters apply, and a folder that cannot be created is
        /// counted while its contents are skipped. After each file, it throws FreeSpaceError once
        /// the running free space is zero or less, which unwinds every level of the recursion.
        /// </summary>
        private void InsertFolder(DirectoryInfo folder, string parentId, GoogleDriveResumableUploader resumableUploader,
            string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, bool showVersionFolders, ref InsertResults results)
        {
            if (checkAttr && (folder.Attributes & hideFilesAttributes) != 0)
            {
                return;
            }
            if (checkDot && folder.Name.TrimStart().StartsWith("."))
            {
                return;
            }
            if (!showVersionFolders && string.Equals(folder.Name, FileVersions.VersionsDirName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string folderId = null;

            try
            {
                folderId = CreateFolder(folder.Name, parentId, resumableUploader.Token);
                results.Folders++;
            }
            catch (Exception exc)
            {
                results.FoldersError++;
                string message = HttpUtility.HtmlEncode(exc.Message);
                if ((exc is WebException) && ((exc as WebException).Response != null))
                {
                    HttpWebResponse response = (exc as WebException).Response as HttpWebResponse;
                    try
                    {
                        using (System.IO.Stream stream = (exc as WebException).Response.GetResponseStream())
                        {
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                            {
                                message = reader.ReadToEnd();
                            }
                        }
                    }
                    catch { }
                    if ((response != null) && (response.StatusCode == HttpStatusCode.Unauthorized))
                    {
                        throw new AuthenticationError(message);
                    }
                }
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(folder.Name), message);
                return;
            }

            // Virtual path of this folder, used for the log entries of the files inside it.
            string folderPathWithName = Utils.CombineVirtualPaths(virtualFolderPath, folder.Name);

            var entries = folder.GetFileSystemInfos();
            foreach (FileSystemInfo e in entries)
            {
                if (e is DirectoryInfo)
                {
                    InsertFolder(e as DirectoryInfo, folderId, resumableUploader, folderPathWithName, checkAttr, hideFilesAttributes, checkDot, p, showVersionFolders, ref results);
                }
                else if (e is FileInfo)
                {
                    InsertFile(e as FileInfo, folderId, resumableUploader,
                        folderPathWithName, checkAttr, hideFilesAttributes, checkDot, p, ref results);
                    if (results.FreeSpace.HasValue && results.FreeSpace.Value <= 0)
                    {
                        throw new FreeSpaceError();
                    }
                }                
            }
        }

        /// <summary>
        /// Streams a Drive file's content into physicalPath, creating or overwriting the file, with
        /// the bearer token in the Authorization header. The file stream and the response are
        /// closed in finally, even when copying fails.
        /// </summary>
        private void DownloadFile(string url, string token, string physicalPath)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.Method = "GET";
            request.Headers.Add(HttpRequestHeader.Authorization, string.Format(oauth2TokenTemplate, token));
            WebResponse response = null;
            System.IO.FileStream writeStream = null;
            try
            {
                response = request.GetResponse();
                using (System.IO.Stream readStream = response.GetResponseStream())
                {
                    writeStream = System.IO.File.Create(physicalPath);
                    if (writeStream != null)
                    {
                        int sizeRead;
                        byte[] buffer = new byte[defaultChunkOnFileSave];
                        do
                        {
                            // The loop ends on the first zero-byte read, after a zero-length write
                            // that changes nothing.
                            sizeRead = readStream.Read(buffer, 0, defaultChunkOnFileSave);
                            writeStream.Write(buffer, 0, sizeRead);
                        }
                        while (sizeRead > 0);
                    }
                }
            }
            finally
            {
                if (writeStream != null)
                {
                    writeStream.Flush();
                    writeStream.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }
        #endregion

        /// <summary>
        /// Sends the selected server files and folders to Drive. data carries the token, the
        /// selections (path, files, folders), an optional Drive folderId, and optional convert,
        /// importFormats, maxUploadSizes, quotaBytesTotal and quotaBytesUsed values. Files are sent
        /// before folders, and folders only while quota remains. The reply reports counts of sent
        /// and failed items, an HTML error list, and needAuth when the token is missing or refused.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject DownloadDocs(JObject data)
        {
            string message = null;
            string token = null;
            InsertResults results = new InsertResults();
            results.Errors = new StringBuilder();

            bool authError = false;
            try
            {
                token = (string)data["token"];

                JObject selectionInfo = (JObject)data["selections"];
                string currentPath = (string)selectionInfo.Property("path").Value;
                JArray selectedFiles = (JArray)selectionInfo.Property("files").Value;
                JArray selectedFolders = (JArray)selectionInfo.Property("folders").Value;
                string googleDriveId = (string)data["folderId"];

                // The client's virtual path is resolved to a physical folder, and permissions are
                // read for that folder.
                string physicalPath = Utils.GetFullPath(currentPath, false);

                Permission p = Utils.GetCurrentPermission(physicalPath);

                // Both the folder's Download right and the global switch are required; a denied
                // request returns before any Drive call is made.
                if ((p == null || !p.Download || !Utils.UserSettings.UploadDownload.EnableDownloadToGoogle.Value))
                {
                    message = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else if (string.IsNullOrEmpty(token))
                {
                    authError = true;
                    message = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                }
                else
                {
                    // Conversion defaults to on, and a value that cannot be read as a bool leaves
                    // it on.
                    this.allowConvert = true;
                    if (data["convert"] != null)
                    {
                        try
                        {
                            this.allowConvert = (bool)data["convert"];
                        }
                        catch { }
                    }

                    this.importFormats = new Dictionary<string, string>(20, StringComparer.OrdinalIgnoreCase);
                    // Each client entry maps a source type to the first of its targets, and an
                    // entry with no targets maps to null. When the client sends no array, the
                    // shared defaults are used instead; an empty array leaves no conversions at
                    // all.
                    if (data["importFormats"] != null && data["importFormats"] is JArray)
                    {
                        foreach (JToken o in (data["importFormats"] as JArray))
                        {
                            try
                            {
                                string source = (string)o["source"];
                                JToken targets = o["targets"];
                                string target = null;
                                if (targets is JArray && (targets as JArray).Count > 0)
                                {
                                    target = (string)(targets as JArray)[0];
                                }
                                this.importFormats[source] = target;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        this.importFormats = GoogleDriveHandler.defaultImportFormats;
                    }

                    // Client limits are parsed first and the defaults only fill keys the client
                    // did not send, so a client value overrides a default. An entry with an
                    // unparsable size is skipped.
                    this.maxUploadSizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    if (data["maxUploadSizes"] != null && data["maxUploadSizes"] is JArray)
                    {
                        foreach (JToken o in (data["maxUploadSizes"] as JArray))
                        {
                            try
                            {
                                string type = (string)o["type"];
                                long sz = long.Parse((string)o["size"]);
                                this.maxUploadSizes[type] = sz;
                            }
                            catch { }
                        }
                    }
                    foreach (var kvp in defaultMaxUploadSizes)
                    {
                        if (!maxUploadSizes.ContainsKey(kvp.Key))
                        {
                            maxUploadSizes[kvp.Key] = kvp.Value;
                        }
                    }

                    // Free space is total minus used; for example, 15000000000 total and
                    // 14000000000 used leaves 1000000000 bytes. If used cannot be parsed, the
                    // whole total counts as free, and if total cannot be parsed, no limit applies.
                    // A negative result is clamped to 0.
                    long? freeSpace = null;
                    if (data["quotaBytesTotal"] != null)
                    {
                        long spaceTotal = 0;
                        if (long.TryParse((string)data["quotaBytesTotal"], out spaceTotal))
                        {
                            try
                            {
                                freeSpace = spaceTotal - long.Parse((string)data["quotaBytesUsed"]);
                            }
                            catch
                            {
                                freeSpace = spaceTotal;
                            }
                        }
                        if (freeSpace.HasValue && freeSpace.Value < 0)
                        {
                            freeSpace = 0;
                        }
                    }
                    results.FreeSpace = freeSpace;
                    // One uploader serves every item in this request, so its folder id carries
                    // over from one file to the next.
                    GoogleDriveResumableUploader resumableUploader = new GoogleDriveResumableUploader(GoogleDriveHandler.resumableUrl, token, googleDriveId);

                    bool checkAttr = Utils.UserSettings.Runtime.IsHideFileWithAttributes;
                    FileAttributes hideFilesAttributes = Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue;
                    bool checkDot = Utils.UserSettings.Main.HideFilesStartingWithDot.Value;

                    // A failed file is recorded and the loop continues, while an authentication
                    // failure ends this loop.
                    foreach (JToken f in selectedFiles)
                    {
                        string fileName = (string)f;
                        try
                        {
                            Utils.VerifyFileNameWithException(fileName);
                            FileInfo file = new FileInfo(Path.Combine(physicalPath, fileName));
                            InsertFile(file, googleDriveId, resumableUploader, currentPath, checkAttr, hideFilesAttributes, checkDot, p, ref results);                            
                        }
                        catch (FreeSpaceError)
                        {
                            break;
                        }
                        catch (AuthenticationError exc)
                        {
                            authError = true;
                            message = string.Format(
                                String.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName), "<br /><br />" + exc.Message);
                            break;
                        }
                        catch (Exception exc)
                        {
                            results.FilesError++;
                            results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(fileName), HttpUtility.HtmlEncode(exc.Message));
                        }
                    }

                    // Folders are sent only while the quota is unknown or still positive.
                    if (!results.FreeSpace.HasValue || results.FreeSpace.Value > 0)
                    {
                        // Version folders are included only for administrators, and only when the
                        // UI setting allows them.
                        bool showVersionFolders = Utils.UserSettings.UI.ShowVersionsFolderForAdmins.Value && AccountUtils.IsAdministrator;
                        foreach (JToken d in selectedFolders)
                        {
                            string dirName = (string)d;
                            try
                            {
                                Utils.VerifyFileNameWithException(dirName);
                                DirectoryInfo folder = new DirectoryInfo(Path.Combine(physicalPath, dirName));
                                InsertFolder(folder, googleDriveId, resumableUploader, currentPath, checkAttr, hideFilesAttributes, checkDot, p, showVersionFolders, ref results);
                            }
                            catch (FreeSpaceError)
                            {
                                break;
                            }
                            catch (AuthenticationError exc)
                            {
                                authError = true;
                                message = string.Format(
                                    String.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName), "<br /><br />" + exc.Message);
                                break;
                            }
                            catch (Exception exc)
                            {
                                results.FoldersError++;
                                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(dirName), HttpUtility.HtmlEncode(exc.Message));
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLog.Add(exc);
                message = HttpUtility.HtmlEncode(exc.Message);
            }

            // success needs at least one sent file or folder and no request-level message;
            // per-item failures alone do not clear it.
            return new JObject(
                new JProperty("success", (results.Files > 0 || results.Folders > 0) && string.IsNullOrEmpty(message)),
                new JProperty("message", message ?? string.Empty),
                new JProperty("needAuth", authError),
                new JProperty("errors", results.Errors.ToString()),
                new JProperty("downloaded", new JObject(
                    new JProperty("files", results.Files),
                    new JProperty("folders", results.Folders)
                    )
                ),
                new JProperty("notDownloaded", new JObject(
                    new JProperty("files", results.FilesError),
                    new JProperty("folders", results.FoldersError)
                    )
                )
            );
        }

        /// <summary>
        /// Saves Drive files into the server folder path. Each gdocs entry gives a name and a link,
        /// plus optionally ext to replace the extension and path for a subfolder to create. Entries
        /// are checked against extension rules, overwrite rights and versioning before DownloadFile
        /// fetches them. Each saved file is logged, registered with FileModifications and queued
        /// for antivirus scanning; a 401 from Drive or a full disk stops the whole loop, while
        /// other failures affect only their own entry.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject UploadDocs(JObject data)
        {
            string message = null;
            string errors = string.Empty;
            string token = null;
            int filesSaved = 0;
            int filesRejected = 0;
            bool authError = false;
            try
            {
                if (data["token"] != null)
                {
                    token = (string)data["token"];
                }
                // rename asks for a free name instead of overwriting; a value that cannot be read
                // as a bool keeps overwriting.
                bool rename = false;
                if (data["rename"] != null)
                {
                    try
                    {
                        rename = (bool)data["rename"];
                    }
                    catch { }
                }
                string currentPath = (string)data["path"];
                string physicalPath = Utils.GetFullPath(currentPath, false);
                Permission p = Utils.GetCurrentPermission(physicalPath);

                if ((p == null || !p.Upload || !Utils.UserSettings.UploadDownload.EnableUploadFromGoogle.Value))
                {
                    message = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else if (string.IsNullOrEmpty(token))
                {
                    authError = true;
                    message = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                }
                else
                {
                    JArray filesToUpload = (JArray)data["gdocs"];
                    string deleteOnError = null;
                    foreach (JObject file in filesToUpload)
                    {
                        string localFileName = null;

                        
                        try
                        {
                            string fileName = (string)(file.Property("name"));
                            localFileName = fileName;
                            string link = (string)(file.Property("link"));

                            string fileExt = null;
                            string fileVirtualFolder = null;
                            string curPhysicalPath = physicalPath;
                            // Reset for each entry, so a failure removes only the folders created
                            // for this file.
                            deleteOnError = null;

                            if (file.Property("ext") != null)
                            {
                                fileExt = (string)(file.Property("ext"));
                            }
                            if (file.Property("path") != null)
                            {
                                fileVirtualFolder = (string)(file.Property("path"));
                            }

                            // Without ext, the extension comes from the name; for example,
                            // "notes.txt" gives "txt".
                            if (string.IsNullOrEmpty(fileExt))
                            {
                                fileExt = Path.GetExtension(fileName).TrimStart('.');
                            }
                            if (!Utils.IsExtensionAllowed(p, fileExt, true))
                            {
                                filesRejected++;
                                errors += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(fileName),
                                    Utils.GetRestrictionMessage(p, true));
                                continue;
                            }

                            string fileSavedName = null;
                            string fileSavedPath = null;
                            
                            // With ext "docx" and name "Report", the saved name is "Report.docx";
                            // without ext, the name keeps its own extension.
                            string newFileName = Path.GetFileNameWithoutExtension(fileName);
                            newFileName += string.IsNullOrEmpty(fileExt) ? Path.GetExtension(fileName) : "." + fileExt;
                            if (!string.IsNullOrEmpty(fileVirtualFolder))
                            {
                                curPhysicalPath = GetSavedFolder(curPhysicalPath, fileVirtualFolder, out deleteOnError);
                            }

                            // GetNewPath chooses the path, and its file name becomes the name used
                            // in the virtual path for logging.
                            if (rename)
                            {
                                fileSavedPath = IOHelper.GetNewPath(curPhysicalPath, newFileName, false, false);
                                newFileName = Path.GetFileName(fileSavedPath);
                            }
                            else
                            {
                                fileSavedPath = Path.Combine(curPhysicalPath, newFileName);
                            }

                            // Existence is checked before downloading, because it decides the
                            // Modify check, the versioning check, and whether the change is logged
                            // as a modify or an upload.
                            bool fileAlreadyExist = File.Exists(fileSavedPath);

                            if (fileAlreadyExist && !p.Modify)
                            {
                                ++filesRejected;
                                errors += String.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(fileName),
                                    Utils.LocalizationsManager.GetString("ServerModifyPermissionDenied"));
                                continue;
                            }
                            
                            if (fileAlreadyExist)
                            {
                                string message2;
                                // Only a non-empty message from IsVersionable blocks the
                                // overwrite; its return value is not used.
                                Utils.IsVersionable(fileSavedPath, out message2);
                                if (!string.IsNullOrEmpty(message2))
                                {
                                    filesRejected++;
                                    errors += String.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(fileName), HttpUtility.HtmlEncode(message2));
                                    continue;
                                }
                            }

                            DownloadFile(link, token, fileSavedPath);
                            filesSaved++;

                            string newVirtualPath = !string.IsNullOrEmpty(fileVirtualFolder) ? 
                                Utils.CombineVirtualPaths(currentPath, fileVirtualFolder, newFileName) : 
                                Utils.CombineVirtualPaths(currentPath, newFileName);

                            if (fileAlreadyExist)
                            {
                                Log.OnModify(newVirtualPath);
                            }
                            else
                            {
                                Log.OnUpload(newVirtualPath);
                            }

                            // A failure here is logged, but the file still counts as saved.
                            try
                            {
                                FileModifications.OnCreate(fileSavedPath, newVirtualPath);
                            }
                            catch (Exception exc)
                            {
                                ErrorLog.Add(exc);
                            }

                            AntivirusScanning.StartOnModifyOrUpload(fileSavedPath, fileAlreadyExist);
                        }
                        catch (WebException webExc)
                        {
                            // The reply body replaces the exception text when it can be read; if
                            // there is no Response, the read fails quietly and the exception text
                            // is kept.
                            string uploadError = HttpUtility.HtmlEncode(webExc.Message);
                            try
                            {
                                using (System.IO.Stream stream = webExc.Response.GetResponseStream())
                                {
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                                    {
                                        uploadError = reader.ReadToEnd();
                                    }
                                }
                            }
                            catch { }

                            // Rethrown out of the loop to the outer handler, which ends processing
                            // and sets needAuth.
                            if (webExc.Response != null && ((HttpWebResponse)webExc.Response).StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new AuthenticationError(uploadError);
                            }

                            errors += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(localFileName ?? "(empty)"), uploadError);
                        }
                        catch (Exception exc)
                        {
                            // A full disk becomes an IOException that ends the whole request
                            // through the outer handler, after the folders created for this entry
                            // have been removed.
                            string diskError = Utils.DetectDiskFullException(exc, physicalPath, false);
                            ++filesRejected;
                            if (!string.IsNullOrEmpty(deleteOnError))
                            {
                                try
                                {
                                    Directory.Delete(deleteOnError, true);
                                }
                                catch { }        
                            }                            
                            if (diskError != null)
                            {
                                throw new IOException(diskError);
                            }

                            errors += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(localFileName ?? "(empty)"), HttpUtility.HtmlEncode(exc.Message));
                        }
                    }
                }
            }
            catch (AuthenticationError authExc)
            {
                authError = true;
                message = string.Format(
                    String.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName), "<br /><br />" + authExc.Message);
            }
            catch (Exception exc)
            {
                ErrorLog.Add(exc);
                message = HttpUtility.HtmlEncode(exc.Message);
            }
            // With nothing saved, nothing rejected and no other message, the client receives a
            // dedicated no-files message.
            if (filesSaved == 0 && filesRejected == 0 && string.IsNullOrEmpty(message))
            {
                message = Utils.LocalizationsManager.GetString("GoogleDriveUploadNoFilesMessage");
            }
            return new JObject(new JProperty("success", filesSaved > 0 && string.IsNullOrEmpty(message)),
                new JProperty("message", message ?? string.Empty),
                new JProperty("filesSaved", filesSaved),
                new JProperty("filesRejected", filesRejected),
                new JProperty("errors", errors),
                new JProperty("needAuth", authError)
            );
        }

        /// <summary>
        /// These identify the handler to the Ext.Direct framework; CloudName is inserted into the
        /// localized messages.
        /// </summary>
        public override string ProviderName { get { return "HttpCommander.Remote.GoogleDriveHandler"; } }
        public override string Namespace { get { return "HttpCommander"; } }
        public string CloudName { get { return "Google Drive"; } }
    }
}
