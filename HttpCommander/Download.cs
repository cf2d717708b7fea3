using System.IO;
using System.Web;
using System.Web.SessionState;

namespace HttpCommander
{
    /// <summary>
    /// Handlers/Download.ashx?file=Folder/sub/name: sends a file of the user's folders (ranges and conditional requests
    /// as DownloadOneFile answers them) and records the download in the log and the e-mail notifications.
    /// </summary>
    public class Download : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            string file = context.Request.QueryString["file"];
            // A missing or empty parameter, or one that GetFullPath does not resolve, ends in 404
            // before any permission check.
            string path = string.IsNullOrEmpty(file) ? null : Utils.GetFullPath(file, false);
            if (path == null)
            {
                HttpResponseHelper.Abort(context.Response, 404);
                return;
            }
            Permission permission = Utils.GetCurrentPermission(path);
            if (permission == null || !permission.Download || !Utils.IsExtensionAllowed(permission, Path.GetExtension(path), false))
            {
                HttpResponseHelper.Abort(context.Response, 403);
                return;
            }
            var download = CreateDownload(context, path, Utils.PropertiesManager.GetMimeType(Path.GetExtension(path)));
            // Raised only after a GET or POST body ran to the end of the file. The log and
            // notifications get the requested relative name, not the full path.
            download.FileDownloaded += (sender, e) =>
            {
                Log.OnDownload(file);
                EmailNotifs.Instance.AddDownloadedFile(file);
            };
            download.Download();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>Sends a file as an attachment, resumable when the setting resumableDownload is on.</summary>
        public static bool DownloadFile(HttpContext context, string path, string contentType)
        {
            return CreateDownload(context, path, contentType).Download();
        }

        private static DownloadOneFile CreateDownload(HttpContext context, string path, string contentType)
        {
            // A null name makes DownloadOneFile use the file name taken from the path.
            return new DownloadOneFile(context, path, contentType, null, Utils.UserSettings.ResumableDownload,
                DownloadOneFile.CacheControl.Private, DownloadOneFile.InlineAttachmentMode.Attachment);
        }
    }
}
