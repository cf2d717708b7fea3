/*
 * Exposes remote-callable actions that move data between the server's file share and a user's
 * OneDrive for Business storage. Download sends selected server files and folders into a cloud
 * folder, Upload saves cloud files into a server folder, GetItems lists a cloud folder, and
 * RefreshToken renews the OAuth token. The transfer and listing calls first check the feature
 * switch and read an AuthenticationResult from the request. Download and Upload then check the
 * user's permission on the server path and build an Office365FileClient on a site URL cut before
 * "_api/". Download walks folders recursively through InsertFolder and InsertFile, which share one
 * InsertResults passed by ref, while Upload resolves target folders with GetSavedFolder and
 * streams each file to disk. Download, Upload and GetItems report a "connect" flag that is cleared
 * on an HTTP 401 or an AuthError, which separates lost authorization from other failures.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Ext.Direct;
using DirectMethodAttribute = Ext.Direct.DirectMethodAttribute;
using ParseAsJsonAttribute = Ext.Direct.ParseAsJsonAttribute;
using DirectActionAttribute = Ext.Direct.DirectActionAttribute;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using SysDebugger = System.Diagnostics.Debugger;
using HttpUtility = System.Web.HttpUtility;
using HtmlEncode = System.Web.HttpUtility;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.XPath;
using GalriTor.Office365Sdk.Models;
namespace HttpCommander
{
    using GalriTor.Office365Sdk;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;

        /// <summary>
        /// Ext.Direct publishes the methods marked DirectMethod under the action name
        /// "OneDriveForBusiness". IRequiresSessionState makes ASP.NET load session state for these
        /// requests.
        /// </summary>
        [DirectAction("OneDriveForBusiness")]
        public class OneDriveForBusinessHandler : DirectHandler, IRequiresSessionState
        {
            /// <summary>
            /// Markup line for one rejected item: the name in bold, then the reason, ending in a
            /// line break. Entries are concatenated into one HTML string that is returned to the
            /// client.
            /// </summary>
            private const string singleFileErrorTemplate = "<b>{0}</b>: {1}<br />";
            /// <summary>
            /// Markup line for a rename: the server-side name and the name the cloud gave the
            /// created item, each in quotes. Entries are collected in InsertResults.NewNames and
            /// returned as "newTitle".
            /// </summary>
            private const string newNameTemplate = "\"{0}\" - \"{1}\"<br />";

            public override string ProviderName
            {
                get { return "HttpCommander.Remote.OneDriveForBusinessHandler"; }
            }

            public override string Namespace
            {
                get { return "HttpCommander"; }
            }

            /// <summary>
            /// Substituted through string.Format into the localized auth-invalid and free-space
            /// messages.
            /// </summary>
            public string CloudName
            {
                get { return "OneDrive for Business"; }
            }

            #region Methods

            #region Download

            /// <summary>
            /// Despite its name, this copies server files into the cloud. It reads "wat" (the
            /// token), "folderId" (the target cloud folder), "folderUrl", and "selections" with a
            /// virtual "path" plus "files" and "folders" name arrays. It answers with counts of
            /// uploaded and rejected items, an HTML error list and a list of renames.
            /// </summary>
            [DirectMethod, ParseAsJson]
            public JObject Download(JObject data)
            {
                // This check runs before anything is parsed, so with the feature off even a
                // malformed request gets "permission denied" with connect false.
                if (!Utils.IsAllowedOneDriveForBusiness)
                    return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), false);

                bool connect = false;
                AuthenticationResult token = null;
                // If "wat" is missing or has the wrong shape, the conversion fails, token stays
                // null and the auth-invalid answer below is returned instead of an exception.
                try
                {
                    token = data["wat"].ToObject<AuthenticationResult>();
                }
                catch
                {

                }
                if (token == null || string.IsNullOrWhiteSpace(token.AccessToken))
                    return jResult(string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName), false);
                // From here connect stays true until a 401 or an AuthError clears it.
                connect = true;

                string error = string.Empty;
                string folderName = string.Empty;
                // This accumulator is passed by ref through InsertFile and InsertFolder. Its
                // StringBuilders must exist before the first AppendFormat.
                InsertResults results = new InsertResults { Errors = new StringBuilder(), NewNames = new StringBuilder() };

                try
                {
                    string folderId = (string)data["folderId"];
                    string folderUrl = (string)data["folderUrl"];
                    JObject selections = (JObject)data["selections"];
                    string path = (string)selections.Property("path").Value;
                    string fullPath = Utils.GetFullPath(path, false);
                    JArray files = (JArray)selections.Property("files").Value;
                    JArray folders = (JArray)selections.Property("folders").Value;

                    // Permission is evaluated once for the selection's folder. It is reused for
                    // every nested file and folder, including the extension check in InsertFile.
                    var permission = Utils.GetCurrentPermission(fullPath);
                    if (permission == null || !permission.Download)
                        return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), connect);

                    // Everything before the first "_api/" is kept, so the client is built on the
                    // site root rather than a REST endpoint. A URL without "_api/" is used as is.
                    // An empty one falls back to the personal URL looked up from the token.
                    string personalUrl = string.IsNullOrWhiteSpace(folderUrl) || folderUrl.IndexOf("_api/") < 0 ? folderUrl : folderUrl.Remove(folderUrl.IndexOf("_api/"));
                    if (string.IsNullOrWhiteSpace(personalUrl))
                        personalUrl = OneDriveForBusinessOAuthHandler.GetPersonalUrl(token);
                    Office365FileClient o365Client = new Office365FileClient(personalUrl, token);

                    // The three hide settings are read once and passed down. Hidden items are then
                    // skipped silently in the same way at every depth.
                    var checkAttr = Utils.UserSettings.Runtime.IsHideFileWithAttributes;
                    var hideFilesAttributes = Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue;
                    var hideFilesStartingWithDot = Utils.UserSettings.Main.HideFilesStartingWithDot.Value;

                    foreach (var file in files)
                    {
                        var sourceFile = (string)file;
                        try
                        {
                            // A failed name check throws. The exception lands in the generic catch
                            // below and counts as one rejected file.
                            Utils.VerifyFileNameWithException(sourceFile);
                            var fullFilePath = IOPath.Combine(fullPath, sourceFile);
                            FileInfo fileInfo = new FileInfo(fullFilePath);

                            InsertFile(fileInfo, folderId, o365Client, path, checkAttr, hideFilesAttributes, hideFilesStartingWithDot, permission, ref results);
                        }
                        catch (FreeSpaceError)
                        {
                            throw;
                        }
                        catch (AuthError)
                        {
                            connect = false;
                            throw;
                        }
                        catch (Exception iex)
                        {
                            // A 401 from the cloud is promoted to AuthError. The outer catch then
                            // stops the whole operation instead of recording one more rejected
                            // file.
                            if (iex is WebException && (iex as WebException).Response != null)
                            {
                                var response = (iex as WebException).Response as HttpWebResponse;
                                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    connect = false;
                                    throw new AuthError(iex.Message);
                                }
                            }
                            results.FilesError++;
                            results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(sourceFile), HttpUtility.HtmlEncode(iex.Message));
                        }
                    }

                    // Each top-level folder is created in the cloud and walked recursively by
                    // InsertFolder, which uses the same filters and the same results.
                    if (connect && folders.Count > 0)
                    {
                        // The versions folder is copied only when the setting allows it and the
                        // current user is an administrator.
                        var showVersions = Utils.UserSettings.UI.ShowVersionsFolderForAdmins.Value && AccountUtils.IsAdministrator;
                        foreach (var folder in folders)
                        {
                            var sourceFolder = (string)folder;
                            try
                            {
                                Utils.VerifyFileNameWithException(sourceFolder);
                                InsertFolder(new DirectoryInfo(IOPath.Combine(fullPath, sourceFolder)), folderId, o365Client, path, checkAttr, hideFilesAttributes, hideFilesStartingWithDot, permission, showVersions, ref results);
                            }
                            catch (FreeSpaceError)
                            {
                                throw;
                            }
                            catch (AuthError)
                            {
                                connect = false;
                                throw;
                            }
                            catch (Exception iiex)
                            {
                                if (iiex is WebException && (iiex as WebException).Response != null)
                                {
                                    var response = (iiex as WebException).Response as HttpWebResponse;
                                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                                    {
                                        connect = false;
                                        throw new AuthError(iiex.Message);
                                    }
                                }
                                results.FoldersError++;
                                results.Errors.AppendFormat(singleFileErrorTemplate, HttpUtility.HtmlEncode(sourceFolder), HttpUtility.HtmlEncode(iiex.Message));
                            }
                        }
                    }
                }
                catch (FreeSpaceError)
                {
                    if (results.Files == 0 && results.Folders == 0)
                    {
                        error = results.Errors.Length > 0 ? results.Errors.ToString() : string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceExceeded"), CloudName);
                    }
                }
                catch (Exception iex)
                {
                    // A 401 WebException only clears connect and is not logged. An AuthError
                    // clears connect but is still logged. Any other exception is logged. In every
                    // case the exception text becomes the returned "message".
                    bool logException = true;

                    if (iex is WebException)
                    {
                        var response = (iex as WebException).Response as HttpWebResponse;
                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            connect = false;
                            logException = false;
                        }
                    }
                    else if (iex is AuthError)
                    {
                        connect = false;
                    }

                    if (logException)
                        ErrorLog.Add(iex);
                    error = iex.Message;
                }

                // Per-item failures go to "errors", not to error, so they do not block success by
                // themselves. For example, 3 uploaded and 1 rejected gives success true, while 0
                // uploaded and 2 rejected gives false. When every selected item was filtered out
                // silently, all counts are zero and success is still true.
                return new JObject(
                     new JProperty("success", (results.Files > 0 || results.Folders > 0 || results.FilesError == 0 && results.FoldersError == 0) && connect && string.IsNullOrEmpty(error)),
                     new JProperty("connect", connect),
                     new JProperty("downloaded", results.Files),
                     new JProperty("rejected", results.FilesError),
                     new JProperty("foldersCreated", results.Folders),
                     new JProperty("foldersRejected", results.FoldersError),
                     new JProperty("message", error ?? string.Empty),
                     new JProperty("errors", results.Errors.ToString()),
                     new JProperty("newTitle", results.NewNames.ToString()));
            }

            #endregion

            #region Upload

            /// <summary>
            /// Despite its name, this saves cloud files onto the server. It reads "wat", the target
            /// virtual "path", "ignorePaths", and "files" and "folders" arrays whose entries carry
            /// "name", "path" and "url" (files also carry "id"). Folders are handled first, so
            /// empty cloud folders also appear on disk.
            /// </summary>
            [DirectMethod, ParseAsJson]
            public JObject Upload(JObject data)
            {
                if (!Utils.IsAllowedOneDriveForBusiness)
                    return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), false);

                // folderProcessed counts folders that exist afterwards, whether newly created or
                // already present. foldersCreated counts only the new ones.
                var folderProcessed = 0;
                var uploaded = 0;
                var rejected = 0;
                var foldersCreated = 0;
                var foldersRejected = 0;
                string message = null;
                string savedFullPath = null;
                bool connect = false;

                AuthenticationResult token = null;
                try
                {
                    token = data["wat"].ToObject<AuthenticationResult>();
                }
                catch
                {

                }
                if (token == null || string.IsNullOrWhiteSpace(token.AccessToken))
                    return jResult(string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName), false);
                connect = true;

                try
                {
                    string savePath = (string)data["path"];
                    savedFullPath = Utils.GetFullPath(savePath, false);
                    var permission = Utils.GetCurrentPermission(savedFullPath);
                    if (permission == null || !permission.Upload)
                        return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"), connect);

                    bool ignorePaths = (bool)data["ignorePaths"];
                    var filesJSON = (JArray)data["files"];
                    var foldersJSON = (JArray)data["folders"];
                    // The site URL comes from the first file's "url", else from the first
                    // folder's, else from a lookup with the token. A single client built from it
                    // serves every item in the request.
                    string personalUrl = ((filesJSON.Count > 0 ? (string)filesJSON[0]["url"] : (foldersJSON.Count > 0 ? (string)foldersJSON[0]["url"] : null)));
                    if (string.IsNullOrWhiteSpace(personalUrl))
                        personalUrl = OneDriveForBusinessOAuthHandler.GetPersonalUrl(token);

                    // The URL is cut at the first "_api/", so an address pointing into the REST
                    // API is reduced to the site root before the client is built.
                    if (personalUrl.IndexOf("_api/") >= 0) personalUrl = personalUrl.Remove(personalUrl.IndexOf("_api/"));
#pragma warning disable 618
                    Office365FileClient o365Client = new Office365FileClient(personalUrl, token);
#pragma warning restore 618

                    foreach (var folder in foldersJSON)
                    {
                        string deleteOnError = null;
                        var name = (string)folder["name"];
                        try
                        {
                            Utils.VerifyFileNameWithException(name);
                            // With ignorePaths, every item lands directly under savePath.
                            // Otherwise its cloud-relative path is recreated below savePath.
                            var rPath = ignorePaths ? "" : (string)folder["path"];
                            // GetSavedFolder creates any missing intermediate folders. It reports
                            // the first one it created, so a failure can remove that new branch
                            // again.
                            var sFolder = GetSavedFolder(savedFullPath, rPath, out deleteOnError);
                            sFolder = IOPath.Combine(sFolder, name);
                            if (!Directory.Exists(sFolder))
                            {
                                Directory.CreateDirectory(sFolder);
                                foldersCreated++;
                            }
                            folderProcessed++;
                        }
                        catch (Exception iex)
                        {
                            // The new branch is deleted recursively. A failing delete is ignored,
                            // so the original error is still the one reported.
                            if (!string.IsNullOrEmpty(deleteOnError))
                            {
                                try { Directory.Delete(deleteOnError, true); }
                                catch { }
                            }
                            foldersRejected++;
                            ErrorLog.Add(iex);
                            // Any entry added to message makes the final success false, even when
                            // other items were saved.
                            message += name + ": " + iex.Message + "<br />";
                        }
                    }

                    foreach (var file in filesJSON)
                    {
                        string deleteOnError = null;
                        var fileName = (string)file["name"];
                        try
                        {
                            Utils.VerifyFileNameWithException(fileName);

                            // The extension rule is checked in upload mode. A rejected file is
                            // counted in filesRejected and the loop moves on without touching
                            // disk.
                            if (!Utils.IsExtensionAllowed(permission, IOPath.GetExtension(fileName), true))
                            {
                                rejected++;
                                message += string.Format(singleFileErrorTemplate, HtmlEncode.HtmlEncode(fileName), Utils.GetRestrictionMessage(permission, true));
                                continue;
                            }

                            var rPath = ignorePaths ? "" : (string)file["path"];
                            var sFolder = GetSavedFolder(savedFullPath, rPath, out deleteOnError);
                            // The final path comes from IOHelper.GetNewPath. fileName is taken
                            // back from it, so logs, modification records and messages use the
                            // name actually written. If a file already sits at that path, the save
                            // is an overwrite: it needs Modify permission and a versioning check.
                            var finalFilePath = IOHelper.GetNewPath(sFolder, fileName, false, false);
                            fileName = IOPath.GetFileName(finalFilePath);
                            bool isModifying = IOFile.Exists(finalFilePath);
                            if (isModifying && !permission.Modify)
                            {
                                rejected++;
                                message += string.Format(singleFileErrorTemplate, HtmlEncode.HtmlEncode(fileName), Utils.LocalizationsManager.GetString("ServerModifyPermissionDenied"));
                                continue;
                            }
                            if (isModifying)
                            {
                                string versionableMessage;
                                // Only the out message is used. A non-empty message means the
                                // existing file must not be replaced, so the item is rejected and
                                // the file is left as it was.
                                Utils.IsVersionable(finalFilePath, out versionableMessage);
                                if (!string.IsNullOrEmpty(versionableMessage))
                                {
                                    rejected++;
                                    message += string.Format(singleFileErrorTemplate, HtmlEncode.HtmlEncode(fileName), HtmlEncode.HtmlEncode(versionableMessage));
                                    continue;
                                }
                            }

                            string fileId = (string)file["id"];
                            // The cloud stream is copied to disk in 64 KiB chunks until Read
                            // returns 0. FileMode.Create truncates an existing file, so every
                            // rejection check has to run before this point. The using blocks close
                            // both streams even when the copy throws.
                            using (var ostream = o365Client.DownloadFile(fileId))
                            using (var istream = new FileStream(finalFilePath, FileMode.Create))
                            {
                                int bytesRead;
                                byte[] buffer = new byte[0x10000]; // 64k buffer
                                while ((bytesRead = ostream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    istream.Write(buffer, 0, bytesRead);
                                }
                            }
                            // The virtual path joins savePath, the cloud-relative path and the
                            // final name. With ignorePaths, rPath is "", so the result is savePath
                            // plus the name.
                            string accessedVirtualPath = Utils.CombineVirtualPaths(savePath, Utils.CombineVirtualPaths(rPath, fileName));
                            if (isModifying)
                            {
                                Log.OnModify(accessedVirtualPath);
                            }
                            else
                            {
                                Log.OnUpload(accessedVirtualPath);
                            }
                            // A failure to record the modification is only logged. The saved file
                            // still counts as uploaded.
                            try
                            {
                                FileModifications.OnCreate(finalFilePath, accessedVirtualPath);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Add(ex);
                            }
                            uploaded++;

                            // Scanning is started after the file is counted, and is told whether
                            // the file was new or replaced.
                            AntivirusScanning.StartOnModifyOrUpload(finalFilePath, isModifying);
                        }
                        catch (Exception iex)
                        {
                            // The disk-full check runs before cleanup. When it returns a message,
                            // the IOException ends the loop, and the outer catch replaces message
                            // with it, so earlier per-file entries are not returned.
                            string diskFullMessage = Utils.DetectDiskFullException(iex, savedFullPath, false);
                            rejected++;
                            if (!string.IsNullOrEmpty(deleteOnError))
                            {
                                try { Directory.Delete(deleteOnError, true); }
                                catch { }
                            }
                            if (diskFullMessage != null)
                                throw new IOException(diskFullMessage);

                            bool logException = true;
                            var iexMessage = HtmlEncode.HtmlEncode(iex.Message);
                            // On a 401, connect is cleared, nothing is logged, and the loop breaks
                            // after recording the message, so the remaining files are not tried.
                            // For other HTTP errors, the response body is read and appended,
                            // HTML-encoded, to the item's message.
                            if (iex is WebException && (iex as WebException).Response != null)
                            {
                                var response = (iex as WebException).Response as HttpWebResponse;
                                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    logException = false;
                                    connect = false;
                                }
                                else if (response != null)
                                {
                                    // try to return JSON from api.
                                    try
                                    {
                                        using (var stream = new StreamReader(response.GetResponseStream()))
                                        {
                                            iexMessage = iexMessage + "<br />" + HttpUtility.HtmlEncode(stream.ReadToEnd());
                                        }
                                    }
                                    catch
                                    { }
                                }
                            }
                            if (logException)
                            {
                                ErrorLog.Add(iex);
                            }
                            message += string.Format(singleFileErrorTemplate, HtmlEncode.HtmlEncode(fileName), iexMessage);
                            if (!connect)
                                break;
                        }
                    }
                }
                catch (Exception iex)
                {
                    // Failures outside the per-item loops, including the disk-full IOException and
                    // request parsing errors, land here and overwrite message with the exception
                    // text.
                    bool logException = true;
                    if (iex is WebException && (iex as WebException).Response != null)
                    {
                        var response = (iex as WebException).Response as HttpWebResponse;
                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            logException = false;
                            connect = false;
                        }
                    }
                    else if (iex is AuthError)
                    {
                        connect = false;
                    }

                    if (logException)
                        ErrorLog.Add(iex);
                    message = iex.Message;
                }

                // Every rejection writes to message, so success requires a clean run. For example,
                // 4 files saved and 1 rejected gives filesSaved 4 but success false. A request
                // with no files and no folders also gives false.
                return new JObject(
                        new JProperty("success", (uploaded > 0 || folderProcessed > 0) && connect && string.IsNullOrEmpty(message)),
                        new JProperty("connect", connect),
                        new JProperty("message", message ?? string.Empty),
                        new JProperty("filesSaved", uploaded),
                        new JProperty("filesRejected", rejected),
                        new JProperty("foldersCreated", foldersCreated),
                        new JProperty("processedFolders", folderProcessed),
                        new JProperty("foldersRejected", foldersRejected));
            }

            #endregion

            #region GetItems

            /// <summary>
            /// Lists the children of the cloud folder "id", only folders by default. The token is
            /// read from "tokenInfo" here rather than "wat". A "data" array is always returned and
            /// stays empty when anything fails.
            /// </summary>
            [DirectMethod, ParseAsJson]
            public JObject GetItems(JObject data)
            {
                JArray result = new JArray();
                string message = null;
                bool connect = false;
#pragma warning disable 618
                AuthenticationResult token = null;
#pragma warning restore 618
                // onlyFolders stays true when "onlyFolders" is missing or cannot be read as a
                // boolean.
                bool onlyFolders = true;
                try
                {
                    token = data["tokenInfo"].ToObject<AuthenticationResult>();
                }
                catch
                {
                    ;
                }
                // Unlike Download and Upload, the token is parsed before the feature check, and
                // failed checks are reported through message rather than early returns. connect
                // becomes true only when both checks pass.
                if (!Utils.IsAllowedOneDriveForBusiness)
                {
                    message = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else if (token == null || string.IsNullOrEmpty(token.AccessToken))
                {
                    message = string.Format(Utils.LocalizationsManager.GetString("CloudAuthEmptyInvalidMessage"), CloudName);
                }
                else
                {
                    connect = true;
                    try
                    {
                        string id = (string)data["id"];
                        string url = (string)data["url"];
                        try
                        {
                            onlyFolders = (bool)data["onlyFolders"];
                        }
                        catch
                        { }
                        if (!string.IsNullOrEmpty(url))
                        {
                            // The URL is cut only when "_api/" appears after position 0. An empty
                            // URL is replaced by the personal URL from the token.
                            var index = url.IndexOf("_api/");
                            if (index > 0)
                                url = url.Remove(index);
                        }
                        else
                        {
                            url = OneDriveForBusinessOAuthHandler.GetPersonalUrl(token);
                        }
#pragma warning disable 618
                        Office365FileClient o365Client = new Office365FileClient(url, token);
#pragma warning restore 618
                        // result is replaced only when the listing succeeds. On an exception, the
                        // initial empty JArray is returned.
                        result = o365Client.GetFileSystemItems(id, onlyFolders);
                    }
                    catch (Exception iex)
                    {
                        // For a WebException with a response, only a 401 clears connect and skips
                        // logging. Other status codes keep connect true and are logged. An
                        // AuthError clears connect but is still logged.
                        bool logException = true;
                        message = iex.Message;

                        if (iex is WebException)
                        {
                            var response = (iex as WebException).Response as HttpWebResponse;
                            if (response != null)
                            {
                                connect = !(response.StatusCode == HttpStatusCode.Unauthorized);
                                logException = connect;
                                try
                                {
                                    using (var stream = new StreamReader(response.GetResponseStream()))
                                    {
                                        message = message + "<br />" + stream.ReadToEnd();
                                    }
                                }
                                catch
                                { }
                            }
                        }
                        else if (iex is AuthError)
                        {
                            connect = false;
                        }

                        if (logException)
                            ErrorLog.Add(iex);
                        message = iex.Message;
                    }
                }

                // success depends only on message: any failed check or exception makes it false.
                // connect is reported separately.
                return new JObject(
                            new JProperty("success", string.IsNullOrEmpty(message)),
                            new JProperty("message", message),
                            new JProperty("data", result),
                            new JProperty("connect", connect));
            }

            #endregion

            #region RefreshToken

            /// <summary>
            /// Exchanges the refresh token from "tokenInfo" for a new AuthenticationResult through
            /// ADAL. It uses the application client ID, key, authority and root URL from the Office
            /// settings. The new token is serialized under "tokenInfo", the same shape GetItems
            /// reads. No connect flag is returned.
            /// </summary>
            [DirectMethod, ParseAsJson]
            public JObject RefreshToken(JObject data)
            {
                string message = null;
                JObject result = null;
                if (!Utils.IsAllowedOneDriveForBusiness)
                {
                    message = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
                }
                else
                {
                    try
                    {
                        AuthenticationResult token = null;
                        try
                        {
                            token = data["tokenInfo"].ToObject<AuthenticationResult>();
                        }
                        catch
                        {
                            ;
                        }
                        var settings = Utils.UserSettings.Office;
                        var authorityUrl = settings.OneDriveForBusinessOAuth2Endpoint.AuthorityUrl;
                        // The false argument turns off ADAL's authority validation for the
                        // configured authority URL.
                        var authContext = new AuthenticationContext(authorityUrl, false);
                        var clientCred = new ClientCredential(settings.OneDriveForBusinessAppClientID.Value, settings.OneDriveForBusinessAppKey.Value);
                        // The token is requested for the configured root URL as its resource, with
                        // the client ID and credential from settings.
                        token = authContext.AcquireTokenByRefreshToken(token.RefreshToken, settings.OneDriveForBusinessAppClientID.Value, clientCred, settings.OneDriveForBusinessRootUrl.Value);
                        result = JObject.FromObject(token);
                    }
                    catch (Exception iex)
                    {
                        // On any failure, tokenInfo is null and the exception is always logged. No
                        // 401 case is exempted here. For a WebException with a response, the
                        // response body is appended to the message.
                        result = null;
                        message = iex.Message;

                        if (iex is WebException)
                        {
                            var response = (iex as WebException).Response as HttpWebResponse;
                            if (response != null)
                            {
                                try
                                {
                                    using (var stream = new StreamReader(response.GetResponseStream()))
                                    {
                                        message = message + "<br />" + stream.ReadToEnd();
                                    }
                                }
                                catch
                                { }
                            }
                        }

                        ErrorLog.Add(iex);
                    }
                }

                return new JObject(
                            new JProperty("success", string.IsNullOrEmpty(message)),
                            new JProperty("message", message ?? string.Empty),
                            new JProperty("tokenInfo", result));
            }

            #endregion

            #endregion

            #region Thirdparty utils


            /// <summary>
            /// Builds the target folder under baseFolder from a cloud-relative path, creating
            /// missing folders one segment at a time. For example, baseFolder "D:\Share" and
            /// relPath with segments a and b, where only a exists, yields "D:\Share\a\b": b is
            /// created, and deleteOnError is that b path. An empty relPath returns the trimmed base
            /// without any check.
            /// </summary>
            string GetSavedFolder(string baseFolder, string relPath, out string deleteOnError)
            {
                deleteOnError = null;
                string folder = baseFolder.TrimEnd(Utils.PhysicalPathSeparatorChars);
                if (string.IsNullOrEmpty(relPath)) return folder;

                var cloudFolders = relPath.Trim(Utils.PhysicalPathSeparatorChars).Split(Utils.PhysicalPathSeparatorChars, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < cloudFolders.Length; i++)
                {
                    folder = folder + IOPath.DirectorySeparatorChar + cloudFolders[i];
                    // Each step is resolved with GetFullPath and must stay below the base followed
                    // by a separator. A ".." segment resolves above the base, so
                    // UnauthorizedAccessException is thrown before anything is created for that
                    // step.
                    if (!IOPath.GetFullPath(folder).StartsWith(IOPath.GetFullPath(baseFolder).TrimEnd(Utils.PhysicalPathSeparatorChars) + IOPath.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                        // Only the outermost newly created folder is recorded. Deleting it
                        // recursively also removes any deeper folders created in the same call.
                        if (string.IsNullOrEmpty(deleteOnError))
                            deleteOnError = folder;
                    }
                }
                return folder;
            }

            /// <summary>
            /// Uploads one server file into the cloud folder parentFolderId and updates the shared
            /// results. A disallowed extension, a hidden attribute or a dot-name returns without
            /// counting anything. A known quota that is too small, or an upload error, counts one
            /// rejected file. A 401 is rethrown as AuthError.
            /// </summary>
            private void InsertFile(FileInfo file, string parentFolderId, Office365FileClient o365Client, string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, ref InsertResults results)
            {
                //extension not allowed
                if (p != null && !Utils.IsExtensionAllowed(p, IOPath.GetExtension(file.Name), false)) return;

                //can't access due to attributes
                if (checkAttr && (file.Attributes & hideFilesAttributes) != 0) return;

                //can't access due name
                if (checkDot && file.Name.TrimStart(new char[] { }).StartsWith(".")) return;

                // A null FreeSpace means no quota is known and the check is skipped. For example,
                // with FreeSpace at 10 MB, a 12 MB file is rejected with both sizes in the message
                // and nothing is uploaded. Later, smaller files are still tried.
                if (results.FreeSpace != null && file.Length > results.FreeSpace)
                {
                    results.FilesError++;
                    results.Errors.AppendFormat(singleFileErrorTemplate, file.Name, string.Format(Utils.LocalizationsManager.GetString("CloudFreeSpaceError"), Utils.SizeRenderer(results.FreeSpace.Value), Utils.SizeRenderer(file.Length), CloudName));
                    return;
                }

                Office365FileSystemItem finfo;
                try
                {
                    finfo = o365Client.UploadFile(parentFolderId, file.FullName, true);

                    // Case is ignored, so a change only in letter case is not reported as a
                    // rename.
                    if (!string.Equals(file.Name, finfo.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        results.NewNames.AppendFormat(newNameTemplate, file.Name, finfo.Name);
                    }
                    results.Files++;
                    // Subtracting from a null FreeSpace keeps it null, so quota tracking stays off
                    // in that case.
                    results.FreeSpace = results.FreeSpace - file.Length;
                    // Logged as a download because the file left the server, even though it went
                    // into the cloud.
                    Log.OnDownload(Utils.CombineVirtualPaths(virtualFolderPath, file.Name));
                }
                catch (Exception iex)
                {
                    // The failure is counted before the error is inspected. On a 401, the count is
                    // already raised when AuthError propagates to Download.
                    results.FilesError++;
                    string iexMessage = HtmlEncode.HtmlEncode(iex.Message);
                    if (iex is WebException && (iex as WebException).Response != null)
                    {
                        var response = (iex as WebException).Response as HttpWebResponse;
                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw new OneDriveForBusinessHandler.AuthError(iex.Message);
                        }
                        else if (response != null)
                        {
                            // try to return JSON from api.
                            try
                            {
                                using (var stream = new StreamReader(response.GetResponseStream()))
                                {
                                    iexMessage = iexMessage + "<br />" + HttpUtility.HtmlEncode(stream.ReadToEnd());
                                }
                            }
                            catch
                            { }
                        }
                    }
                    results.Errors.AppendFormat(singleFileErrorTemplate, HtmlEncode.HtmlEncode(file.Name), iexMessage);
                }
            }

            /// <summary>
            /// Creates the matching folder in the cloud under parentFolderId and then walks its
            /// contents with the new folder's id as parent. It filters hidden, dot-named and,
            /// unless allowed, versions folders silently. If creation fails, the folder's whole
            /// subtree is skipped and counted as one folder error.
            /// </summary>
            private void InsertFolder(DirectoryInfo folder, string parentFolderId, Office365FileClient o365Client, string virtualFolderPath, bool checkAttr, FileAttributes hideFilesAttributes, bool checkDot, Permission p, bool showVersionFolders, ref InsertResults results)
            {
                //can't access due to attributes
                if (checkAttr && (folder.Attributes & hideFilesAttributes) != 0) return;

                //can't access due name
                if (checkDot && folder.Name.TrimStart(new char[] { }).StartsWith(".")) return;

                //can't show versions folders
                if (!showVersionFolders && string.Equals(folder.Name, FileVersions.VersionsDirName, StringComparison.OrdinalIgnoreCase)) return;

                Office365FileSystemItem finfo = null;
                try
                {
                    finfo = o365Client.CreateFolder(parentFolderId, folder.Name);
                    if (!string.Equals(folder.Name, finfo.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        results.NewNames.AppendFormat(newNameTemplate, folder.Name, finfo.Name);
                    }
                    results.Folders++;
                }
                catch (Exception iex)
                {
                    string iexMessage = HtmlEncode.HtmlEncode(iex.Message);
                    if (iex is WebException && (iex as WebException).Response != null)
                    {
                        var response = (iex as WebException).Response as HttpWebResponse;
                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw new OneDriveForBusinessHandler.AuthError(iex.Message);
                        }
                        else if (response != null)
                        {
                            // try to return JSON from api.
                            try
                            {
                                using (var stream = new StreamReader(response.GetResponseStream()))
                                {
                                    iexMessage = iexMessage + "<br />" + HttpUtility.HtmlEncode(stream.ReadToEnd());
                                }
                            }
                            catch
                            { }
                        }
                    }
                    results.FoldersError++;
                    results.Errors.AppendFormat(singleFileErrorTemplate, HtmlEncode.HtmlEncode(folder.Name), iexMessage);
                    return;
                }

                var virtualPath = Utils.CombineVirtualPaths(virtualFolderPath, folder.Name);
                // Children are processed in the order GetFileSystemInfos returns them. Each child
                // uses the extended virtual path, so log entries mirror the server layout.
                foreach (var fsInfo in folder.GetFileSystemInfos())
                {
                    if (fsInfo is DirectoryInfo)
                        InsertFolder(fsInfo as DirectoryInfo, finfo.Id, o365Client, virtualPath, checkAttr, hideFilesAttributes, checkDot, p, showVersionFolders, ref results);
                    else if (fsInfo is FileInfo)
                    {
                        InsertFile(fsInfo as FileInfo, finfo.Id, o365Client, virtualPath, checkAttr, hideFilesAttributes, checkDot, p, ref results);
                        // Checked after each file: once the tracked free space reaches zero or
                        // below, FreeSpaceError unwinds the whole recursion up to Download, and
                        // all remaining items are skipped.
                        if (results.FreeSpace != null && results.FreeSpace.Value <= 0)
                            throw new FreeSpaceError();
                    }
                }
            }

            /// <summary>
            /// success requires connect and an empty message. A permission-denied or auth-invalid
            /// answer built with connect false therefore always carries success false.
            /// </summary>
            private JObject jResult(string message, bool connect)
            {
                return new JObject(
                         new JProperty("success", connect && string.IsNullOrEmpty(message)),
                         new JProperty("connect", connect),
                         new JProperty("message", message ?? string.Empty));
            }

            private JObject NoConnectionResult()
            {
                return jResult(Utils.LocalizationsManager.GetString(Utils.UserSettings.Office.UseNewSkyDriveAPI.Value ? 
                    "AuthenticateOAuthSkyDriveMessageShort" : "AuthenticateSkyDriveMessage"), false);
            }

            private JObject jResult(string message) { return jResult(message, true); }
            private JObject jResult() { return jResult(null); }
            /// <summary>
            /// Raised when the cloud answers 401. Download's handlers turn it into connect false
            /// and stop the transfer.
            /// </summary>
            internal sealed class AuthError : Exception
            {
                public AuthError() : base() { }
                public AuthError(string message) : base(message) { }
            }
            /// <summary>
            /// Thrown by InsertFolder when the tracked quota is used up. Download catches it and
            /// reports the counts gathered so far.
            /// </summary>
            internal sealed class FreeSpaceError : Exception
            {
                public FreeSpaceError() : base() { }
            }
           #endregion 
        }
}
