/*
 * Exposes Box cloud transfers as Ext.Direct remote methods. Download pushes selected local files
 * and folders into a Box folder, Upload copies Box files into a local folder, GetFoldersInfo lists
 * a Box folder's children for a tree, and RevokeToken and RefreshToken manage the OAuth session.
 * Every call rebuilds a BoxClient from token fields sent by the client and, where it can, returns
 * the client's current session as tokenInfo so the caller keeps the latest token. Download walks
 * local folders recursively through InsertFolder and InsertFile, which share one InsertResults
 * accumulator and a per-request cache of Box folder listings keyed by folder id. Each item reports
 * a BoxItemStates value: Unauthorized stops the walk, and running out of tracked quota raises
 * FreeSpaceError, which aborts it entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net;
using System.IO;
using Ext.Direct;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using Box.V2;
using Box.V2.Models;
using System.Web.SessionState;
using Box.V2.Exceptions;
using Box.V2.Config;
using Box.V2.Auth;

namespace HttpCommander
{
    /// <summary>
    /// Published to the client as the Ext.Direct action "Box"; IRequiresSessionState gives these
    /// calls access to ASP.NET session state.
    /// </summary>
    [DirectAction("Box")]
    public class BoxHandler : DirectHandler, IRequiresSessionState
    {
        /// <summary>
        /// Box id of the root folder. A missing target folder, a blank path and "/" are all mapped
        /// to this id before any request is made.
        /// </summary>
        const string boxRootId = "0";
        const string slash = "/";
        const string defaultTokenType = "bearer";
        /// <summary>
        /// Per-item error fragment: the item name in bold, a colon and the message, then a line
        /// break. Callers HTML-encode the name before formatting and in most places the message as
        /// well.
        /// </summary>
        const string singleFileErrorTemplate = "\"<b>{0}</b>\": {1}<br />";
        /// <summary>
        /// Page size for folder listing requests. GetAllBoxItems advances its offset by exactly
        /// this amount per page.
        /// </summary>
        const int boxEntriesPageSize = 1000; //max is 1000

        public override string ProviderName
        {
            get
            {
                return "HttpCommander.Remote.BoxHandler";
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
        /// Substituted into the localized auth, quota and free-space messages through
        /// string.Format.
        /// </summary>
        public string CloudName
        {
            get
            {
                return "Box";
            }
        }

        /// <summary>
        /// Sends local items to Box. Expects data.selections with path, files and folders, plus
        /// tokenInfo and an optional boxFolder id. Returns counts, an HTML error list, the names of
        /// replaced files and a connect flag that is false when the Box token was rejected.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject Download(JObject data)
        {
            // Collects the errors reported to the client. Any non-empty value forces success to
            // false.
            string errMsg = null;
            bool connect = true;
            // Passed by ref through InsertFile and InsertFolder so that counts, quota and error
            // text accumulate across the whole recursive walk.
            InsertResults results = new InsertResults();
            results.Errors = new StringBuilder();
            results.NewNames = new StringBuilder();

            JObject boxToken = null;

            try
            {
                string fullPhysicalPath = null;
                JObject choices = (JObject)data["selections"];
                string path = (string)choices.Property("path").Value;

                fullPhysicalPath = Utils.GetFullPath(path, false);

                boxToken = (JObject)data["tokenInfo"];

                Permission p = Utils.GetCurrentPermission(fullPhysicalPath);

                // All four gates must pass: the Box feature is allowed, a permission exists for
                // the folder, it allows download, and download-to-Box is enabled in settings.
                if ((!Utils.IsAllowedBoxFeature) ||
                    p == null ||
                    !p.Download ||
                    !Utils.UserSettings.UploadDownload.EnableDownloadToBox.Value)
                {
                    errMsg = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else
                    if (boxToken == null || boxToken["access_token"] == null)
                    {
                        errMsg = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                        connect = false;
                    }
                    else
                    {
                        JArray selectedFileList = (JArray)choices.Property("files").Value;
                        JArray selectedFolderList = (JArray)choices.Property("folders").Value;
                        // Both an absent boxFolder and "/" resolve to the root id "0".
                        string boxFolder = data["boxFolder"] == null ? BoxHandler.boxRootId : (string)data["boxFolder"];
                        if (string.Equals(slash, boxFolder))
                        {
                            boxFolder = BoxHandler.boxRootId;
                        }

                        // Hidden-item filters are read once here and passed down unchanged to
                        // every InsertFile and InsertFolder call.
                        bool checkAttr = Utils.UserSettings.Runtime.IsHideFileWithAttributes;
                        FileAttributes hideFilesAttributes = Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue;
                        bool checkDot = Utils.UserSettings.Main.HideFilesStartingWithDot.Value;

                        BoxClient boxClient = CreateBoxClient(boxToken);
                        // The timeout is raised before the first transfer, so long uploads are not
                        // cut off by the default HttpClient timeout.
                        FixRequestTimeout();
                        // The target folder is checked before anything is sent. For example, a
                        // folder without upload rights yields NoUploadPermission, which produces a
                        // message, and nothing is transferred. OK and Unknown both leave errMsg
                        // null, so the transfer goes ahead.
                        BoxItemStates rootFolderState = GetFolderState(boxFolder, boxClient);
                        errMsg = GetErrorMessageByFolderState(rootFolderState);
                        connect = rootFolderState != BoxItemStates.Unauthorized;

                        if (String.IsNullOrEmpty(errMsg))
                        {
                            // Quota is fetched once. From here on, InsertFile lowers FreeSpace
                            // locally after each upload instead of asking Box again.
                            UpdateQuotaInfo(boxClient, ref results);

                            // Caches Box folder listings by folder id, compared
                            // case-insensitively, so each Box folder is listed at most once per
                            // request however many items are checked against it.
                            Dictionary<string, List<BoxItem>> itemsCache = new Dictionary<string, List<BoxItem>>(StringComparer.OrdinalIgnoreCase);

                            string relFilePath;
                            foreach (JToken fileName in selectedFileList)
                            {
                                relFilePath = (string)fileName;
                                try
                                {
                                    // The name is validated before it is combined with the
                                    // physical path.
                                    Utils.VerifyFileNameWithException(relFilePath);
                                    string filePath = Path.Combine(fullPhysicalPath, relFilePath);
                                    // Only an Unauthorized result stops the loop. Other failures
                                    // have already been counted and described by InsertFile in
                                    // results.
                                    rootFolderState = InsertFile(new FileInfo(filePath), boxFolder, boxClient, path, checkAttr, hideFilesAttributes, checkDot, p, ref results, ref itemsCache);
                                    if (rootFolderState == BoxItemStates.Unauthorized)
                                    {
                                        connect = false;
                                        break;
                                    }
                                }
                                catch (FreeSpaceError)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    results.FilesError++;
                                    string err = string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(relFilePath), Utils.GetErrorMessage(ex));
                                    results.Errors.Append(err);
                                    errMsg += err;
                                }
                            }

                            // Folders are processed only while the token is still accepted and
                            // when at least one folder was selected.
                            if (connect && selectedFolderList != null && selectedFolderList.Count > 0)
                            {
                                // The versions folder is included only for administrators and only
                                // when the setting allows it. InsertFolder skips it otherwise.
                                bool showVersionsFolder = Utils.UserSettings.UI.ShowVersionsFolderForAdmins.Value && AccountUtils.IsAdministrator;
                                string relFolderPath;
                                foreach (JToken folderName in selectedFolderList)
                                {
                                    relFolderPath = (string)folderName;
                                    try
                                    {
                                        Utils.VerifyFileNameWithException(relFolderPath);
                                        string folderPath = Path.Combine(fullPhysicalPath, relFolderPath);
                                        rootFolderState = InsertFolder(new DirectoryInfo(folderPath), boxFolder, boxClient, path, checkAttr, hideFilesAttributes, checkDot, p, showVersionsFolder, ref results, ref itemsCache);
                                        if (rootFolderState == BoxItemStates.Unauthorized)
                                        {
                                            connect = false;
                                            break;
                                        }
                                    }
                                    catch (FreeSpaceError)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        results.FoldersError++;
                                        ex = Utils.CheckAggregateException(ex);
                                        var err = string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(relFolderPath), Utils.GetErrorMessage(ex));
                                        results.Errors.Append(err);
                                        errMsg += err;
                                    }
                                }
                            }

                            // The listing cache lives only for this request and is dropped once
                            // both loops finish.
                            if (itemsCache != null)
                            {
                                itemsCache.Clear();
                                itemsCache = null;
                            }
                        }

                        // After a run with a valid token, the client's current session replaces
                        // the incoming tokenInfo. If serialization fails, the token the client
                        // sent is returned unchanged.
                        if (connect)
                        {
                            try
                            {
                                boxToken = JObject.FromObject(boxClient.Auth.Session);
                            }
                            catch { }
                        }
                        else
                        {
                            // An Unauthorized result from the lookups in InsertFile or
                            // InsertFolder can arrive without any text in errMsg. This fallback
                            // ensures the client still gets a reason.
                            if (string.IsNullOrEmpty(errMsg))
                            {
                                errMsg = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName));
                            }
                        }
                    }
            }
            catch (Exception ex)
            {
                // If FreeSpaceError occurs before anything was created, the message becomes the
                // collected errors or a generic free-space text. After a partial success, errMsg
                // is left as it was, so with no other errors success can still be true.
                if (ex is FreeSpaceError)
                {
                    if (results.Files == 0 && results.Folders == 0)
                    {
                        errMsg = results.Errors.Length > 0 ? results.Errors.ToString() : string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceExceeded"), CloudName);
                    }
                }
                else
                {
                    ex = Utils.CheckAggregateException(ex);
                    // Box 401 responses clear connect and are not written to the error log. Every
                    // other failure is logged.
                    connect = GetHttpStatusCodeIfBoxException(ex) != HttpStatusCode.Unauthorized;
                    if (connect)
                    {
                        ErrorLog.Add(ex);
                    }
                    errMsg = Utils.GetErrorMessage(ex);
                }
            }

            // Success needs connect true, an empty errMsg, and either something created or no item
            // errors. For example, one file rejected by the size check records FilesError = 1 only
            // in results.Errors with nothing uploaded, so success is false even though errMsg is
            // empty.
            return new JObject(
                new JProperty("success", ((results.Files > 0 || results.Folders > 0 || (results.FoldersError == 0 && results.FilesError == 0)) && connect != false && string.IsNullOrEmpty(errMsg))),
                new JProperty("message", errMsg ?? string.Empty),
                new JProperty("connect", connect),
                new JProperty("tokenInfo", boxToken),
                new JProperty("downloaded", results.Files),
                new JProperty("rejected", results.FilesError),
                new JProperty("foldersCreated", results.Folders),
                new JProperty("foldersRejected", results.FoldersError),
                new JProperty("errors", results.Errors.ToString()),
                new JProperty("newNames", results.NewNames.ToString())
            );
        }

        /// <summary>
        /// Lists the children of one Box folder for a tree view. The path argument is a Box folder
        /// id, and the token arrives as separate fields rather than a tokenInfo object.
        /// </summary>
        [DirectMethod]
        public JObject GetFoldersInfo(string id, string path, bool onlyFolders, string accessToken, string refreshToken, long expiresIn, string tokenType)
        {
            JArray folders = new JArray();
            string errMsg = null;
            bool noaccess = false;
            JObject boxToken = null;

            if (!Utils.IsAllowedBoxFeature)
            {
                errMsg = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else
                if (String.IsNullOrEmpty(accessToken))
                {
                    errMsg = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                }
                else
                {
                    try
                    {
                        // A blank path or "/" means the root folder "0".
                        path = (String.IsNullOrWhiteSpace(path) || String.Equals(path, slash)) ? boxRootId : path;
                        // expiresIn is narrowed to int, and a null tokenType falls back to
                        // "bearer".
                        BoxClient boxClient = CreateBoxClient(accessToken, refreshToken, (int)expiresIn, tokenType ?? defaultTokenType);
                        try
                        {
                            // The session is captured before listing so tokenInfo is populated
                            // even if the listing below throws.
                            boxToken = JObject.FromObject(boxClient.Auth.Session);
                        }
                        catch {}
                        List<BoxItem> items = GetAllBoxItems(path, boxClient);
                        foreach (var boxItem in items)
                        {
                            // The listing is requested with no field list, so each file needs a
                            // second request to learn its size and permissions.
                            bool isFile = boxItem is BoxFile;
                            if (onlyFolders && isFile)
                            {
                                continue; //Skip file from root, select only folders
                            }
                            var item = boxItem;
                            if (isFile)
                            {
                                // Files the user may not download are left out. If the information
                                // request throws, the exception is swallowed and the file is still
                                // listed using the data from the folder listing.
                                try
                                {
                                    using (var task = boxClient.FilesManager.GetInformationAsync(item.Id, new List<string>() { "name", "size", "permissions" }))
                                    {
                                        item = task.Result;
                                    }
                                    if (!(item as BoxFile).Permissions.CanDownload)
                                    {
                                        continue;
                                    }
                                }
                                catch {}
                            }

                            // Each node's "path" carries the Box id, not a path. "leaf" marks
                            // files, "name" is raw and "text" is HTML-encoded for display. A
                            // missing size is sent as 0.
                            folders.Add(new JObject(
                                new JProperty("path", item.Id),
                                new JProperty("checked", false),
                                new JProperty("leaf", isFile),
                                new JProperty("size", item.Size == null ? 0 : item.Size),
                                new JProperty("file", isFile),
                                new JProperty("name", item.Name),
                                new JProperty("text", HttpUtility.HtmlEncode(item.Name))
                            ));
                        }
                        // The session is captured again after all requests so any session change
                        // made during the listing calls reaches the client.
                        try
                        {
                            boxToken = JObject.FromObject(boxClient.Auth.Session);
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // Every failure is logged here, including 401 responses, unlike in
                        // Download and Upload.
                        ex = Utils.CheckAggregateException(ex);
                        ErrorLog.Add(ex);
                        errMsg = Utils.GetErrorMessage(ex);
                        var httpCode = GetHttpStatusCodeIfBoxException(ex);
                        // Forbidden and Conflict map to no view permission, Unauthorized sets
                        // noaccess with the auth message, and NotFound and BadRequest map to
                        // folder not found. Any other code keeps the generic message.
                        switch (httpCode)
                        {
                            case HttpStatusCode.Forbidden:
                            case HttpStatusCode.Conflict:
                                errMsg = HttpUtility.HtmlEncode(Utils.LocalizationsManager.GetString("BoxNoViewPermission"));
                                break;
                            case HttpStatusCode.Unauthorized:
                                noaccess = true;
                                errMsg = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName));
                                break;
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.BadRequest:
                                errMsg = HttpUtility.HtmlEncode(Utils.LocalizationsManager.GetString("CloudFolderNotFound"));
                                break;
                        }
                    }
                }

            // Success depends only on errMsg being empty. Files skipped for lack of download
            // permission do not affect it.
            return new JObject(
                new JProperty("success", string.IsNullOrEmpty(errMsg)),
                new JProperty("noaccess", noaccess),
                new JProperty("message", errMsg),
                new JProperty("data", folders),
                new JProperty("tokenInfo", boxToken)
            );
        }

        /// <summary>
        /// Copies Box files into the local folder data.path. Each entry in data.files supplies
        /// name, id and path, and ignorePaths decides whether those relative paths are recreated
        /// locally. Each file is handled on its own, so one failure does not stop the rest unless
        /// the disk is full.
        /// </summary>
        [ParseAsJson]
        [DirectMethod]
        public JObject Upload(JObject data)
        {
            string errMsg = null;
            bool connect = true;

            // fileCounter counts saved files and fileCounterError counts rejected ones. Only
            // fileCounter decides success.
            int fileCounter = 0, fileCounterError = 0;
            JToken boxToken = null;
            
            try
            {
                string path = (string)data["path"];
                string fullPhysicalPath = Utils.GetFullPath(path, false);

                boxToken = data["tokenInfo"];

                Permission p = Utils.GetCurrentPermission(fullPhysicalPath);

                if ((!Utils.IsAllowedBoxFeature) ||
                    p == null ||
                    !p.Upload ||
                    !Utils.UserSettings.UploadDownload.EnableUploadFromBox.Value)
                {
                    errMsg = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else
                    if (boxToken == null || boxToken["access_token"] == null)
                    {
                        connect = false;
                        errMsg = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                    }
                    else
                    {
                        // When ignorePaths is true, relPath stays empty and every file lands
                        // directly in the target folder.
                        bool ignorePaths = (bool)data["ignorePaths"];
                        JArray filesObj = (JArray)data["files"];
                        BoxClient boxClient = CreateBoxClient(boxToken);

                        FixRequestTimeout();

                        foreach (JObject file in filesObj)
                        {
                            // Holds the first local folder created for this file, so it can be
                            // removed again if the file fails.
                            string savedFolder = null;
                            string filename = (string)file["name"];

                            try
                            {
                                Utils.VerifyFileNameWithException(filename);

                                // Disallowed extensions are rejected before any folder is created
                                // or anything is downloaded.
                                if (!Utils.IsExtensionAllowed(p, Path.GetExtension(filename), true))
                                {
                                    fileCounterError++;
                                    errMsg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(filename), Utils.GetRestrictionMessage(p, true));
                                    continue;
                                }

                                string relPath = "";
                                string id = (string)file["id"];
                                if (!ignorePaths)
                                {
                                    // Leading and trailing separators are trimmed so the path
                                    // combines cleanly with the target folder.
                                    relPath = ((string)file["path"]).Trim(Utils.PhysicalPathSeparatorChars);
                                }

                                // GetSavedFolder creates any missing subfolders and reports the
                                // first new one in savedFolder. The chosen destination's file name
                                // then replaces filename, so logs and messages use the name
                                // actually written.
                                string destinationFile = IOHelper.GetNewPath(GetSavedFolder(fullPhysicalPath, relPath, out savedFolder), filename, false, false);
                                filename = Path.GetFileName(destinationFile);
                                // An existing file turns this into a replace, which needs Modify
                                // permission and must pass the versioning check below.
                                bool isReplace = File.Exists(destinationFile);

                                if (isReplace && !p.Modify)
                                {
                                    //user can not save file
                                    fileCounterError++;
                                    errMsg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(filename), Utils.LocalizationsManager.GetString("ServerModifyPermissionDenied"));
                                    continue;
                                }

                                if (isReplace)
                                {
                                    string errInfo;
                                    // Only the returned error text is used. A non-empty errInfo
                                    // rejects the file without touching the existing copy.
                                    Utils.IsVersionable(destinationFile, out errInfo);
                                    if (!string.IsNullOrEmpty(errInfo))
                                    {
                                        fileCounterError++;
                                        errMsg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(filename), errInfo);
                                        continue;
                                    }
                                }

                                // Blocks on the SDK task. Any failure, including one wrapped by
                                // the task, is handled by the catch below.
                                using (var task = boxClient.FilesManager.DownloadStreamAsync(id))
                                {
                                    using (var stream = task.Result)
                                    {
                                        Utils.WriteToFile(destinationFile, stream);
                                    }
                                }

                                // Virtual path used for logging, built from the request path, the
                                // relative folder and the final file name.
                                string logPath = Utils.CombineVirtualPaths(path, Utils.CombineVirtualPaths(relPath, filename));

                                if (isReplace)
                                {
                                    Log.OnModify(logPath);
                                }
                                else
                                {
                                    Log.OnUpload(logPath);
                                }

                                // A failure in FileModifications.OnCreate is only logged and does
                                // not count the file as rejected.
                                try
                                {
                                    FileModifications.OnCreate(destinationFile, logPath);
                                }
                                catch (Exception ex)
                                {
                                    ErrorLog.Add(ex);
                                }

                                // A file is counted as saved only after it has been written and
                                // logged. Antivirus scanning is then started with the replace
                                // flag.
                                fileCounter++;
                                AntivirusScanning.StartOnModifyOrUpload(destinationFile, isReplace);
                            }
                            catch (Exception ex)
                            {
                                // Removes the outermost folder this file created, together with
                                // everything under it, so a failed file leaves no empty folder
                                // tree behind.
                                var diskFulMessage = Utils.DetectDiskFullException(ex, fullPhysicalPath, false);
                                fileCounterError++;
                                if (!string.IsNullOrEmpty(savedFolder))
                                {
                                    try
                                    {
                                        Directory.Delete(savedFolder, true);
                                    }
                                    catch {}
                                }
                                // A full disk ends the whole request. The token is captured first,
                                // then the IOException escapes the loop to the outer catch, which
                                // replaces errMsg with this single message.
                                if (diskFulMessage != null)
                                {
                                    if (connect)
                                    {
                                        try
                                        {
                                            boxToken = JObject.FromObject(boxClient.Auth.Session);
                                        }
                                        catch {}
                                    }
                                    throw new IOException(diskFulMessage);
                                }
                                ex = Utils.CheckAggregateException(ex);
                                var et = Utils.GetErrorMessage(ex, false);
                                // A 401 clears connect but the loop still goes on to the remaining
                                // files. A 403 is reported as missing download permission on Box.
                                switch(GetHttpStatusCodeIfBoxException(ex))
                                {
                                    case HttpStatusCode.Unauthorized:
                                        connect = false;
                                        et = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                                        break;
                                    case HttpStatusCode.Forbidden:
                                        et = Utils.LocalizationsManager.GetString("BoxNoDownloadPermission");
                                        break;
                                }
                                errMsg += string.Format(singleFileErrorTemplate, HttpUtility.HtmlEncode(filename), HttpUtility.HtmlEncode(et));
                            }
                        }

                        if (connect)
                        {
                            try
                            {
                                boxToken = JObject.FromObject(boxClient.Auth.Session);
                            }
                            catch { }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(errMsg))
                            {
                                errMsg = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName));
                            }
                        }
                    }
            }
            catch (Exception ex)
            {
                // The outer catch overwrites any per-file errors gathered so far and logs the
                // exception only while the token is still considered valid.
                if (connect)
                {
                    ErrorLog.Add(ex);
                }
                errMsg = HttpUtility.HtmlEncode(ex.Message);
            }

            // Success is true when at least one file was saved, even if others were rejected.
            return new JObject(
                new JProperty("success", fileCounter > 0),
                new JProperty("message", errMsg ?? string.Empty),
                new JProperty("filesSaved", fileCounter),
                new JProperty("filesRejected", fileCounterError),
                new JProperty("connect", connect),
                new JProperty("tokenInfo", boxToken)
            );
        }

        /// <summary>
        /// Ends the Box session described by tokenInfo by waiting on LogoutAsync. Success means the
        /// logout call threw nothing.
        /// </summary>
        [DirectMethod]
        [ParseAsJson]
        public JObject RevokeToken(JObject data)
        {
            string errMsg = null; 
            if (!Utils.IsAllowedBoxFeature)
            {
                errMsg = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else
            {
                try
                {
                    var token = data["tokenInfo"];

                    BoxClient boxClient = CreateBoxClient(token);
                    using (var logoutTask = boxClient.Auth.LogoutAsync())
                    {
                        logoutTask.Wait();
                    }
                }
                catch (Exception ex)
                {
                    errMsg = Utils.GetErrorMessage(Utils.CheckAggregateException(ex));
                }
            }
            return new JObject(
                new JProperty("success", string.IsNullOrEmpty(errMsg)),
                new JProperty("message", errMsg ?? string.Empty)
            );
        }

        /// <summary>
        /// Exchanges the client's token for a new one. The current session is captured first, but
        /// any failure resets tokenInfo to null so the client does not keep a token whose refresh
        /// failed.
        /// </summary>
        [ParseAsJson]
        [DirectMethod]
        public JObject RefreshToken(JObject data)
        {
            string errMsg = null;
            JObject boxToken = null;

            if (!Utils.IsAllowedBoxFeature)
            {
                errMsg = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
            }
            else
            {
                try
                {
                    var boxClient = CreateBoxClient(data["tokenInfo"]);
                    try
                    {
                        boxToken = JObject.FromObject(boxClient.Auth.Session);
                    }
                    catch {}

                    // The refresh is given the session's current access token, and the resulting
                    // session is serialized straight into tokenInfo.
                    using (var refreshTask = boxClient.Auth.RefreshAccessTokenAsync(boxClient.Auth.Session.AccessToken))
                    {
                        boxToken = JObject.FromObject(refreshTask.Result);
                    }
                }
                catch (Exception ex)
                {
                    boxToken = null;
                    errMsg = Utils.GetErrorMessage(Utils.CheckAggregateException(ex));
                }
            }
            return new JObject(
                new JProperty("success", string.IsNullOrEmpty(errMsg)),
                new JProperty("message", errMsg ?? string.Empty),
                new JProperty("tokenInfo", boxToken)
            );
        }

        /// <summary>
        /// Uses reflection to reach the Box SDK's private static HttpClient and raises its timeout
        /// to at least one hour. It never lowers it. Because the field is static, the change
        /// applies to every later Box request in the process. If the field is absent, nothing
        /// happens, and reflection errors are only logged.
        /// </summary>
        void FixRequestTimeout()
        {
            try
            {
                FieldInfo fi = typeof(Box.V2.Request.HttpRequestHandler).GetField("_client", BindingFlags.Static | BindingFlags.NonPublic);
                if (fi != null)
                {
                    HttpClient hClient = (HttpClient)fi.GetValue(null);
                    if (hClient != null && hClient.Timeout < TimeSpan.FromHours(1))
                    {
                        hClient.Timeout = TimeSpan.FromHours(1);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }
        }

        /// <summary>
        /// Builds a session from a tokenInfo object. expires_in must be present and numeric,
        /// because the int conversion throws otherwise. A missing token_type falls back to
        /// "bearer". Callers run this inside their own try blocks.
        /// </summary>
        OAuthSession CreateOAuthSession(JToken tokenInfo)
        {
            return new OAuthSession((string)tokenInfo["access_token"],
                                    (string)tokenInfo["refresh_token"],
                                    (int)tokenInfo["expires_in"],
                                    (tokenInfo["token_type"] != null)? (string)tokenInfo["token_type"] : defaultTokenType);
        }

        OAuthSession CreateOAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            return new OAuthSession(accessToken, refreshToken, expiresIn, tokenType ?? defaultTokenType);
        }

        /// <summary>
        /// The client id and secret come from user settings, and null is passed as the third
        /// BoxConfig argument.
        /// </summary>
        public static BoxClient CreateBoxClient(OAuthSession session)
        {
            IBoxConfig config = new BoxConfig(Utils.UserSettings.Office.BoxClientId.Value, Utils.UserSettings.Office.BoxClientSecret.Value, null);
            var boxClient = new BoxClient(config, session);
            return boxClient;
        }

        BoxClient CreateBoxClient(JToken tokenInfo)
        {
            return CreateBoxClient(CreateOAuthSession(tokenInfo));
        }

        BoxClient CreateBoxClient(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            OAuthSession session = CreateOAuthSession(accessToken, refreshToken, expiresIn, tokenType);
            return CreateBoxClient(session);
        }

        /// <summary>
        /// Folder wrapper: a NotFound state is reported as a missing folder.
        /// </summary>
        string GetErrorMessageByFolderState(BoxItemStates state)
        {
            return GetErrorMessageByItemState(state, false);
        }

        /// <summary>
        /// File wrapper: a NotFound state is reported as a missing file.
        /// </summary>
        string GetErrorMessageByFileState(BoxItemStates state)
        {
            return GetErrorMessageByItemState(state, true);
        }

        /// <summary>
        /// Maps a state to a localized message. OK and Unknown fall through the switch and return
        /// null, which callers read as "no error".
        /// </summary>
        string GetErrorMessageByItemState(BoxItemStates state, bool isFile)
        {
            string errMsg = null;
            var lm = Utils.LocalizationsManager;
            switch (state)
            {
                case BoxItemStates.NoViewPermission:
                    errMsg = lm.GetString("BoxNoViewPermission");
                    break;
                case BoxItemStates.NoUploadPermission:
                    errMsg = lm.GetString("BoxNoUploadPermission");
                    break;
                case BoxItemStates.NoDownloadPermission:
                    errMsg = lm.GetString("BoxNoDownloadPermission");
                    break;
                case BoxItemStates.NotCreated:
                    errMsg = lm.GetString("BoxUnableCreateOrInfoError");
                    break;
                case BoxItemStates.NotFound:
                    errMsg = lm.GetString(isFile ? "CloudFileNotFound" : "CloudFolderNotFound");
                    break;
                case BoxItemStates.FreeSpaceExceeded:
                    errMsg = string.Format(lm.GetString("CloudFreeSpaceExceeded"), CloudName);
                    break;
                case BoxItemStates.Unauthorized:
                    errMsg = string.Format(lm.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                    break;
            }

            return errMsg;
        }

        /// <summary>
        /// Outcome of checking or creating a Box item. Callers act specially only on Unauthorized,
        /// while InsertFile and InsertFolder record most other failures in InsertResults
        /// themselves.
        /// </summary>
        internal enum BoxItemStates : int
        {
            Unknown,
            OK,
            NoViewPermission,
            NoUploadPermission,
            NoDownloadPermission,
            NotFound,
            NotCreated,
            FreeSpaceExceeded,
            Unauthorized
        }

        /// <summary>
        /// Builds the local folder for relPath under baseFolder, creating missing levels in order.
        /// Every segment is validated before any folder is created. For example, with base D:\data,
        /// relPath a\b\c and only a existing, it creates a\b and then a\b\c, and deleteOnError
        /// becomes D:\data\a\b.
        /// </summary>
        string GetSavedFolder(string baseFolder, string relPath, out string deleteOnError)
        {
            deleteOnError = null;
            string savedFolder = baseFolder.TrimEnd(Utils.PhysicalPathSeparatorChars);
            if (string.IsNullOrEmpty(relPath))
                return savedFolder;

            // The relative path is split on the physical separator characters, and empty segments
            // are dropped.
            string[] folders = relPath.Trim(Utils.PhysicalPathSeparatorChars).Split(Utils.PhysicalPathSeparatorChars, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < folders.Length; i++)
            {
                // Segments made only of dots and spaces, such as "..", "." or " ", are rejected so
                // no level can point outside or collapse to nothing.
                if (folders[i].Trim().TrimEnd('.', ' ').Length == 0)
                {
                    throw new ArgumentException("Invalid folder name: " + folders[i]);
                }
            }
            for (int i = 0; i < folders.Length; i++)
            {
                savedFolder = string.Concat(savedFolder, Path.DirectorySeparatorChar, folders[i]);
                if (!Directory.Exists(savedFolder))
                {
                    Directory.CreateDirectory(savedFolder);
                    // Only the first created folder is recorded. Deleting it recursively also
                    // removes every level created after it.
                    if (string.IsNullOrEmpty(deleteOnError))
                    {
                        deleteOnError = savedFolder;
                    }
                }
            }
            return savedFolder;
        }

        /// <summary>
        /// Records Box's per-file size limit and the remaining space, but only the values Box
        /// reports. For example, a space amount of 10 GB with 7 GB used gives FreeSpace 3 GB. On
        /// failure both stay unset, and InsertFile then skips its quota checks.
        /// </summary>
        void UpdateQuotaInfo(BoxClient boxClient, ref InsertResults results)
        {
            try
            {
                BoxUser currentUser = null;
                using (var task = boxClient.UsersManager.GetCurrentUserInformationAsync())
                {
                    currentUser = task.Result;
                }

                if (currentUser != null)
                {
                    if (currentUser.MaxUploadSize.HasValue)
                    {
                        results.MaxUploadSize = currentUser.MaxUploadSize.Value;
                    }
                    if (currentUser.SpaceAmount.HasValue && currentUser.SpaceUsed.HasValue)
                    {
                        results.FreeSpace = currentUser.SpaceAmount.Value - currentUser.SpaceUsed.Value;
                    }
                }
            }
            catch
            {}
        }

        /// <summary>
        /// Reads only the permissions field of the folder. OK requires upload rights, 403 maps to
        /// NoViewPermission, 401 to Unauthorized, and 404 or 400 to NotFound. Any other error
        /// leaves the state Unknown.
        /// </summary>
        BoxItemStates GetFolderState(string path, BoxClient boxClient)
        {
            BoxItemStates state = BoxItemStates.Unknown;
            try
            {
                using (Task<BoxFolder> task = boxClient.FoldersManager.GetInformationAsync(path, new List<string>() { "permissions" }))
                {
                    BoxFolder boxFolder = task.Result;
                    state = boxFolder.Permissions.CanUpload ? BoxItemStates.OK : BoxItemStates.NoUploadPermission;
                }
            }
            catch (Exception ex)
            {
                ex = Utils.CheckAggregateException(ex);
                var httpCode = GetHttpStatusCodeIfBoxException(ex);
                switch (httpCode)
                {
                    case HttpStatusCode.Forbidden:
                        state = BoxItemStates.NoViewPermission;
                        break;
                    case HttpStatusCode.Unauthorized:
                        state = BoxItemStates.Unauthorized;
                        break;
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.BadRequest:
                        state = BoxItemStates.NotFound;
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Finds an item by name, case-insensitively, in a Box folder, listing the folder at most
        /// once per cache. A 401 clears the whole cache and sets unauthorized. Other listing errors
        /// are swallowed and return null without caching, so the next lookup in that folder tries
        /// the listing again.
        /// </summary>
        BoxItem FindBoxItemInFolder(string itemName, string boxFolder, BoxClient boxClient, ref Dictionary<string, List<BoxItem>> itemsCache, out bool unauthorized)
        {
            unauthorized = false;
            BoxItem foundItem = null;
            List<BoxItem> boxItems = null;
            if (itemsCache != null)
            {
                lock (itemsCache)
                {
                    if (itemsCache.ContainsKey(boxFolder))
                    {
                        boxItems = itemsCache[boxFolder];
                    }
                }
            }
            if (boxItems == null)
            {
                try
                {
                    boxItems = GetAllBoxItems(boxFolder, boxClient);
                    if (itemsCache == null)
                    {
                        // The cache is created lazily, and because itemsCache is passed by ref,
                        // the new dictionary is visible to the caller.
                        itemsCache = new Dictionary<string, List<BoxItem>>(StringComparer.OrdinalIgnoreCase);
                    }
                    lock (itemsCache)
                    {
                        // A null listing is stored as an empty list so the folder is not listed
                        // again.
                        itemsCache[boxFolder] = boxItems ?? new List<BoxItem>();
                    }
                }
                catch (Exception ex)
                {
                    ex = Utils.CheckAggregateException(ex);
                    var httpCode = GetHttpStatusCodeIfBoxException(ex);
                    if (httpCode == HttpStatusCode.Unauthorized)
                    {
                        if (itemsCache != null)
                        {
                            lock (itemsCache)
                            {
                                itemsCache.Clear();
                            }
                        }
                        unauthorized = true;
                        return foundItem;
                    }
                }
            }
            if (boxItems != null)
            {
                // The first entry whose name matches, ignoring case, is returned, whether it is a
                // file or a folder.
                foundItem = boxItems.Find(i => string.Equals(itemName, i.Name, StringComparison.OrdinalIgnoreCase));
            }
            return foundItem;
        }

        /// <summary>
        /// Sends one local file to a Box folder. The extension, hidden-attribute and leading-dot
        /// filters return OK without counting anything, so skipped files are silent. The
        /// size-limit, free-space and name-clash checks count a file error before any upload is
        /// tried. An existing Box file gets a new version, and otherwise a new file is created.
        /// </summary>
        BoxItemStates InsertFile(FileInfo file, string boxFolder, BoxClient boxClient, string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, ref InsertResults results, ref Dictionary<string, List<BoxItem>> itemsCache)
        {
            BoxItemStates state = BoxItemStates.OK;

            if (p != null && !Utils.IsExtensionAllowed(p, file.Extension, false))
            {
                return state;
            }
            if (checkAttr && (file.Attributes & hideFilesAttributes) != 0)
            {
                return state;
            }
            if (checkDot && file.Name.TrimStart().StartsWith("."))
            {
                return state;
            }
            // A limit of zero or less is ignored. For example, with a 250 MB limit, a 300 MB file
            // is rejected as FreeSpaceExceeded with both sizes shown in the message.
            if (results.MaxUploadSize.HasValue && results.MaxUploadSize.Value > 0 && file.Length > results.MaxUploadSize)
            {
                state = BoxItemStates.FreeSpaceExceeded;
                results.FilesError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name), string.Format(Utils.LocalizationsManager.GetString("CloudExceedFileSizeError"), Utils.SizeRenderer(results.MaxUploadSize.Value), Utils.SizeRenderer(file.Length)));
                return state;
            }
            // Compares against the locally tracked FreeSpace, which earlier uploads in this
            // request have already lowered.
            if (results.FreeSpace.HasValue && file.Length > results.FreeSpace)
            {
                state = BoxItemStates.FreeSpaceExceeded;
                results.FilesError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name), string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceError"), Utils.SizeRenderer(results.FreeSpace.Value), Utils.SizeRenderer(file.Length), CloudName));
                return state;
            }

            bool unauthorized = false;
            var boxItem = FindBoxItemInFolder(file.Name, boxFolder, boxClient, ref itemsCache, out unauthorized);
            if (unauthorized)
            {
                state = BoxItemStates.Unauthorized;
                return state;
            }

            // A Box folder with the same name blocks the file, and the result is NotCreated.
            if (boxItem != null && boxItem is BoxFolder)
            {
                state = BoxItemStates.NotCreated;
                results.FilesError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name), string.Format(Utils.LocalizationsManager.GetString("ServerFolderWithSameNameAsFileNameAlreadyExists"), boxItem.Name));
                return state;
            }

            try
            {
                BoxFile createdFile = null;
                using (var stream = file.OpenRead())
                {
                    // A same-named Box file is replaced by uploading a new version, and its name
                    // is added to the comma-separated NewNames list shown to the client.
                    if (boxItem != null && boxItem is BoxFile)
                    {
                        using (Task<BoxFile> task = boxClient.FilesManager.UploadNewVersionAsync(file.Name, boxItem.Id, stream))
                        {
                            createdFile = task.Result;
                        }
                        if (results.NewNames.Length > 0)
                        {
                            results.NewNames.Append(", ");
                        }
                        results.NewNames.Append(HttpUtility.HtmlEncode(createdFile.Name));
                        if (results.FreeSpace.HasValue)
                        {
                            results.FreeSpace = results.FreeSpace - (file.Length - (createdFile != null && createdFile.Size.HasValue ? createdFile.Size.Value : 0));
                        }
                    }
                    else
                    {
                        BoxFileRequest fileRequest = new BoxFileRequest()
                        {
                            Name = file.Name,
                            Parent = new BoxRequestEntity()
                            {
                                Type = BoxType.folder,
                                Id = boxFolder
                            }
                        };
                        using (Task<BoxFile> task = boxClient.FilesManager.UploadAsync(fileRequest, stream))
                        {
                            createdFile = task.Result;
                        }
                        if (results.FreeSpace.HasValue)
                        {
                            // A new upload lowers the tracked space by the file's full length.
                            results.FreeSpace = results.FreeSpace - file.Length;
                        }
                        // The new file is added to the cached listing so later lookups in this
                        // folder within the request see it without listing again.
                        if (itemsCache != null)
                        {
                            lock (itemsCache)
                            {
                                if (itemsCache.ContainsKey(boxFolder))
                                {
                                    itemsCache[boxFolder].Add((BoxItem)createdFile);
                                }
                                else
                                {
                                    itemsCache[boxFolder] = new List<BoxItem>() { (BoxItem)createdFile };
                                }
                            }
                        }
                    }
                }
                // A file is counted only after the upload task has returned.
                results.Files++;

                try
                {
                    // A failure while logging the transfer is ignored and does not undo the count.
                    Log.OnDownload(Utils.CombineVirtualPaths(virtualFolderPath, file.Name));
                }
                catch{}
            }
            catch (Exception ex)
            {
                // Failed uploads default to NotCreated. 400 and 403 get a generic creation
                // message, 409 reports the file exists, 404 becomes NotFound and 401 becomes
                // Unauthorized so the caller stops.
                state = BoxItemStates.NotCreated;
                results.FilesError++;
                ex = Utils.CheckAggregateException(ex);
                var err = Utils.GetErrorMessage(ex, false);
                switch(GetHttpStatusCodeIfBoxException(ex))
                {
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Forbidden:
                        err = Utils.LocalizationsManager.GetString("BoxUnableCreateOrInfoError");
                        break;
                    case HttpStatusCode.Conflict:
                        err = Utils.LocalizationsManager.GetString("ServerFileAlreadyExists");
                        break;
                    case HttpStatusCode.NotFound:
                        state = BoxItemStates.NotFound;
                        err = Utils.LocalizationsManager.GetString("CloudFolderNotFound");
                        break;
                    case HttpStatusCode.Unauthorized:
                        state = BoxItemStates.Unauthorized;
                        break;
                }
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(file.Name), HttpUtility.HtmlEncode(err));
            }

            return state;
        }

        /// <summary>
        /// Mirrors a local folder into a Box parent folder. It skips hidden items and, unless
        /// allowed, the versions folder, refuses when a same-named Box file exists, and reuses an
        /// existing Box folder or creates one. It then recurses over the folder's contents, and
        /// only newly created folders are counted in results.Folders.
        /// </summary>
        BoxItemStates InsertFolder(DirectoryInfo folder, string boxParentFolder, BoxClient boxClient, string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, bool showVersionFolders, ref InsertResults results, ref Dictionary<string, List<BoxItem>> itemsCache)
        {
            BoxItemStates state = BoxItemStates.OK;
            if (checkAttr && (folder.Attributes & hideFilesAttributes) != 0)
            {
                return state;
            }
            if (checkDot && folder.Name.TrimStart().StartsWith("."))
            {
                return state;
            }
            if (!showVersionFolders && string.Equals(folder.Name, FileVersions.VersionsDirName, StringComparison.OrdinalIgnoreCase))
            {
                return state;
            }

            bool unauthorized = false;
            var boxItem = FindBoxItemInFolder(folder.Name, boxParentFolder, boxClient, ref itemsCache, out unauthorized);
            if (unauthorized)
            {
                state = BoxItemStates.Unauthorized;
                return state;
            }

            if (boxItem != null && boxItem is BoxFile)
            {
                state = BoxItemStates.NotCreated;
                results.FoldersError++;
                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(folder.Name), string.Format(Utils.LocalizationsManager.GetString("ServerFileWithSameNameAsFolderNameAlreadyExists"), boxItem.Name));
                return state;
            }

            // An existing Box folder with this name is reused by id, so repeated runs add into it
            // instead of failing.
            string directory = boxItem != null && boxItem is BoxFolder ? boxItem.Id : null;

            if (String.IsNullOrEmpty(directory))
            {
                try
                {
                    BoxFolder createdFolder = null;
                    BoxFolderRequest folderRequest = new BoxFolderRequest()
                    {
                        Name = folder.Name,
                        Parent = new BoxRequestEntity()
                        {
                            Id = boxParentFolder,
                            Type = BoxType.folder
                        }
                    };
                    using (Task<BoxFolder> task = boxClient.FoldersManager.CreateAsync(folderRequest))
                    {
                        directory = (createdFolder = task.Result).Id;
                    }
                    results.Folders++;
                    // The created folder is added to the parent's cached listing so sibling
                    // lookups later in the request find it.
                    if (itemsCache != null)
                    {
                        lock (itemsCache)
                        {
                            if (itemsCache.ContainsKey(boxParentFolder))
                            {
                                itemsCache[boxParentFolder].Add(createdFolder);
                            }
                            else
                            {
                                itemsCache[boxParentFolder] = new List<BoxItem>() { createdFolder };
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When the folder cannot be created, the method returns before its contents
                    // are visited, so none of its children are attempted or counted.
                    state = BoxItemStates.NotCreated;
                    results.FoldersError++;
                    ex = Utils.CheckAggregateException(ex);
                    var err = Utils.GetErrorMessage(ex);
                    var httpCode = GetHttpStatusCodeIfBoxException(ex);
                    switch (httpCode)
                    {
                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.Conflict:
                            err = Utils.LocalizationsManager.GetString("BoxUnableCreateOrInfoError");
                            break;
                        case HttpStatusCode.NotFound:
                            state = BoxItemStates.NotFound;
                            err = Utils.LocalizationsManager.GetString("CloudFolderNotFound");
                            break;
                        case HttpStatusCode.Unauthorized:
                            state = BoxItemStates.Unauthorized;
                            break;
                    }
                    results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(folder.Name), err);
                    return state;
                }
            }

            string currentVirtualFolderPath = Utils.CombineVirtualPaths(virtualFolderPath, folder.Name);

            // Children are handled in the order the file system returns them. Subfolders recurse
            // with the new Box folder id as their parent.
            FileSystemInfo[] infos = folder.GetFileSystemInfos();
            foreach (FileSystemInfo i in infos)
            {
                if (i is DirectoryInfo)
                {
                    state = InsertFolder(i as DirectoryInfo, directory, boxClient, currentVirtualFolderPath, checkAttr, hideFilesAttributes, checkDot, p, showVersionFolders, ref results, ref itemsCache);
                    if (state == BoxItemStates.Unauthorized)
                    {
                        return state; //stop processing
                    }
                    continue;
                }

                if (i is FileInfo)
                {
                    state = InsertFile(i as FileInfo, directory, boxClient, currentVirtualFolderPath, checkAttr, hideFilesAttributes, checkDot, p, ref results, ref itemsCache);
                    // Checked after every file. Once tracked space reaches zero or less,
                    // FreeSpaceError unwinds the whole recursion up to Download. For example,
                    // FreeSpace 100 and a 100-byte file leaves 0 and aborts, even if more files
                    // remain.
                    if (results.FreeSpace.HasValue && results.FreeSpace.Value <= 0)
                    {
                        throw new FreeSpaceError();
                    }
                    if (state == BoxItemStates.Unauthorized)
                    {
                        return state; //stop processing
                    }
                }
            }

            // Returns the state of the last child processed, or OK when there are no children.
            // Download only acts on Unauthorized.
            return state;
        }

        /// <summary>
        /// Marker exception. Download lets it pass through the per-item catches so the outer catch
        /// can choose the final message.
        /// </summary>
        internal sealed class FreeSpaceError : Exception {}

        /// <summary>
        /// Fetches one page of a folder listing at the given offset, with no field list, blocking
        /// until it arrives.
        /// </summary>
        BoxCollection<BoxItem> GetBoxItems(string path, int offset, BoxClient boxClient)
        {
            using (Task<BoxCollection<BoxItem>> task = boxClient.FoldersManager.GetFolderItemsAsync(path, limit: BoxHandler.boxEntriesPageSize, offset: offset, fields: null))
            {
                return task.Result;
            }
        }

        /// <summary>
        /// Collects every entry of a folder page by page until the count reaches the reported total
        /// or a page comes back empty. For example, a total of 2500 takes offsets 0, 1000 and 2000,
        /// which is three requests.
        /// </summary>
        List<BoxItem> GetAllBoxItems(string path, BoxClient boxClient)
        {
            List<BoxItem> collection = new List<BoxItem>();
            int newOffset = 0;
            int totalCount = 0;
            do
            {
                BoxCollection<BoxItem> additional = GetBoxItems(path, newOffset, boxClient);
                totalCount = additional.TotalCount;
                newOffset += BoxHandler.boxEntriesPageSize;
                collection.AddRange(additional.Entries);
                if (additional.Entries.Count == 0)
                {
                    break;
                }
            }
            while (collection.Count < totalCount);
            return collection;
        }

        /// <summary>
        /// Reads StatusCode from the exception's runtime type by reflection. It returns 0 for
        /// non-Box exceptions or when the read fails, and 0 matches none of the cases callers
        /// switch on.
        /// </summary>
        public static HttpStatusCode GetHttpStatusCodeIfBoxException(Exception ex)
        {
            if (ex is BoxException)
            {
                var bex = ex as BoxException;
                try
                {
                    var codeProp = bex.GetType().GetProperty("StatusCode");
                    return (HttpStatusCode)codeProp.GetValue(bex, null);
                }
                catch {}
            }
            return (HttpStatusCode)0;
        }
    }
}
