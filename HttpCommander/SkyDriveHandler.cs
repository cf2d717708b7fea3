/*
 * Exposes OneDrive transfers as Ext.Direct remote methods. It copies selected server files and
 * folders into the cloud (Download), copies cloud files into a server folder (Upload), and lists
 * cloud items or root folders for the client. Each entry point first checks a settings switch and
 * the caller's permission on the resolved physical path. It then works through one of two back
 * ends chosen by Utils.UseNewSkyDriveAPI: a SkyDriveService built from the token in the request's
 * "wat" object, or a SkyDriveWebClient built from Utils.SkyDriveUserInfo. Per-item failures are
 * counted and collected as HTML fragments, while a 401 from either back end clears the stored Live
 * access token and returns connect false so the client can sign in again.
 */
namespace HttpCommander
{
    using System;
    using System.Net;
    using System.Text;
    using System.Web;
    using System.IO;
    using Newtonsoft.Json.Linq;
    using Ext.Direct;
    using GalriTor.SkyDriveSdk;
    using System.Web.SessionState;

    /// <summary>
    /// Ext.Direct exposes the [DirectMethod] members under the action name "SkyDrive".
    /// IRequiresSessionState gives the handler read-write access to the ASP.NET session during
    /// these calls.
    /// </summary>
    [DirectAction("SkyDrive")]
    public class SkyDriveHandler : DirectHandler, IRequiresSessionState
    {
        /// <summary>
        /// Identifiers that Ext.Direct uses for this provider and for its client-side namespace.
        /// </summary>
        public override string ProviderName
        {
            get
            {
                return "HttpCommander.Remote.SkyDriveHandler";
            }
        }

        public override string Namespace
        {
            get
            {
                return "HttpCommander";
            }
        }

        /// <summary>
        /// Cloud name placed into the free-space messages built by Download and InsertFile.
        /// </summary>
        public string CloudName
        {
            get
            {
                return "OneDrive";
            }
        }

        public static string WebDavBaseUrl
        {
            get
            {
                string val = Utils.UserSettings.Office.SkyDriveWebDAVRootUrl.Value;

                // The assignment inside the condition stores the trimmed value, so the later steps
                // work on it without surrounding spaces.
                if (string.IsNullOrEmpty(val) || (val = val.Trim()).Length == 0)
                {
                    val = "https://d.docs.live.net/";
                }

                if (!val.EndsWith("/"))
                {
                    val += "/";
                }

                return val;
            }
        }

        /// <summary>
        /// Copies the server files and folders listed in data.selections into the cloud folder
        /// given by folderId (old API) or folderUrl (new API), and reports counts, renames and
        /// errors. Folders are copied only with the new API, where InsertFolder recurses through
        /// them.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject Download(JObject data)
        {
            // When copying to the cloud is disabled, the stored token is cleared as well and the
            // reply carries connect false.
            if (!Utils.UserSettings.UploadDownload.EnableDownloadToSkyDrive.Value)
            {
                Utils.ClearCurrentLiveAccessToken();
                return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), false);
            }

            long? freeSpace = null;
            bool useNewAPI = Utils.UseNewSkyDriveAPI;

            SkyDriveSession s = null;

            try
            {
                // The "wat" object carries the client's OAuth token. A missing property or an
                // unparsable expires_in is swallowed, leaving s null or partly filled, and a null
                // s is then reported as no connection for the new API.
                if (data["wat"] != null)
                {
                    var wat = (JObject)data["wat"];
                    s = new SkyDriveSession();
                    s.ExpiresIn = long.Parse((string)wat.Property("expires_in").Value);
                    s.AccessToken = (string)wat.Property("access_token").Value;
                    s.AuthenticationToken = (string)wat.Property("authentication_token").Value;
                }
            }
            catch{}

            try
            {
                // freeSpace is the cloud's free space as sent in the request. When present,
                // InsertFile checks each file against it and subtracts the uploaded sizes.
                if (data["freeSpace"] != null)
                {
                    freeSpace = (long)data["freeSpace"];
                }
            }
            catch{}

            // Each back end needs its own credentials: the session from "wat" for the new API, and
            // the stored user info for the old one.
            if((useNewAPI && s == null) || (!useNewAPI && Utils.SkyDriveUserInfo == null))
            {
                return NoConnectionResult();
            }

            string msg = string.Empty;
            // Set to false only by the outer handler when a 401 ends the run; it feeds the connect
            // field.
            bool isAuthenticated = true;

            InsertResults results = new InsertResults();
            results.Errors = new StringBuilder();
            results.NewNames = new StringBuilder();

            if (freeSpace.HasValue)
            {
                results.FreeSpace = freeSpace;
            }

