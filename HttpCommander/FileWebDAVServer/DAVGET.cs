/*
 * Serves a WebDAV GET for a single file. It maps the URL to a physical path and answers 404 unless
 * a file exists there. For non-anonymous requests it requires the Download permission on the
 * containing folder. It then transmits the file with its length and logs the download, tagged as
 * anonymous or normal. The constructor attaches the handler to the base ProcessDavRequest event.
 */
using System;
using System.IO;
using HttpCommander.FileWebDAVServer;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Enumerators;

namespace HttpCommander.FileWebDAVServer
{
    /// <summary>
    /// class to handle WebDAV get requests
    /// </summary>
    public sealed class DavGet : DavGetBase
    {
        /// <summary>
        /// construct a new custom WebDAV GET class
        /// </summary>
        public DavGet()
            : base()
        {
            base.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavGet_ProcessDavRequest);
        }

        /// <summary>
        /// event handler to process to DAV get request
        /// </summary>
        private void DavGet_ProcessDavRequest(object sender, EventArgs e)
        {
            string _Url = base.HttpApplication.Request.Url.AbsoluteUri;
            string _urlPath = _Url.TrimEnd('/');
                        
            bool checkPermissions = false;
            string _virtualPath;
            // Anonymous file-key URLs come back with checkPermissions false and are resolved
            // through the anonymous file entry instead.
            string _physicalPath = FileWebDavUtils.GetPhysicalPath(_urlPath, out checkPermissions, out _virtualPath).TrimEnd('\\');

            // File.Exists is false for folders, so a GET on a folder also yields 404.
            if (!File.Exists(_physicalPath))
            {
                base.AbortRequest(WebDAVStatusCode.NotFound);
                return;
            }

            FileInfo fi = new FileInfo(_physicalPath);

            if (checkPermissions)
            {
                bool get = false;
                try
                {
                    // The permission comes from the file's parent folder. An exception leaves get
                    // false and leads to 403.
                    Permission permission = Utils.GetCurrentPermission(fi.DirectoryName);
                    get = permission.Download;
                }
                catch { }

                if (!get)
                {
                    base.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }
            
            try
            {
                base.HttpApplication.Response.ContentType = base.ContentType;
                // The header is set from the file size on disk, for example "2048" for a 2 KB
                // file.
                base.HttpApplication.Response.AddHeader("Content-Length", fi.Length.ToString());
                base.HttpApplication.Response.TransmitFile(_physicalPath);
                // The log suffix marks the download as WebDAV or anonymous WebDAV, depending on
                // whether permissions were checked.
                Log.OnDownload(_virtualPath + (checkPermissions ? FileWebDavUtils.AdditionalCommentToLog : FileWebDavUtils.AdditionalAnonymCommentToLog));
            }
            catch
            {
                base.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }
        }
    }
}
