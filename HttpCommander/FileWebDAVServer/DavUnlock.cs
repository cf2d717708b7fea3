/*
 * Handles WebDAV UNLOCK for a file mapped from the request URL. In a virtual folder the user needs
 * Modify on the file's folder; FileWebDavUtils.UnlockFile then removes the lock named by the
 * request's token and returns a WebDAV status code. Any result other than NoContent aborts the
 * request with that code, and a successful unlock is logged.
 */
using System;
using Sphorium.HttpCommander.WebDAV;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.Collections;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using Sphorium.WebDAV.Server.Framework.Resources;
using Sphorium.WebDAV.Server.Framework.Utilities;
using Sphorium.WebDAV.Server.Framework;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Adapters;
using System.Security.Principal;
using System.IO;
using HttpCommander;

namespace HttpCommander.FileWebDAVServer
{
    /// <summary>
    /// Summary description for DavUnlock.
    /// </summary>
    public sealed class DavUnlock : DavUnlockBase
    {
        public DavUnlock()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavUnlock_ProcessDavRequest);
        }

        #region Event Handlers

        // this event will get queued when an incoming request
        // needs to be processed for this server
        private void DavUnlock_ProcessDavRequest(object sender, EventArgs e)
        {
            string strMatchPath = this.HttpApplication.Request.Url.AbsoluteUri;
            string strPath = strMatchPath.TrimEnd('/');


            bool isVirtualFolder = false;
            string filename = "";

            string temp = FileWebDavUtils.GetPhysicalPath(strPath, out isVirtualFolder, out filename);

            string fileOrFolderName = temp.TrimEnd('\\');
            // Directories and missing paths fall through without any abort, so the handler does
            // nothing for them.
            if (System.IO.File.Exists(fileOrFolderName))
            {
                if (isVirtualFolder)
                {
                    bool bAutentificatedUserHasRestriction = false;
                    try {
                        // A permission lookup that throws leaves the flag false and ends in
                        // Forbidden.
                        Permission p = Utils.GetCurrentPermission(Path.GetDirectoryName(fileOrFolderName));                        
                        bAutentificatedUserHasRestriction = p.Modify;
                    }
                    catch { }
                    if (!bAutentificatedUserHasRestriction)
                    {
                        this.AbortRequest(WebDAVStatusCode.Forbidden);
                        return;
                    }
                }
                int res = FileWebDavUtils.UnlockFile(fileOrFolderName, this.LockToken);
                // UnlockFile returns the status as an int; NoContent (204) means the lock was
                // removed, and any other value, such as a token mismatch status, is sent back as
                // is.
                if (res != (int)WebDAVStatusCode.NoContent)
                    this.AbortRequest((WebDAVStatusCode)res);
                else
                    Log.OnOfficeUnLock(filename+ (!isVirtualFolder ? FileWebDavUtils.AdditionalAnonymCommentToLog : string.Empty));                
            }
        }

        #endregion
    }
}
