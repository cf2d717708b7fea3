/*
 * Fetches a file from a URL given by the client and saves it into a server folder, as an
 * Ext.Direct action. Upload checks the feature switch and the Upload permission, then opens the
 * remote response. It takes the file name from the request, the Content-Disposition header or the
 * URL, copies the body to disk, and records it through Utils.AddUserUploadFile and Log. Every
 * outcome is returned through jResult, whose success flag is true only when no message is set.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ext.Direct;
using System.Web.SessionState;

namespace HttpCommander
{
    [DirectAction("UploadFromURL")]
    public class UploadFromURLHandler : DirectHandler, IRequiresSessionState
    {
        #region Overrides

        public override string ProviderName
        {
            get
            {
                return "HttpCommander.Remote.UploadFromURLHandler";
            }
        }

        public override string Namespace
        {
            get
            {
                return "HttpCommander";
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The client's argument is parsed into a JObject with "name", "path" and "url".
        /// </summary>
        [ParseAsJson]
        [DirectMethod]
        public JObject Upload(JObject data)
        {
            if (!Utils.UserSettings.EnableFromUrlUploader)
                return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));

            string error = null;
            string file = string.Empty;
            // An empty or absent name means the name is taken from the response or the URL further
            // on.
            string name = (string)data["name"] ?? string.Empty;
            string relativePath = (string)data["path"];
            // The client's relative folder is turned into a full path, and the permission checked
            // here is the one for that folder.
            string path = Utils.GetFullPath(relativePath);
            Permission permission = Utils.GetCurrentPermission(path);

            if (!permission.Upload)
                return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));

            string webPath = (string)data["url"];

            #region Prepare request

            WebRequest request = WebRequest.Create(webPath);
            // -1 turns off both the overall timeout and the read/write timeout, so a slow source
            // can hold the request open indefinitely.
            request.Timeout = -1;
            if (request is HttpWebRequest)
                ((HttpWebRequest)request).ReadWriteTimeout = -1;
            else if (request is FtpWebRequest)
                ((FtpWebRequest)request).ReadWriteTimeout = -1;

            #endregion

            #region Get response

            WebResponse response = null;
            Stream responseStream = null;
            FileStream destinationStream = null;

            try
            {
                response = request.GetResponse();
                bool success = false;
                string responseMessage = string.Empty;
                // FTP responses count as success without a status check, and HTTP responses only
                // when the status is 200. Any other response type fails with the localized
                // "unknown response" text.
                if (response is FtpWebResponse)
                {
                    // Success.
                    success = true;
                }
                else if(response is HttpWebResponse)
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    success = (httpResponse.StatusCode == HttpStatusCode.OK);
                    responseMessage = httpResponse.StatusDescription;
                }
                else
                    responseMessage = Utils.LocalizationsManager.GetString("UploadFromUrlUnknownResponse");

                // Check status.
                if (!success)
                    return jResult(responseMessage);
            
                #region Get file name

                if (string.IsNullOrEmpty(name))
                {
                    // Example: the header 'attachment; filename="report.pdf"' splits on ';' and
                    // '=' into "filename" and "report.pdf" once spaces and quotes are trimmed. A
                    // part whose value itself holds '=' splits into three and is skipped.
                    string contentDisposition = response.Headers["Content-Disposition"];
                    if (!string.IsNullOrEmpty(contentDisposition))
                    {
                        char[] trimCharacters = new char[] { ' ', '"' };
                        string[] args = contentDisposition.Split(';');
                        foreach (string arg in args)
                        {
                            string[] keyValue = arg.Split('=');
                            if (keyValue.Length == 2 &&
                                keyValue[0].Trim(trimCharacters).Equals("filename", StringComparison.InvariantCultureIgnoreCase))
                            {
                                name = keyValue[1].Trim(trimCharacters);
                                break;
                            }
                        }
                    }

                    // Attempt get the filename from url
                    if (string.IsNullOrEmpty(name))
                    {
                        // Trim query string values and ending slashes.
                        webPath = HttpUtility.UrlDecode(webPath).TrimEnd('/');
                        // Example: "…/dir/file.zip?x=1" gives "file.zip?x=1", and the split on '?'
                        // leaves "file.zip". For "…/dir/?id=5" the segment starts with '?', so the
                        // segment before it is used and the name becomes "dir".
                        int lastSlashIndex = webPath.LastIndexOf('/');
                        if (lastSlashIndex > -1)
                        {
                            name = webPath.Substring(lastSlashIndex + 1);

                            // Try to correct the url if is ugly...
                            if (name.StartsWith("?"))
                            {
                                webPath = webPath.Remove(lastSlashIndex);
                                lastSlashIndex = webPath.LastIndexOf('/');
                                name = webPath.Substring(lastSlashIndex + 1);
                            }
                            else
                                name = name.Split('?')[0];
                        }
                    }
                }

                // GetFileName keeps only the last path segment, so a given name like "sub/x.txt"
                // is saved as "x.txt" directly in the target folder.
                name = Path.GetFileName(name);
                if (string.IsNullOrEmpty(name))
                    return jResult(Utils.LocalizationsManager.GetString("UploadFromUrlEmptyFileName"));

                string pathTarget = Path.Combine(path, name);
                // Replacing an existing file also needs Modify. The flag later chooses between the
                // modify and upload log entries.
                bool fileExists = File.Exists(pathTarget);
                if (fileExists && !permission.Modify)
                    return jResult(Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                
                #endregion

                #region Download file

                responseStream = response.GetResponseStream();
                // File.Create truncates a file already at the target path, so the copy replaces
                // its content.
                destinationStream = File.Create(pathTarget);

                if (destinationStream != null)
                {
                    // The body is copied in 1,024,000-byte chunks until Read returns 0. The last
                    // Write of zero bytes adds nothing.
                    int chunkSize = 1024000;
                    int readed = 0;
                    byte[] buffer = new byte[chunkSize];

                    do
                    {
                        readed = responseStream.Read(buffer, 0, chunkSize);
                        destinationStream.Write(buffer, 0, readed);
                    }
                    while (readed > 0);

                    // The logged path joins the client's relative folder and the final name with
                    // '/'.
                    string actionFile = relativePath + "/" + name;
                    Utils.AddUserUploadFile(actionFile, fileExists);

                    // Log operation
                    if (fileExists)
                        Log.OnModify(actionFile);
                    else
                        Log.OnUpload(actionFile);
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any failure, including one part-way through the copy, is logged. Its message
                // becomes the result's message, so success is false.
                Utils.LogError(ex);

                // Set the error
                error = ex.Message;
            }
            finally
            {
                #region Clean

                // The finally block also runs for the early returns inside the try, so whatever
                // was opened is closed on those paths too: the destination file first, then the
                // response stream, then the response.
                if (destinationStream != null)
                    destinationStream.Close();

                if (responseStream != null)
                    responseStream.Close();

                if (response != null)
                    response.Close();

                #endregion
            }

            #endregion

            // With no error this reports success along with the name used. After an error the name
            // is whatever had been derived when the failure happened.
            return jResult(error, name);
        }

        #endregion

        #region Support methods

        /// <summary>
        /// Success is derived from the message alone: null or empty means success. Null message and
        /// file values are sent as empty strings.
        /// </summary>
        private JObject jResult(string msg, string file)
        {
            return new JObject(
                new JProperty("success", string.IsNullOrEmpty(msg)),
                new JProperty("message", msg ?? string.Empty),
                new JProperty("file", file ?? string.Empty)
            );
        }

        private JObject jResult(string msg)
        {
            return jResult(msg, null);
        }

        #endregion
    }
}
