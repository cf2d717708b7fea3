/*
 * Handles a plain multipart upload. It resolves the form's virtual folder path and checks the
 * current user's upload permission there. It saves each posted file that passes the name,
 * extension and overwrite checks, and reports the saved and rejected counts as JSON. Saved files
 * are recorded for e-mail notifications and logged as uploads or modifications.
 */
using System.IO;
using System.Web;
using Newtonsoft.Json.Linq;

namespace HttpCommander
{
    /// <summary>The simple upload: the files of a multipart form into the folder of its field "path".</summary>
    public class Upload
    {
        /// <summary>Saves the posted files; null when nothing was posted, else {success, msg, filesSaved, filesRejected}.</summary>
        public JObject _processRequest(HttpContext context)
        {
            if (context.Request.HttpMethod != "POST" || context.Request.Files.Count == 0)
                return null;

            string path = context.Request.Form["path"] ?? string.Empty;
            string folder = Utils.GetFullPath(path, false);
            Permission permission = folder != null ? Utils.GetCurrentPermission(folder) : null;
            // An unresolvable folder or a missing Upload right rejects the whole request, counting
            // every posted file as rejected.
            if (permission == null || !permission.Upload)
                return Result(false, Utils.LocalizationsManager.GetString("ServerPermissionDenied"), 0, context.Request.Files.Count);

            int saved = 0, rejected = 0;
            for (int i = 0; i < context.Request.Files.Count; i++)
            {
                HttpPostedFile file = context.Request.Files[i];
                // Backslashes become '/', so a full client path such as C:\Docs\a.txt reduces to
                // a.txt even where GetFileName splits only on '/'.
                string name = Path.GetFileName(file.FileName.Replace('\\', '/'));
                string target = Path.Combine(folder, name);
                bool exists = File.Exists(target);
                // An existing file is only replaced when the permission also grants Modify.
                if (!Utils.VerifyFileName(name) || !Utils.IsExtensionAllowed(permission, Path.GetExtension(name), true) || (exists && !permission.Modify))
                {
                    rejected++;
                    continue;
                }
                file.SaveAs(target);
                saved++;
                // Builds the virtual path for logs and notifications, e.g. path "Docs/" and name
                // a.txt give "Docs/a.txt".
                string virtualPath = path.TrimEnd('/') + "/" + name;
                Utils.AddUserUploadFile(virtualPath, exists);
                if (exists)
                    Log.OnModify(virtualPath);
                else
                    Log.OnUpload(virtualPath);
            }
            return Result(true, rejected > 0 ? Utils.GetRestrictionMessage(permission) : string.Empty, saved, rejected);
        }

        private static JObject Result(bool success, string message, int saved, int rejected)
        {
            return new JObject(
                new JProperty("success", success),
                new JProperty("msg", message ?? string.Empty),
                new JProperty("filesSaved", saved),
                new JProperty("filesRejected", rejected));
        }
    }
}
