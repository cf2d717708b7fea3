/*
 * Takes a multipart upload from a Java applet and writes each posted file under the folder named
 * by the form field path, answering with JSON fields success, msg, filesSaved and filesRejected.
 * The request is refused when the uploader is disabled or the folder lacks Upload permission. Each
 * file name is cut to its last segment and stripped of invalid characters, and an optional client
 * subfolder from SelectedPath_i is cleaned the same way. Files with a disallowed extension, or
 * that would overwrite without Modify permission, count as rejected. SaveToFolder creates folders,
 * saves and records the upload as new or modified.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

namespace HttpCommander
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    /// <summary>
    /// IRequiresSessionState makes ASP.NET load session state for the request before ProcessRequest
    /// runs.
    /// </summary>
    public class JavaUpload : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            if (!Utils.UserSettings.EnableJavaUploader)
            {
                context.Response.Write(new JObject(
                    new JProperty("success", false),
                    new JProperty("msg", Utils.LocalizationsManager.GetString("ServerPermissionDenied")),
                    new JProperty("filesSaved", 0),
                    new JProperty("filesRejected", 0)
                    ));
                context.Response.End();
                return;
            }

            string path = context.Request.Form["path"];

            // A missing path ends the response with an empty body instead of JSON.
            if (String.IsNullOrEmpty(path))
            {
                context.Response.End();
                return;
            }

            string savePath;
            if (!String.IsNullOrEmpty(path))
                savePath = Utils.GetFullPath(path);
            else
                savePath = context.Server.MapPath(String.Empty);

            int uploadedFiles = 0;
            int rejectedFiles = 0;
            string exception = null;

            Permission permission = Utils.GetCurrentPermission(savePath);

            if (permission.Upload == false)
            {
                context.Response.Write(new JObject(
                    new JProperty("success", false),
                    new JProperty("msg", Utils.LocalizationsManager.GetString("ServerPermissionDenied"))
                    ));
                context.Response.End();
                return;
            }

            // Each file has its own try block: an exception is logged, only the message of the
            // last failing file is kept, and the loop goes on with the next file.
            for (int i = 0; i < context.Request.Files.Count; i++)
            {
                try
                {
                    HttpPostedFile uploadedFile = context.Request.Files[i];

                    string subDirList = string.Empty;

                    // A non-empty ignorePaths value drops subfolders, so every file lands directly
                    // in savePath. A SelectedPath value with no slash or backslash is only a file
                    // name and yields no subfolder.
                    if (String.IsNullOrEmpty(context.Request.Form["ignorePaths"]))
                    {
                        subDirList = context.Request.Form["SelectedPath_" + i.ToString()];
                        if (subDirList.IndexOf("\\") == -1 && subDirList.IndexOf("/") == -1)
                            subDirList = "";
                    }

                    //Check again the filename... because the applet may be alterated by the user
                    string saveName = GetWinSafeFileName(uploadedFile.FileName);
                    // A name that cleans down to empty is skipped and counted neither as saved nor
                    // as rejected.
                    if ((String.IsNullOrEmpty(saveName) == false))
                    {
                        if (Utils.IsExtensionAllowed(permission, Path.GetExtension(uploadedFile.FileName), true) == false)
                        {
                            rejectedFiles++;
                            continue;
                        }
                        else
                        {
                            // The existence test uses the same subfolder and name that
                            // SaveToFolder writes to, so overwriting needs Modify permission.
                            if (File.Exists(Path.Combine(savePath, Path.Combine(GetSaveSubDir(subDirList), saveName))) == true)
                            {
                                if (permission.Modify == false)
                                {
                                    rejectedFiles++;
                                    continue;
                                }
                            }
                        }

                        SaveToFolder(uploadedFile, savePath, saveName, subDirList, path);
                        uploadedFiles++;
                    }
                }
                catch (Exception err)
                {
                    Utils.LogError(err);
                    exception = err.Message;
                }
            }

            JObject jsonResult;
            // Any recorded exception turns the result into success false with that message, even
            // when other files were saved; the counts are added in both cases.
            if (String.IsNullOrEmpty(exception))
            {
                jsonResult = new JObject(
                    new JProperty("success", true),
                    new JProperty("msg", (rejectedFiles > 0) ? Utils.GetRestrictionMessage(permission) : string.Empty)
                    );
            }
            else
            {
                jsonResult = new JObject(
                    new JProperty("success", false),
                    new JProperty("msg", exception)
                    );
            }

            jsonResult.Add(new JProperty("filesSaved", uploadedFiles));
            jsonResult.Add(new JProperty("filesRejected", rejectedFiles));
            context.Response.Write(jsonResult);
        }

        

        /// <summary>
        /// False makes ASP.NET create a new handler instance for every request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        private void AddPath(string PathToCreate)
        {
            int index = PathToCreate.LastIndexOf(@"\");
            if (index != -1)
            {
                string parentPath = PathToCreate.Substring(0, index);
                if (!Directory.Exists(parentPath))
                {
                    AddPath(parentPath);
                }
            }
            if (!Directory.Exists(PathToCreate))
            {
                Directory.CreateDirectory(PathToCreate);
            }
        }

        private string GetWinSafeFileName(String strPath)
        {
            return GetWinSafeName(strPath, false);
        }

        private string GetWinSafePath(String strPath)
        {
            return GetWinSafeName(strPath, true);
        }

        /// <summary>
        /// For a file name, keeps the text after whichever separator comes last, so "c:/x\y.txt"
        /// gives "y.txt". For a path, slashes first become backslashes, so removing '/' below never
        /// removes a separator.
        /// </summary>
        private string GetWinSafeName(String strPath, bool isPath)
        {
            string name = "";
            if (!isPath)
            {
                int ind1 = strPath.LastIndexOf(@"\");
                int ind2 = strPath.LastIndexOf(@"/");
                if ((ind1 == -1) && (ind2 == -1))
                    name = strPath;
                else
                    if (ind1 > ind2)
                        name = strPath.Substring(ind1 + 1, strPath.Length - ind1 - 1);
                    else
                        name = strPath.Substring(ind2 + 1, strPath.Length - ind2 - 1);
            }
            else
                name = strPath.Replace(@"/", @"\");

            int ind;
            char[] InvalidProps1 = { '?', '*', '/', ':' };
            char[] InvalidProps2 = Path.GetInvalidPathChars();
            char[] InvalidProps = new char[InvalidProps1.Length + InvalidProps2.Length];
            InvalidProps1.CopyTo(InvalidProps, 0);
            InvalidProps2.CopyTo(InvalidProps, InvalidProps1.Length);

            // Deletes every occurrence of '?', '*', '/', ':' and of each character from
            // Path.GetInvalidPathChars, so "a:b?.txt" becomes "ab.txt".
            for (int i = 0; !(i > InvalidProps.Length - 1); i++)
            {
                do
                {
                    ind = name.IndexOf(InvalidProps[i]);
                    if (ind != -1) { name = name.Remove(ind, 1); }
                } while (ind != -1);
            }

            if (!isPath)
            {
                // Long file names keep their last 255 characters, so the extension survives; a
                // 300-character name loses its first 45.
                if (name.Length > 255)
                    name = name.Substring(name.Length - 255, 255);
            }

            if (isPath)
            {
                // The loop repeats because one Replace pass skips overlapping matches: "a\..\..\b"
                // becomes "a\pp\..\b" on the first pass and "a\pp\pp\b" on the second. The checks
                // below rename a leading, trailing or lone ".." the same way.
                for (; name.IndexOf(@"\..\") != -1; name = name.Replace(@"\..\", @"\pp\")) ;

                if (name.EndsWith(@"\..")) name = name.Substring(0, name.Length - 2) + "pp";
                if (name.StartsWith(@"..\")) name = "pp" + name.Substring(2, name.Length - 2);
                if (name == "..") name = "pp";
            }

            return name;
        }

        /// <summary>
        /// Drops the last segment, which is the client's file name, then cleans the folder part:
        /// "docs/sub/a.txt" gives "docs\sub". A string without separators is kept whole before
        /// cleaning.
        /// </summary>
        private string GetSaveSubDir(String clientRelativePath)
        {
            string saveSubDir = clientRelativePath.Replace("/", @"\");
            if (saveSubDir.IndexOf(@"\") != -1)
                saveSubDir = saveSubDir.Substring(0, saveSubDir.LastIndexOf(@"\"));
            return GetWinSafePath(saveSubDir).TrimStart('\\');
        }

        /// <summary>
        /// Derives the subfolder in the same steps as GetSaveSubDir, plus removing one leading
        /// backslash before cleaning.
        /// </summary>
        private void SaveToFolder(HttpPostedFile myFile, String saveFolder, String saveName, String clientRelativePath, string virtualPath)
        {
            //Remove file name only
            string saveSubDir = clientRelativePath.Replace("/", @"\");
            if (saveSubDir.IndexOf(@"\") != -1)
                saveSubDir = saveSubDir.Substring(0, saveSubDir.LastIndexOf(@"\"));

            //Remove first \
            if (saveSubDir.StartsWith(@"\"))
                saveSubDir = saveSubDir.Substring(1, saveSubDir.Length - 1);

            string subDir = GetWinSafePath(saveSubDir).TrimStart('\\');

            if (!String.IsNullOrEmpty(saveName))
            {
                AddPath(Path.Combine(saveFolder, subDir));
                var saveRelative = Path.Combine(subDir, saveName);

                // Existence is read before SaveAs, which would otherwise make every save look like
                // a modification. The flag picks Log.OnModify or Log.OnUpload and is passed to
                // Utils.AddUserUploadFile.
                var alreadyExists = File.Exists(Path.Combine(saveFolder, saveRelative));
                myFile.SaveAs(Path.Combine(saveFolder, saveRelative));

                // Records the request's virtual path, not the physical one: path "/docs" and
                // saveRelative "sub\a.txt" give "\docs\sub\a.txt".
                var virtualRelativePath = Path.Combine(virtualPath.Replace('/', '\\'), saveRelative);

                Utils.AddUserUploadFile(virtualRelativePath, alreadyExists);
                if(alreadyExists)
                    Log.OnModify(virtualRelativePath);
                else
                    Log.OnUpload(virtualRelativePath);
            }
        }
    }
}
