/*
 * Serves requests for files registered in AnonymFileCollection, looked up by the "file" query
 * value, and picks its action from the other query values. With no extra value it streams the file
 * as a download. A "pixlr" value either sends the image out for editing or saves a posted image
 * into the same folder. A "zoho" value either writes an edit form for the document or overwrites
 * the file with posted content. The editor branches first need their UserSettings switch, each
 * action checks the entry's UserPermission flags, and a missing key, an unknown key or an
 * unrecognized Pixlr command ends in a 404.
 */
using System;
using System.IO;
using System.Web;
using Sphorium.WebDAV.Server.Logic;
using Sphorium.WebDAV.Server.Framework;

namespace HttpCommander
{
    public class AnonymousDownload : IHttpHandler
    {
        /// <summary>
        /// "pixlr" is tested before "zoho", so a request that carries both values is handled as a
        /// Pixlr request.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (!string.IsNullOrEmpty(context.Request.QueryString["file"]))
            {
                string file = context.Request.QueryString["file"].ToString();

                // GetFile gives null for a key it does not hold, and that request falls through to
                // the 404 at the end.
                var anonymFile = AnonymFileCollection.Instance.GetFile(file);

                if (anonymFile != null)
                {

                    // Get content type.
                    string contentType;

                    // Check if pixlr action.
                    if (!string.IsNullOrEmpty(context.Request.QueryString["pixlr"]))
                    {
                        // Check config if pixlr is enabled.
                        if (!Utils.UserSettings.EnablePixlrEditor)
                        {
                            HttpResponseHelper.Abort(context.Response, 403);
                            return;
                        }

                        // The command is lowercased, so "EDIT" and "edit" both match. The Zoho
                        // command below is not lowercased, so its match is case-sensitive.
                        string command = context.Request.QueryString["pixlr"].ToLower();
                        // A command other than "edit" or "save" matches no case, leaves the switch
                        // and ends at the final 404.
                        switch (command)
                        {
                            // Send the image to Pixlr.
                            case "edit":
                                // Sending the image to the editor needs both Download and Modify,
                                // because the editor's result comes back through the "save" case.
                                if (anonymFile.UserPermission.Download && anonymFile.UserPermission.Modify)
                                {
                                    // Unlike the plain download, the content type here comes from
                                    // the file extension rather than a forced binary type.
                                    contentType = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(Path.GetExtension(anonymFile.FilePath));
                                    Download.DownloadFile(context, anonymFile.FilePath, contentType);
                                }
                                else
                                    HttpResponseHelper.Abort(context.Response, 403);
                                return;

                            case "save":
                                // The editor's form gives the base name ("title") and the
                                // extension ("type") of the image to save. If either is missing,
                                // the request is answered with 400.
                                string formTitle = context.Request.Form["title"];
                                string formType = context.Request.Form["type"];

                                if (string.IsNullOrEmpty(formTitle) || string.IsNullOrEmpty(formType))
                                {
                                    HttpResponseHelper.Abort(context.Response, 400);
                                    return;
                                }

                                // The saved image goes into the directory of the registered file
                                // under the posted name, not over the registered file.
                                string path = Path.GetDirectoryName(anonymFile.FilePath);
                                // The permission is captured before the entry may be removed
                                // below, so the checks that follow still have it.
                                Permission permission = anonymFile.UserPermission;
                                // When the registered file's name without extension is a GUID, its
                                // anonymous entry is removed here. This happens before the
                                // permission, upload and write steps, so the entry is gone
                                // whatever those steps decide.
                                if (Utils.IsGUID(Path.GetFileNameWithoutExtension(anonymFile.FilePath)))
                                    AnonymFileCollection.Instance.DeleteFile(anonymFile.Key);
                                
                                // If can't upload or extension not allowed
                                if (!permission.Create || !Utils.IsExtensionAllowed(permission, formType, true))
                                {
                                    HttpResponseHelper.Abort(context.Response, 403);
                                    return;
                                }

                                // Any exception raised while reading the posted files is
                                // swallowed, and the request is then treated like one with no
                                // "image" file.
                                HttpPostedFile filePosted = null;
                                try
                                {
                                    filePosted = context.Request.Files["image"];
                                }
                                catch { }
                                if (filePosted == null)
                                {
                                    // A missing upload ends through the helper's abort without an
                                    // explicit status code.
                                    HttpResponseHelper.Abort(context.Response);
                                    return;
                                }

                                FileInfo fi = null;
                                try
                                {
                                    // Example: title "photo" and type "png" give "photo.png", and
                                    // GetFileName returns the same string. A title like "../x"
                                    // gives "../x.png", whose file name is "x.png", so the
                                    // mismatch throws and the request gets a 404. Any exception
                                    // from building the path also lands in the 404.
                                    string fileName = formTitle + "." + formType;
                                    if (Path.GetFileName(fileName) != fileName)
                                        throw new ArgumentException();
                                    fi = new FileInfo(Path.Combine(path, fileName));
                                }
                                catch
                                {
                                    HttpResponseHelper.Abort(context.Response, 404);
                                    return;
                                }

                                FileStream outputStream = null;
                                try
                                {
                                    // FileInfo.Create creates the file or truncates an existing
                                    // one of the same name, so a save with a repeated title
                                    // replaces the earlier image.
                                    outputStream = fi.Create();
                                    // The upload is copied in 1,024,000-byte chunks. The last Read
                                    // returns 0, the Write of zero bytes adds nothing, and the
                                    // loop ends. If reading or writing fails, the request gets a
                                    // 403, and the part already written stays on disk.
                                    int chunkSize = 1024000;
                                    int readed = 0;
                                    byte[] buffer = new byte[chunkSize];
                                    do
                                    {
                                        readed = filePosted.InputStream.Read(buffer, 0, chunkSize);
                                        outputStream.Write(buffer, 0, readed);
                                    } while (readed > 0);
                                }
                                catch
                                {
                                    HttpResponseHelper.Abort(context.Response, 403);
                                    return;
                                }
                                finally
                                {
                                    // The finally block runs even after the return in the catch,
                                    // so the output file is closed on both paths.
                                    if (outputStream != null)
                                        outputStream.Close();
                                }

                                // The localizer is taken from Utils first, then from the global
                                // cache entry of the identity that owns the anonymous file, and
                                // failing both, the built-in English text is used.
                                LocalizationManager localizationManager = Utils.LocalizationsManager;

                                // Check if the localization manager is null
                                if (localizationManager == null)
                                {
                                    // Get the current chache item
                                    GlobalCacheItem globalCacheItem = GlobalCache.Instance.GetCacheItem(anonymFile.UserPermission.IdentityName);

                                    // If the cache reference is not null
                                    if (globalCacheItem != null)
                                    {
                                        // Set the localization manager
                                        localizationManager = globalCacheItem.LocalizationManager;
                                    }
                                }

                                // Set the text for the success message and the close message
                                string successMessage = HttpUtility.HtmlEncode(string.Format(localizationManager != null ? localizationManager.GetString("PixlrSaveImageSuccessMessage") : "The image \"{0}\" was successfully saved", fi.Name));
                                // Both messages are HTML-encoded before they are placed into the
                                // markup below. The success text formats the saved file's name
                                // into its {0}.
                                string closeMessage = HttpUtility.HtmlEncode(localizationManager != null ? localizationManager.GetString("LogoutCloseWindow") : "Close the window");
                                // On load, the page asks its opener to refresh its file list if
                                // that function exists, then tries to close itself. Each step sits
                                // in its own try, so a failure in one does not stop the other. The
                                // link gives a manual way to close the window.
                                context.Response.Write("<html><head><title>Pixlr editor</title></head><body onload='try { if(opener && opener.refreshFileList) opener.refreshFileList(); } catch(e) { } try {self.close();} catch(e) { }'>" +
                                    "<div>" + successMessage + "</div>" +
                                    "<br />" +
                                    "<a href='#' onclick='try {self.close();} catch(e) { }'>" + closeMessage + "</a>" +
                                    "</body></html>");
                                return;
                        }
                    }

                    // Check if zoho action.
                    else if (!string.IsNullOrEmpty(context.Request.QueryString["zoho"]))
                    {
                        // Zoho actions are refused as a whole unless the editor is switched on in
                        // the user settings.
                        if (!Utils.UserSettings.EnableZohoDocumentsEditor)
                        {
                            HttpResponseHelper.Abort(context.Response, 403);
                            return;
                        }

                        // The extension is checked before the command is read, so an unsupported
                        // format is rejected whatever command was sent.
                        string extension = Path.GetExtension(anonymFile.FilePath);
                        if (!ZohoUtils.IsZohoSupportedFormat(extension))
                        {
                            // The localizer is found with the same Utils, then global cache, then
                            // built-in text fallback as in the Pixlr save.
                            LocalizationManager localizationManager = Utils.LocalizationsManager;

                            // Check if the localization manager is null
                            if (localizationManager == null)
                            {
                                // Get the current chache item
                                GlobalCacheItem globalCacheItem = GlobalCache.Instance.GetCacheItem(anonymFile.UserPermission.IdentityName);

                                // If the cache reference is not null
                                if (globalCacheItem != null)
                                {
                                    // Set the localization manager
                                    localizationManager = globalCacheItem.LocalizationManager;
                                }
                            }

                            // The localized or built-in format string gets an anchor to the list
                            // of supported formats as its {0}, and that markup is sent through the
                            // helper's abort.
                            HttpResponseHelper.Abort(context.Response, string.Format(localizationManager != null ? localizationManager.GetString("ZohoNotSupportedFormatMessage") : "The extension is not supported by Zoho. See {0}.", "<a href='http://zohoviewer.wiki.zoho.com/Supported-Files.html' target='_self'>'Zoho supported files'</a>"));
                            return;
                        }

                        string command = context.Request.QueryString["zoho"].ToString();
                        switch (command)
                        {
                            // Redirect to Zoho API.
                            case "post":
                                // Opening the document in the editor needs only Download. Saving
                                // checks Modify separately.
                                if (anonymFile.UserPermission.Download)
                                {
                                    // The callback URL is rebuilt from this request without the
                                    // "zoho" value. Example: "…/handler?file=abc&zoho=post"
                                    // becomes "…/handler?file=abc", and saveUrl becomes
                                    // "…/handler?file=abc&zoho=save". Values are appended as the
                                    // query parser decoded them, without re-encoding.
                                    string callbackUrl = context.Request.Url.AbsoluteUri;
                                    // The request reached this point with "file" and "zoho" in its
                                    // query, so '?' is present and IndexOf does not return -1.
                                    callbackUrl = callbackUrl.Remove(callbackUrl.IndexOf('?'));
                                    System.Collections.Specialized.NameValueCollection queryStringValues = new System.Collections.Specialized.NameValueCollection(context.Request.QueryString);
                                    queryStringValues.Remove("zoho");
                                    string argumentsString = "";
                                    foreach (string key in queryStringValues.AllKeys)
                                        argumentsString += key + "=" + queryStringValues.Get(key) + "&";
                                    // The trailing '&' left by the loop is cut off before the
                                    // query is attached.
                                    if (argumentsString.Length > 0)
                                        callbackUrl += "?" + argumentsString.Remove(argumentsString.Length - 1);
                                    // The callback is switched to the http scheme.
                                    callbackUrl = callbackUrl.Replace("https:", "http:");
                                    // Appending "&zoho=save" relies on the callback already having
                                    // a query, which the "file" value guarantees.
                                    string saveUrl = callbackUrl + "&zoho=save";

                                    ZohoUtils.WriteZohoEditPostHtml(context.Response, callbackUrl, anonymFile, saveUrl);
                                }
                                else
                                    HttpResponseHelper.Abort(context.Response, 403);
                                return;

                            case "save":
                                // The save callback needs Modify and writes over the registered
                                // file itself, unlike the Pixlr save, which writes a new file
                                // beside it.
                                if (!anonymFile.UserPermission.Modify)
                                {
                                    HttpResponseHelper.Abort(context.Response, 403);
                                    return;
                                }

                                // The posted content is read from the "content" file field. Any
                                // exception here counts as no file.
                                HttpPostedFile filePosted = null;
                                try
                                {
                                    filePosted = context.Request.Files["content"];
                                }
                                catch { }
                                if (filePosted == null)
                                {
                                    HttpResponseHelper.Abort(context.Response);
                                    return;
                                }

                                FileInfo fi = null;
                                try
                                {
                                    fi = new FileInfo(anonymFile.FilePath);
                                }
                                catch
                                {
                                    HttpResponseHelper.Abort(context.Response, 404);
                                    return;
                                }

                                FileStream outputStream = null;
                                try
                                {
                                    // The existing file is truncated and refilled with the same
                                    // chunked copy as in the Pixlr save. A failure part-way leaves
                                    // what was written so far and answers 403.
                                    outputStream = fi.Create();
                                    int chunkSize = 1024000;
                                    int readed = 0;
                                    byte[] buffer = new byte[chunkSize];
                                    do
                                    {
                                        readed = filePosted.InputStream.Read(buffer, 0, chunkSize);
                                        outputStream.Write(buffer, 0, readed);
                                    } while (readed > 0);
                                }
                                catch
                                {
                                    HttpResponseHelper.Abort(context.Response, 403);
                                    return;
                                }
                                finally
                                {
                                    if (outputStream != null)
                                        outputStream.Close();
                                }

                                // A successful save is reported through the helper's abort with
                                // status 200.
                                HttpResponseHelper.Abort(context.Response, 200);
                                return;

                            // A command other than "post" or "save" ends through the helper's
                            // default abort.
                            default:
                                HttpResponseHelper.Abort(context.Response);
                                return;
                        }
                    }

                    // No action. Download.
                    else
                    {
                        // The plain download needs Download and always sends the file as
                        // application/octet-stream. Response.End stops further output once the
                        // file has been sent.
                        if (anonymFile.UserPermission.Download)
                        {
                            contentType = "application/octet-stream";
                            Download.DownloadFile(context, anonymFile.FilePath, contentType);
                            context.Response.End();
                        }
                        else
                            HttpResponseHelper.Abort(context.Response, 403);

                        return;
                    }
                }
            }
            // This is reached when the "file" value is empty, when no entry matches the key, or
            // when the Pixlr command is unrecognized.
            HttpResponseHelper.Abort(context.Response, 404);
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
