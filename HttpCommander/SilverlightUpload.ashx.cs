/*
 * Receives a file in chunks over successive requests and assembles it in an upload folder. Each
 * chunk is addressed by FileId, FileName and Tag (the target folder) in the query string. The
 * first request for a FileId checks whether the temp folder accepts create and append writes;
 * later chunks then go either there or straight into the target folder. A QuerySize request
 * returns the partial file's length so the client can resume, and the Complete chunk moves the
 * partial file into place. Error replies begin with "$"; progress replies do not.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace HttpCommander
{
    public class SilverlightUpload : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // Refused before anything is parsed or written when this uploader is turned off in
            // settings.
            if (!Utils.UserSettings.EnableSilverlightUploader)
            {
                context.Response.Clear();
                context.Response.Write("$" + Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                context.Response.Flush();
                return;
            }
            JObject obj = new JObject();
            string fileName = context.Request.QueryString["FileName"];
            string fileId = context.Request.QueryString["FileId"];
            string comment = context.Request.QueryString["Comment"];
            string path = context.Request.QueryString["Tag"];

            // The decoded name is joined to FileId below, so it must be the plain name, not the
            // encoded one.
            fileName = HttpUtility.UrlDecode(fileName).Replace("..\\", "");

            // A missing Complete counts as true, so a single-request upload is finished at once; a
            // missing QuerySize counts as false and a missing StartByte as 0.
            bool complete = string.IsNullOrEmpty(context.Request.QueryString["Complete"]) || bool.Parse(context.Request.QueryString["Complete"]);
            bool querySize = !string.IsNullOrEmpty(context.Request.QueryString["QuerySize"]) && bool.Parse(context.Request.QueryString["QuerySize"]);
            long startByte = string.IsNullOrEmpty(context.Request.QueryString["StartByte"]) ? 0 : long.Parse(context.Request.QueryString["StartByte"]);
            String tempDirectory = Utils.UserSettings.SilverlightUploaderTempFolder;
            if (string.IsNullOrEmpty(tempDirectory))
            {

                try
                {
                    tempDirectory = Path.GetTempPath();
                }
                catch { }
            }

            bool useFastStorage;
            // The lock covers the whole lookup-and-probe block, so two chunks of one new FileId
            // cannot both run the probe.
            lock (uploadFilesIds)
            if (!uploadFilesIds.TryGetValue(fileId, out useFastStorage))
            {
                // Set to false before the probe, so a probe that throws leaves this FileId writing
                // into the target folder on its later chunks.
                uploadFilesIds[fileId] = false;
                if (!string.IsNullOrEmpty(tempDirectory))
                {
                    FileStream tempFs = null;
                    try
                    {
                        if (!Directory.Exists(tempDirectory))
                            Directory.CreateDirectory(tempDirectory);
                        // The probe creates a file, appends a byte, and deletes it; only when all
                        // of that succeeds does the temp folder take the chunks.
                        String tempPath = Path.Combine(tempDirectory, Guid.NewGuid().ToString() + ".test");
                        tempFs = File.Create(tempPath);
                        tempFs.WriteByte(0x32);
                        tempFs.Close();
                        tempFs = File.Open(tempPath, FileMode.Append);
                        tempFs.WriteByte(0x32);
                        tempFs.Close();
                        uploadFilesIds[fileId] = useFastStorage = true;
                        File.Delete(tempPath);
                    }
                    finally
                    {
                        if (tempFs != null)
                            tempFs.Close();
                    }
                }
            }

            String finalUploadDirectory = Utils.GetFullPath(path);
            String dstDirectory = useFastStorage ? tempDirectory : finalUploadDirectory;
            // FileId is prefixed so parallel uploads of one name do not share a partial file, e.g.
            // FileId "abc" and "a.txt" give "abca.txt" while the final path stays "a.txt".
            String dstPath = Path.Combine(dstDirectory, fileId + fileName);
            String finalPath = Path.Combine(finalUploadDirectory, fileName);
            // Both paths are resolved and checked, so a name or Tag holding ".." or a rooted path
            // cannot land outside its folder.
            if (!IsWithinDirectory(dstDirectory, dstPath) || !IsWithinDirectory(finalUploadDirectory, finalPath))
            {
                context.Response.Clear();
                context.Response.Write("$" + Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                context.Response.Flush();
                return;
            }
            bool success = true;
            if (querySize)
            {
                if (!Directory.Exists(finalUploadDirectory))
                {
                    context.Response.Write(Utils.LocalizationsManager.GetString("ServerUploadPathNotFound"));
                    context.Response.Flush();
                    return;
                }
                // Reports how many bytes of the partial file already exist, or 0, so the client
                // can pick its next StartByte.
                FileInfo fi = new FileInfo(dstPath);
                if (!fi.Exists)
                    context.Response.Write("0");
                else
                    context.Response.Write(fi.Length);
                context.Response.Flush();
                return;
            }
            Permission p = Utils.GetCurrentPermission(finalUploadDirectory);
            if (!p.Upload)
            {
                context.Response.Clear();
                context.Response.Write("$" + Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                context.Response.Flush();
                success = false;
                return;
            }

            if (!Utils.IsExtensionAllowed(p, Path.GetExtension(fileName), true))
            {
                context.Response.Clear();
                context.Response.Write("$" + Utils.GetRestrictionMessage(p));
                context.Response.Flush();
                success = false;
                return;
            }
            // Checked before any chunk is written; an existing target needs Modify rights and
            // decides below whether this counts as a modify or a new upload.
            bool fileExists = File.Exists(finalPath);

            if (fileExists && !p.Modify)
            {
                context.Response.Clear();
                context.Response.Write("$" + Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
                context.Response.Flush();
                success = false;
                return;
            }

            FileStream fs = null;

            try
            {
                // Appends only when resuming and the partial file is there; otherwise the file is
                // created anew, which also truncates an old partial file at the same path.
                if ((startByte > 0) && File.Exists(dstPath))
                {
                    fs = File.Open(dstPath, FileMode.Append);
                    SaveFile(context.Request.InputStream, fs);
                    context.Response.Write(string.Format("{0} {1}",Utils.LocalizationsManager.GetString("ServerUploadWriteChunk"), startByte));
                    fs.Close();
                }
                else
                {
                    fs = File.Create(dstPath);
                    SaveFile(context.Request.InputStream, fs);
                    context.Response.Write(Utils.LocalizationsManager.GetString("ServerUploadCreatingFile"));
                    fs.Close();
                }

                if (complete)
                {
                    // Removing the entry lets a later upload reusing this FileId run the probe
                    // again.
                    lock (uploadFilesIds)
                        uploadFilesIds.Remove(fileId);
                    context.Response.Clear();
                    context.Response.Write(Utils.LocalizationsManager.GetString("ServerUploadFileUploaded"));
                    if (!success)
                        File.Delete(dstPath);
                    // An existing target is deleted first because File.Move does not overwrite.
                    if (fileExists)
                        File.Delete(finalPath);
                    File.Move(dstPath, finalPath);

                    // The logged path is relative to the upload root and uses forward slashes.
                    String relativeFilePath = Path.Combine(path.Replace('\\', '/'), fileName);
                    Utils.AddUserUploadFile(relativeFilePath, fileExists);
                    if (fileExists)
                        Log.OnModify(relativeFilePath);
                    else
                        Log.OnUpload(relativeFilePath);
                }
                context.Response.Flush();
            }
            catch (Exception ex)
            {
                // Any I/O failure is logged and reported as a write error; the finally below
                // closes a stream left open by the failure.
                Utils.LogError(ex);
                context.Response.Clear();
                context.Response.Write(Utils.LocalizationsManager.GetString("ServerUploadWriteError"));
                context.Response.Flush();
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        /// <summary>
        /// Shared by all requests, keyed case-insensitively by FileId; true means that upload's
        /// chunks are written to the temp folder.
        /// </summary>
        static Dictionary<string, bool> uploadFilesIds = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public bool IsReusable
        {
            get
            {
                // Each request gets a new instance; per-upload state lives only in the static
                // dictionary.
                return false;
            }
        }

        private static bool IsWithinDirectory(string baseDirectory, string filePath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(filePath);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the request body in 4096-byte blocks until Read returns 0, writing only the bytes
        /// each read returned.
        /// </summary>
        void SaveFile(Stream stream, FileStream fs) {
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                fs.Write(buffer, 0, bytesRead);
            }
        }
    }
}
