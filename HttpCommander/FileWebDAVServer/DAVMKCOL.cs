using System;
using System.IO;
using HttpCommander.FileWebDAVServer;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Enumerators;

namespace HttpCommander.FileWebDAVServer
{
    /// <summary>
    /// class to handle WebDAV mkcol requests
    /// </summary>
    public sealed class DavMKCol : DavMKColBase
    {
        /// <summary>
        /// construct a new custom WebDAV MKCOL class
        /// </summary>
        public DavMKCol()
            : base()
        {
            base.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavMKCol_ProcessDavRequest);
        }

        /// <summary>
        /// event handler to process to DAV mkcol request
        /// </summary>
        private void DavMKCol_ProcessDavRequest(object sender, EventArgs e)
        {
            string _Url = base.HttpApplication.Request.Url.AbsoluteUri;
            string _urlPath = _Url.TrimEnd('/');

            bool checkPermissions = true;
            string _virtualPath;
            // Trailing separators are trimmed from both the URL and the path so that GetFileName
            // yields the new folder's name; e.g. "/docs/new/" creates "new" under "docs".
            string _physicalPath = FileWebDavUtils.GetPhysicalPath(_urlPath, out checkPermissions, out _virtualPath).TrimEnd('\\');

            //resource already exist?
            if (FileWebDavUtils.ValidResourceByPath(_physicalPath))
            {
                //not allow to create a existing resource (must be renewed)
                base.AbortRequest(WebDAVStatusCode.MethodNotAllowed);
                return;
            }

            string sPathDestination = Path.GetDirectoryName(_physicalPath);
            // MKCOL creates only one level: a missing parent gives Conflict, and no intermediate
            // folders are made.
            if (!Directory.Exists(sPathDestination))
            {
                //because it is only allow to create new instance of collection on the absoulte path that exists
                //all other cases has to be interpunct as conflict
                base.AbortRequest(WebDAVStatusCode.Conflict);
                return;
            }

            // A bare drive name gets a backslash so it names the drive root, not that drive's
            // current directory.
            DirectoryInfo DirDestination = new DirectoryInfo(sPathDestination.EndsWith(":") ? sPathDestination + "\\" : sPathDestination);

            // When the path lookup clears checkPermissions, the request is refused with BadRequest
            // before any rights are read.
            if (!checkPermissions)
            {
                base.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            // Any error while reading permissions counts as no create right and ends in Forbidden.
            bool create = false;
            try
            {
                Permission permission = Utils.GetCurrentPermission(DirDestination.FullName);
                create = permission.Create;
            }
            catch { }
            if (!create)
            {
                base.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }

            try
            {
                DirectoryInfo di = DirDestination.CreateSubdirectory(Path.GetFileName(_physicalPath));

                if (di == null)
                {
                    base.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }

                if (base.RequestLength != 0)
                    base.AbortRequest(WebDAVStatusCode.UnsupportedMediaType);

                Log.OnCreate(_virtualPath + FileWebDavUtils.AdditionalCommentToLog);
            }
            catch
            {
                base.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }
        }
    }
}