            try
            {
                // folderId addresses the target for the old API and folderUrl for the new one.
                var folderId = (string)data["folderId"];
                var folderUrl = (string)data["folderUrl"];
                var selections = (JObject)data["selections"];
                string virtualPath = (string)selections.Property("path").Value;
                // virtualPath is the client-side path of the selection. GetFullPath maps it to the
                // physical folder whose permission is checked and under which the names are
                // resolved.
                string path = Utils.GetFullPath(virtualPath, false);

                var files = (JArray)selections.Property("files").Value;
                var folders = (JArray)selections.Property("folders").Value;

                // Copying out of the server requires Download permission on the source folder.
                var permission = Utils.GetCurrentPermission(path);

                if (permission == null || !permission.Download)
                {
                    return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), isAuthenticated);
                }

                // Only the back end matching the API flag is created; the other stays null and is
                // not touched on that path.
                var webclient = !useNewAPI ? new SkyDriveWebClient(Utils.SkyDriveUserInfo) : null;
                var service = useNewAPI ? new SkyDriveService(s.AccessToken, s.TokenType) : null;

                // These hide rules are handed to InsertFile and InsertFolder, so matching items
                // are skipped silently rather than counted as errors.
                bool hideFiles = Utils.UserSettings.Runtime.IsHideFileWithAttributes;
                System.IO.FileAttributes hideFilesWithAttributes = Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue;
                bool hideFilesWithDot = Utils.UserSettings.Main.HideFilesStartingWithDot.Value;

                foreach (var fd in files)
                {
                    string fileName = (string)fd;

                    try
                    {
                        // Throws for a name it rejects, and the generic catch below turns that
                        // into a per-file error.
                        Utils.VerifyFileNameWithException(fileName);

                        string physPath = Path.Combine(path, fileName);

                        if (useNewAPI)
                        {
                            FileInfo fi = new FileInfo(physPath);
                            InsertFile(fi, folderUrl, service, virtualPath, hideFiles, hideFilesWithAttributes, hideFilesWithDot, permission, ref results);
                        }
                        else
                        {
                            // The old API uploads directly. The returned title may differ from the
                            // local name, and any such difference is reported in newTitle.
                            var file = webclient.UploadFile(folderId, physPath);

                            if (!string.Equals(fileName, file.Title, StringComparison.OrdinalIgnoreCase))
                            {
                                results.NewNames.AppendFormat(newNameTemplate, HttpUtility.HtmlEncode(fileName), HttpUtility.HtmlEncode(file.Title));
                            }

                            results.Files++;
                            Log.OnDownload(Utils.CombineVirtualPaths(virtualPath, fileName));
                        }
                    }
                    catch (FreeSpaceError)
                    {
                        // Free-space and 401 errors are rethrown so the outer handlers stop the
                        // whole run. Other SkyDriveException statuses end in this catch without
                        // being counted.
                        throw;
                    }
                    catch (SkyDriveException ex1)
                    {
                        if (ex1.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A WebException carrying a 401 response is rewrapped as a
                        // SkyDriveException, so the outer catch treats both kinds of authorization
                        // failure the same way.
                        if (ex is WebException && (ex as WebException).Response != null)
                        {
                            var resp = (ex as WebException).Response as HttpWebResponse;

                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new SkyDriveException(ex.Message, HttpStatusCode.Unauthorized);
                            }
                        }

                        // Any other failure only marks this file as rejected, and the loop
                        // continues with the next name.
                        results.FilesError++;
                        results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(fileName), HttpUtility.HtmlEncode(ex.Message));
                    }
                }

                // Folder copying exists only on the new API path; with the old API the folders
                // array is ignored.
                if (isAuthenticated && useNewAPI && folders.Count > 0)
                {
                    // The versions folder is copied only for administrators when the UI setting
                    // allows it. Otherwise InsertFolder skips any folder named
                    // FileVersions.VersionsDirName.
                    bool showVersionFolder = Utils.UserSettings.UI.ShowVersionsFolderForAdmins.Value && AccountUtils.IsAdministrator;

                    foreach (var fld in folders)
                    {
                        string fldName = (string)fld;

                        try
                        {
                            Utils.VerifyFileNameWithException(fldName);

                            DirectoryInfo folder = new DirectoryInfo(Path.Combine(path, fldName));
                            InsertFolder(folder, folderUrl, service, virtualPath, hideFiles, hideFilesWithAttributes, hideFilesWithDot, permission, showVersionFolder, ref results);
                        }
                        catch (FreeSpaceError)
                        {
                            throw;
                        }
                        catch (SkyDriveException ex3)
                        {
                            if (ex3.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex is WebException && (ex as WebException).Response != null)
                            {
                                var resp = (ex as WebException).Response as HttpWebResponse;

                                if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new SkyDriveException(ex.Message, HttpStatusCode.Unauthorized);
                                }
                            }

                            results.FoldersError++;
                            results.Errors.AppendFormat(singleFileErrorTemplate,
                                                        HttpUtility.HtmlEncode(fldName), HttpUtility.HtmlEncode(ex.Message));

                        }
                    }
                }
            }
            catch (FreeSpaceError)
            {
                // Running out of space ends the run, but a message is set only when nothing was
                // copied, so a partial copy still returns its counts. Example: if 3 files were
                // copied before space ran out, msg stays empty and success is true.
                if (results.Files == 0 && results.Folders == 0)
                {
                    msg = (results.Errors.Length > 0) ? results.Errors.ToString() : string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceExceeded"), CloudName);
                }
            }
            catch (Exception ex)
            {
                // A 401 is not logged. It clears the stored token and sets connect false instead,
                // so the client re-authenticates.
                bool log = true;

                if (ex is SkyDriveException && (ex as SkyDriveException).StatusCode == HttpStatusCode.Unauthorized)
                {
                    log = false;
                }

                if (ex is WebException)
                {
                    var resp = (ex as WebException).Response as HttpWebResponse;

                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        log = false;
                    }
                }

                if (log)
                {
                    ErrorLog.Add(ex);
                }
                else
                {
                    Utils.ClearCurrentLiveAccessToken();
                    isAuthenticated = false;
                }

                msg = HttpUtility.HtmlEncode(ex.Message);
            }

            // success is true when something was copied or nothing failed, provided the run stayed
            // authenticated and no message was set. Example: 2 copied and 1 rejected gives true,
            // with the rejection listed in errors. 0 copied and 1 rejected gives false. An empty
            // selection gives true.
            return new JObject
                {
                    new JProperty("success", (results.Files > 0 || results.Folders > 0 || (results.FilesError == 0 && results.FoldersError == 0)) && isAuthenticated != false && string.IsNullOrEmpty(msg)),
                    new JProperty("connect", isAuthenticated),
                    new JProperty("downloaded", results.Files),
                    new JProperty("rejected", results.FilesError),
                    new JProperty("foldersCreated", results.Folders),
                    new JProperty("foldersRejected", results.FoldersError),
                    new JProperty("message", msg ?? string.Empty),
                    new JProperty("errors", results.Errors.ToString()),
                    new JProperty("newTitle", results.NewNames.ToString())
                };
        }

        /// <summary>
        /// Lists the cloud items under path as tree nodes for the old API, logging on with token
        /// and sid first when no user info is stored. With the new API and the feature enabled, it
        /// returns an empty array. Any error is appended as a single error node whose noaccess flag
        /// tells the client whether access was refused.
        /// </summary>
        [DirectMethod]
        public JArray GetItems(string id, string path, string token, string sid, bool check)
        {
            JArray items = new JArray();

            bool noAccess = false;
            string error = "";

            SkyDriveWebClient webClient = null;

            if (!Utils.UserSettings.UploadDownload.EnableUploadFromSkyDrive.Value)
            {
                Utils.ClearCurrentLiveAccessToken();
                error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                noAccess = true;
            }
            else if (!Utils.UseNewSkyDriveAPI)
            {
                if (Utils.SkyDriveUserInfo == null)
                {
                    var accessToken = token;
                    var postUrl = sid;

                    // A missing token or sid sets the authentication message. The logon below
                    // still runs, and a failing logon replaces that message with its own.
                    if(string.IsNullOrEmpty(accessToken) || accessToken.Trim().Length == 0 || sid == null)
                    {
                        error = Utils.LocalizationsManager.GetString("AuthenticateSkyDriveMessage");
                        noAccess = true;
                    }

                    try
                    {
                        webClient = new SkyDriveWebClient();
                        // A successful logon stores the user info in Utils.SkyDriveUserInfo, so
                        // later calls take the else branch and reuse it.
                        Utils.SkyDriveUserInfo = webClient.Logon(accessToken, postUrl);
                    }
                    catch (Exception ex)
                    {
                        bool log = true;

                        if (ex is WebException)
                        {
                            var resp = (ex as WebException).Response as HttpWebResponse;

                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                log = false;
                            }
                        }

                        if (log)
                        {
                            ErrorLog.Add(ex);
                        }

                        error = ex.Message;
                        Utils.ClearCurrentLiveAccessToken();
                        noAccess = true;
                    }
                }
                else
                {
                    try
                    {
                        webClient = new SkyDriveWebClient(Utils.SkyDriveUserInfo);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Add(ex);
                        Utils.ClearCurrentLiveAccessToken();
                        error = ex.Message;
                        noAccess = true;
                    }

                }
            }

            // Listing runs only when no error was recorded, which is also when one of the branches
            // above has set webClient.
            if(string.IsNullOrEmpty(error) && !Utils.UseNewSkyDriveAPI)
            {
                try
                {
                    foreach (var item in webClient.GetItems(path))
                    {
                        items.Add(GetSkyDriveTreeNode(item, check));
                    }

                    // At the root level an extra node carrying only "davroot" gives the client the
                    // WebDAV root URL.
                    if (string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(Utils.SkyDriveUserInfo.WebDAVRootUrl))
                    {
                        items.Add(new JObject(new JProperty("davroot", Utils.SkyDriveUserInfo.WebDAVRootUrl)));
                    }
                }
                catch (Exception e)
                {
                    bool log = true;

                    if (e is WebException && (e as WebException).Response != null)
                    {
                        var resp = (e as WebException).Response as HttpWebResponse;

                        // Only a 401 becomes an error node. Other listing failures are logged, and
                        // the nodes added before the failure are still returned.
                        if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            log = false;

                            Utils.ClearCurrentLiveAccessToken();
                            error = e.Message;
                            noAccess = true;
                        }
                    }

                    if(log)
                    {
                        ErrorLog.Add(e);
                    }
                }
            }

            if (!string.IsNullOrEmpty(error))
            {
                // The random GUID gives the error node an id that cannot clash with item nodes in
                // the tree.
                items.Add(new JObject
                    {
                        new JProperty("id", Guid.NewGuid().ToString()),
                        new JProperty("icon", Utils.GetPathToIcon("error")),
                        new JProperty("text", "Error"),
                        new JProperty("error", error),
                        new JProperty("noaccess", noAccess)
                    });
            }

            return items;
        }

        /// <summary>
        /// Signs the user out by clearing the stored Live access token. success is false only if
        /// clearing throws, in which case the encoded exception message is returned.
        /// </summary>
        [DirectMethod]
        public JObject RemoveConnection()
        {
            string msg = null;

            try
            {
                Utils.ClearCurrentLiveAccessToken();
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
                msg = HttpUtility.HtmlEncode(ex.Message);
            }

            return new JObject(
                new JProperty("success", string.IsNullOrEmpty(msg)),
                new JProperty("message", msg ?? string.Empty));
        }

        /// <summary>
        /// For the old API, returns the cloud's root folders (name, resource id and DAV URL) and
        /// the WebDAV root, logging on with data.user and data.pass first when needed. With the new
        /// API no lookup is done, and success true comes back with an empty folder list.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject GetFoldersInfo(JObject data)
        {
            if (!Utils.UserSettings.UploadDownload.EnableDownloadToSkyDrive.Value)
            {
                Utils.ClearCurrentLiveAccessToken();
                return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), false);
            }

            JArray folders = new JArray();
            string davRoot = "";
            string warning = null;

            if (!Utils.UseNewSkyDriveAPI)
            {
                SkyDriveWebClient client = null;

                if (Utils.SkyDriveUserInfo == null)
                {
                    var user = (string)data["user"];
                    var pass = (string)data["pass"];

                    // A blank user name means the client has sent no credentials yet, so it is
                    // asked to authenticate.
                    if (string.IsNullOrEmpty(user) || user.Trim().Length == 0)
                    {
                        return NoConnectionResult();
                    }

                    try
                    {
                        client = new SkyDriveWebClient();
                        Utils.SkyDriveUserInfo = client.Logon(user, pass);
                    }
                    catch (Exception ex)
                    {
                        bool log = true;

                        if (ex is WebException)
                        {
                            var resp = (ex as WebException).Response as HttpWebResponse;

                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                log = false;
                            }
                        }
                        
                        if (log)
                        {
                            ErrorLog.Add(ex);
                        }

                        // A failed logon returns connect false with the exception text; 401
                        // failures are not written to the error log.
                        return jResult(ex.Message, false);
                    }
                }
                else
                {
                    client = new SkyDriveWebClient(Utils.SkyDriveUserInfo);
                }

                try
                {
                    davRoot = Utils.SkyDriveUserInfo.WebDAVRootUrl;

                    foreach (var item in client.GetRootItems())
                    {
                        // Only folders are offered as targets; files at the root are left out.
                        if (item is SkyDriveFolder)
                        {
                            folders.Add(new JObject
                                {
                                    new JProperty("name", item.Name),
                                    new JProperty("id", item.ResourceId),
                                    new JProperty("url", item.DavUrl)
                                });
                        }
                    }
                }
                catch (Exception ex)
                {
                    
                    if (ex is WebException)
                    {
                        var resp = (ex as WebException).Response as HttpWebResponse;

                        // A 401 while listing clears the token and asks the client to reconnect.
                        // Other failures are logged and keep connect true, with success false.
                        if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            Utils.ClearCurrentLiveAccessToken();
                            return NoConnectionResult();
                        }
                    }

                    ErrorLog.Add(ex);
                    return jResult(ex.Message);
                }
            }

            var o = new JObject(
                new JProperty("success", true),
                new JProperty("connect", true),
                new JProperty("folders", folders),
                new JProperty("rooturl", davRoot));

            if(!string.IsNullOrEmpty(warning))
            {
                o.Add(new JProperty("token", warning));
            }

            return o;
        }

        /// <summary>
        /// Copies cloud files named in data.files into the server folder at data.path, after
        /// creating the folders in data.folders. The relative path in each entry rebuilds the cloud
        /// structure under the target unless ignorePaths is set. Each item succeeds or fails on its
        /// own, but a detected full disk or a 401 aborts the rest.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject Upload(JObject data)
        {
            if (!Utils.UserSettings.UploadDownload.EnableUploadFromSkyDrive.Value)
            {
                Utils.ClearCurrentLiveAccessToken();
                return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), false);
            }

            int okFiles = 0;
            int badFiles = 0;
            int okFolders = 0;
            int createdFolders = 0;
            int badFolders = 0;
            string msg = null;
            string path = null;
            bool useNewAPI = Utils.UseNewSkyDriveAPI;

            // Stays false until the permission and connection checks pass, so failures before that
            // point report connect false.
            bool isAuthenticated = false;

            SkyDriveSession s = null;

            try
            {
                if (data["wat"] != null)
                {
                    var wat = (JObject)data["wat"];
                    s = new SkyDriveSession();
                    s.ExpiresIn = long.Parse((string)wat.Property("expires_in").Value);
                    s.AccessToken = (string)wat.Property("access_token").Value;
                    s.AuthenticationToken = (string)wat.Property("authentication_token").Value;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                string virtualPath = (string)data["path"];
                
                path = Utils.GetFullPath(virtualPath, false);

                var permission = Utils.GetCurrentPermission(path);

                if (permission == null || !permission.Upload)
                {
                    // The connect flag reflects whether credentials exist, so refusing permission
                    // does not ask a connected user to sign in again.
                    return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), useNewAPI ? s != null : Utils.SkyDriveUserInfo != null);
                }

                if ((useNewAPI && s == null) || (!useNewAPI && Utils.SkyDriveUserInfo == null))
                {
                    return NoConnectionResult();
                }

                isAuthenticated = true;

                // ignorePaths is read as a required boolean; it decides whether entry paths are
                // honoured or everything lands directly in the target.
                bool ignorePaths = (bool)data["ignorePaths"];

                var files = (JArray)data["files"];
                var folders = (JArray)data["folders"];

                SkyDriveWebClient webClient = !useNewAPI ? new SkyDriveWebClient(Utils.SkyDriveUserInfo) : null;
                SkyDriveService service = useNewAPI ? new SkyDriveService(s.AccessToken, s.TokenType) : null;

                // Folders are processed before files. createdFolders counts only directories that
                // did not exist yet, while okFolders also counts existing ones.
                foreach (JObject folder in folders)
                {
                    string folderFolder = null;

                    string name = (string)folder["name"];

                    try
                    {
                        Utils.VerifyFileNameWithException(name);

                        string relativePath = !ignorePaths ? (string)folder["path"] : "";

                        // GetSavedFolder creates missing parent directories and returns the first
                        // one it created in folderFolder, which the catch removes again if this
                        // entry fails.
                        string fullPath = Path.Combine(GetSavedFolder(path, relativePath, out folderFolder), name);

                        if (!Directory.Exists(fullPath))
                        {
                            Directory.CreateDirectory(fullPath);
                            createdFolders++;
                        }

                        okFolders++;
                    }
                    catch (Exception ex)
                    {
                        // The recursive delete removes only the directories created for this
                        // entry. Cleanup failures are ignored so the original error is still
                        // recorded.
                        if (!string.IsNullOrEmpty(folderFolder))
                        {
                            try
                            {
                                Directory.Delete(folderFolder, true);
                            }
                            catch { }
                        }

                        badFolders++;
                        ErrorLog.Add(ex);
                        msg += HttpUtility.HtmlEncode(name) + ": " + HttpUtility.HtmlEncode(ex.Message) + "<br />";
                    }
                }

                foreach (JObject file in files)
                {
                    string fileFolder = null;

                    string name = (string)file["name"];

                    try
                    {
                        Utils.VerifyFileNameWithException(name);

                        // Extension rules come from the target's permission. A rejected file is
                        // counted and reported with the restriction message, and nothing is
                        // downloaded for it.
                        if (!Utils.IsExtensionAllowed(permission, Path.GetExtension(name), true))
                        {
                            badFiles++;
                            msg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(name), Utils.GetRestrictionMessage(permission, true));
                            continue;
                        }

                        string relativePath = !ignorePaths ? (string)file["path"] : "";
                        string savedPath = GetSavedFolder(path, relativePath, out fileFolder);

                        // The final target path comes from IOHelper.GetNewPath, and name is taken
                        // from it so that messages and logs use the name actually written.
                        string fullPath = IOHelper.GetNewPath(savedPath, name, false, false);

                        name = Path.GetFileName(fullPath);

                        // An existing file at this path means overwriting, which needs Modify
                        // permission and is logged as a modification instead of an upload.
                        bool modify = File.Exists(fullPath);

                        if (modify && !permission.Modify)
                        {
                            badFiles++;
                            msg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(name), Utils.LocalizationsManager.GetString("ServerModifyPermissionDenied"));
                            continue;
                        }

                        if (modify)
                        {
                            string oldName;

                            // When IsVersionable yields a non-empty oldName, the file is not
                            // overwritten and that text becomes its error message.
                            Utils.IsVersionable(fullPath, out oldName);

                            if (!string.IsNullOrEmpty(oldName))
                            {
                                badFiles++;
                                msg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(name), HttpUtility.HtmlEncode(oldName));
                                continue;
                            }
                        }

                        string url = (string)file["url"];

                        // The stream comes from whichever back end is active, and the using block
                        // disposes it even if the copy fails.
                        Stream stream = useNewAPI ? service.DownloadFile(url) : webClient.DownloadFile(url);

                        using (stream)
                        {
                            // FileMode.Create replaces an existing file's contents, which is why
                            // the Modify and version checks above must run first.
                            using (var fileStream = new FileStream(fullPath, FileMode.Create))
                            {
                                int count;
                                // Copies in 64 KB chunks until Read returns 0, so a large file is
                                // never held in memory whole.
                                byte[] buffer = new byte[65536];

                                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fileStream.Write(buffer, 0, count);
                                }
                            }
                        }

                        var virtualFullPath = Utils.CombineVirtualPaths(virtualPath, Utils.CombineVirtualPaths(relativePath, name));

                        if (modify)
                        {
                            Log.OnModify(virtualFullPath);
                        }
                        else
                        {
                            Log.OnUpload(virtualFullPath);
                        }

                        try
                        {
                            // A failure here is logged but does not reject a file that is already
                            // written.
                            FileModifications.OnCreate(fullPath, virtualFullPath);
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.Add(ex);
                        }

                        okFiles++;

                        // Runs after the file is counted as saved; modify is passed along to tell
                        // an overwrite from a new upload.
                        AntivirusScanning.StartOnModifyOrUpload(fullPath, modify);
                    }
                    catch (Exception ex)
                    {
                        // A non-null text from DetectDiskFullException marks a full disk. It is
                        // rethrown as an IOException after cleanup, so the outer catch stops
                        // processing the remaining files.
                        var ret = Utils.DetectDiskFullException(ex, path, false);

                        badFiles++;

                        if (!string.IsNullOrEmpty(fileFolder))
                        {
                            try
                            {
                                Directory.Delete(fileFolder, true);
                            }
                            catch { }
                        }

                        if(ret != null)
                        {
                            throw new IOException(ret);
                        }

                        ErrorLog.Add(ex);
                        msg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(name), HttpUtility.HtmlEncode(ex.Message));
                    }
                }
            }
            catch (SkyDriveException ex)
            {
                msg = ex.Message;

                // Only a 401 clears the token and reports connect false; other service errors are
                // logged and keep the connection.
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    isAuthenticated = false;
                    Utils.ClearCurrentLiveAccessToken();
                }
                else
                {
                    ErrorLog.Add(ex);
                }
            }
            catch (Exception ex)
            {
                bool log = true;

                // A 401 WebException is handled like the SkyDriveException case above, but its
                // message is HTML-encoded.
                if (ex is WebException && (ex as WebException).Response != null)
                {
                    var resp = (ex as WebException).Response as HttpWebResponse;

                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        log = false;
                        isAuthenticated = false;
                        Utils.ClearCurrentLiveAccessToken();
                    }
                }

                if (log)
                {
                    ErrorLog.Add(ex);
                }

                msg = HttpUtility.HtmlEncode(ex.Message);
            }

            // Unlike Download, any message fails the call, so one rejected file makes success
            // false even when others were saved. Example: 3 saved and 1 rejected gives success
            // false with filesSaved 3 and filesRejected 1.
            return new JObject
                {
                    new JProperty("success", (okFiles > 0 || okFolders > 0) && isAuthenticated != false && string.IsNullOrEmpty(msg)),
                    new JProperty("connect", isAuthenticated),
                    new JProperty("message", msg ?? string.Empty),
                    new JProperty("filesSaved", okFiles),
                    new JProperty("filesRejected", badFiles),
                    new JProperty("foldersCreated", createdFolders),
                    new JProperty("processedFolders", okFolders),
                    new JProperty("foldersRejected", badFolders)
                };
        }

        /// <summary>
        /// Uploads one local file to uploadLocation with the new API, silently skipping files with
        /// a disallowed extension, a hidden attribute or a leading dot. When a free-space figure is
        /// tracked, a larger file is rejected without uploading, and each upload reduces the
        /// figure. Example: with FreeSpace at 100 MB, a 30 MB file leaves 70 MB, and a following 80
        /// MB file is rejected.
        /// </summary>
        private void InsertFile(FileInfo file, string uploadLocation, SkyDriveService sds, string virtualFolderPath, bool checkAttr, System.IO.FileAttributes hideFilesAttributes, bool checkDot, Permission p, ref InsertResults results)
        {
            if (p != null && !Utils.IsExtensionAllowed(p, System.IO.Path.GetExtension(file.Name), false))
            {
                return;
            }

            if (checkAttr && (file.Attributes & hideFilesAttributes) != 0)
            {
                return;
            }

            // TrimStart means a name such as " .profile" is also treated as dot-prefixed.
            if (checkDot && file.Name.TrimStart().StartsWith("."))
            {
                return;
            }

            if (results.FreeSpace.HasValue && file.Length > results.FreeSpace.Value)
            {
                results.FilesError++;
                results.Errors.AppendFormat(
                    singleFileErrorTemplate, 
                    file.Name, 
                    string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceError"), Utils.SizeRenderer(results.FreeSpace.Value), Utils.SizeRenderer(file.Length), CloudName));
                return;
            }

            try
            {
                var item = sds.UploadFile(uploadLocation, file.FullName);

                if (!string.Equals(file.Name, item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    results.NewNames.AppendFormat(newNameTemplate, HttpUtility.HtmlEncode(file.Name), HttpUtility.HtmlEncode(item.Name));
                }

                results.Files++;

                if (results.FreeSpace.HasValue)
                {
                    results.FreeSpace = results.FreeSpace - file.Length;
                }

                Log.OnDownload(Utils.CombineVirtualPaths(virtualFolderPath, file.Name));
            }
            catch (Exception ex)
            {
                // The file is counted as rejected before a 401 is rethrown, so the totals include
                // it.
                results.FilesError++;

                if (ex is SkyDriveException && (ex as SkyDriveException).StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw;
                }

                if (ex is WebException && (ex as WebException).Response != null)
                {
                    var resp = (ex as WebException).Response as HttpWebResponse;

                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new SkyDriveException(ex.Message, HttpStatusCode.Unauthorized);
                    }
                }

                results.Errors.AppendFormat(
                    singleFileErrorTemplate, 
                    HttpUtility.HtmlEncode(file.Name), 
                    HttpUtility.HtmlEncode(ex.Message));
            }
        }

        /// <summary>
        /// Creates the folder in the cloud under uploadLocation, then walks its entries
        /// recursively, using the new folder's UploadLocation as the target for its children.
        /// Hidden folders, dot-prefixed folders and, unless allowed, the versions folder are
        /// skipped silently. If creation fails with anything other than a 401, one error entry is
        /// added and the folder's contents are skipped.
        /// </summary>
        private void InsertFolder(DirectoryInfo folder, string uploadLocation, SkyDriveService sds, string virtualFolderPath, bool checkAttr, System.IO.FileAttributes hideFilesAttributes, bool checkDot, Permission p, bool showVersionFolders, ref InsertResults results)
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

            GalriTor.SkyDriveSdk.SkyDriveItem item = null;

            try
            {
                item = sds.CreateFolder(uploadLocation, folder.Name);

                if (!string.Equals(folder.Name, item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    results.NewNames.AppendFormat(newNameTemplate, HttpUtility.HtmlEncode(folder.Name), HttpUtility.HtmlEncode(item.Name));
                }

                results.Folders++;
            }
            catch (Exception ex)
            {
                if (ex is SkyDriveException && (ex as SkyDriveException).StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw;
                }

                if (ex is WebException && (ex as WebException).Response != null)
                {
                    var resp = (ex as WebException).Response as HttpWebResponse;

                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new SkyDriveException(ex.Message, HttpStatusCode.Unauthorized);
                    }
                }

                results.FoldersError++;

                results.Errors.AppendFormat(
                    singleFileErrorTemplate, 
                    HttpUtility.HtmlEncode(folder.Name), 
                    HttpUtility.HtmlEncode(ex.Message));

                return;
            }

            // virtualPath follows the server-side virtual path down the recursion, so each child's
            // log entry names its real location.
            string virtualPath = Utils.CombineVirtualPaths(virtualFolderPath, folder.Name);

            foreach (FileSystemInfo info in folder.GetFileSystemInfos())
            {
                if (info is DirectoryInfo)
                {
                    InsertFolder(info as DirectoryInfo, item.UploadLocation, sds, virtualPath, checkAttr, hideFilesAttributes, checkDot, p, showVersionFolders, ref results);
                }
                else if (info is FileInfo)
                {
                    InsertFile(info as FileInfo, item.UploadLocation, sds, virtualPath, checkAttr, hideFilesAttributes, checkDot, p, ref results);

                    // Free space is checked after each file. Reaching zero or below throws
                    // FreeSpaceError, which unwinds every recursion level up to Download.
                    if(results.FreeSpace.HasValue && results.FreeSpace.Value <= 0)
                    {
                        throw new FreeSpaceError();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a tree node whose checked flag comes from the caller. Only file items get a size,
        /// a modified timestamp, a generic icon and leaf true; folder nodes omit leaf.
        /// </summary>
        private JObject GetSkyDriveTreeNode(SkyDriveItem item, bool check)
        {
            JObject node = new JObject
                {
                    new JProperty("name", item.Name),
                    new JProperty("text", item.Name),
                    new JProperty("checked", check),
                    new JProperty("url", item.DavUrl),
                    new JProperty("rid", item.ResourceId),
                    new JProperty("file", !item.IsFolder)
                };

            if (item is SkyDriveFile)
            {
                node.Add(new JProperty("size", (item as SkyDriveFile).Length.ToString()));
                node.Add(new JProperty("modified", Utils.DateToTimestamp((item as SkyDriveFile).Modified)));
                node.Add(new JProperty("leaf", true));
                node.Add(new JProperty("icon", Utils.GetPathToIcon("none")));
            }

            return node;
        }
        
        /// <summary>
        /// Builds, and creates where missing, the directory chain for relPath under baseFolder, and
        /// returns its full path. It reports in deleteOnError the first directory it created, or
        /// null when none was created. Example: with base C:\data and a relPath that splits into a
        /// and b where only a exists, it creates C:\data\a\b and sets deleteOnError to that path.
        /// </summary>
        private string GetSavedFolder(string baseFolder, string relPath, out string deleteOnError)
        {
            deleteOnError = null;

            string rootFolder = baseFolder.TrimEnd(Utils.PhysicalPathSeparatorChars);

            if (string.IsNullOrEmpty(relPath))
            {
                return rootFolder;
            }

            string[] dirs = relPath.Trim(Utils.PhysicalPathSeparatorChars).Split(Utils.PhysicalPathSeparatorChars, StringSplitOptions.RemoveEmptyEntries);

            // basePrefix is the normalized base with a trailing separator, so a sibling such as
            // C:\data2 does not pass a prefix test against C:\data\.
            string basePrefix = System.IO.Path.GetFullPath(rootFolder + System.IO.Path.DirectorySeparatorChar);

            if (!basePrefix.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePrefix += System.IO.Path.DirectorySeparatorChar;
            }

            for (int i = 0; i < dirs.Length; i++)
            {
                rootFolder = rootFolder + System.IO.Path.DirectorySeparatorChar + dirs[i];

                string fullFolder = System.IO.Path.GetFullPath(rootFolder);

                // Each step is resolved and must stay under the base. A segment such as ".." that
                // climbs above it throws UnauthorizedAccessException before that segment is
                // created.
                if (!fullFolder.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                }

                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);

                    // Only the first directory created is remembered, because deleting it
                    // recursively also removes the deeper ones created after it.
                    if (string.IsNullOrEmpty(deleteOnError))
                    {
                        deleteOnError = rootFolder;
                    }
                }
            }

            return rootFolder;
        }

        /// <summary>
        /// success requires both a connection and a null or empty message; connect is passed
        /// through so the client knows whether to re-authenticate.
        /// </summary>
        private JObject jResult(string message, bool connect)
        {
            return new JObject
                {
                    new JProperty("success", connect && string.IsNullOrEmpty(message)),
                    new JProperty("connect", connect),
                    new JProperty("message", message ?? string.Empty)
                };
        }

        private JObject NoConnectionResult()
        {
            // Chooses the authentication message key by the API setting; connect is always false
            // here.
            return jResult(Utils.LocalizationsManager.GetString(Utils.UserSettings.Office.UseNewSkyDriveAPI.Value ? "AuthenticateOAuthSkyDriveMessageShort" : "AuthenticateSkyDriveMessage"), false);
        }

        private JObject jResult(string message)
        {
            return jResult(message, true);
        }

        private JObject jResult()
        {
            return jResult(null, true);
        }

        /// <summary>
        /// Format for one error entry: the item name in bold, then the reason, ending in a line
        /// break.
        /// </summary>
        private const string singleFileErrorTemplate = "<b>{0}</b>: {1}<br />";
        /// <summary>
        /// Format for one rename entry, listing the requested name and the name the cloud assigned.
        /// </summary>
        private const string newNameTemplate = "\"{0}\" - \"{1}\"<br />";

        /// <summary>
        /// Thrown when the tracked free space is used up; Download catches it to end the copy
        /// early.
        /// </summary>
        internal sealed class FreeSpaceError : Exception
        {
            public FreeSpaceError() { }
        }
    }
}
