/*
 * Handles a WebDAV DELETE by mapping the request URL to a physical path, checking the caller's
 * Delete permission on the parent folder, and then removing the file or the whole folder tree. The
 * constructor subscribes the handler to the base class's ProcessDavRequest event, which drives
 * each request. For a folder, every file below it is checked for locks before anything is removed,
 * then read-only attributes are cleared and the tree is deleted. Errors during deletion become
 * Forbidden, and a path outside a virtual folder is refused with BadRequest.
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
    /// Summary description for DavDelete.
    /// </summary>
    public sealed class DavDelete : DavDeleteBase
    {
        public DavDelete()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavDelete_ProcessDavRequest);
        }
        #region Event Handlers
        

        // this event will get queued when an incoming request
        // needs to be processed for this server
        private void DavDelete_ProcessDavRequest(object sender, EventArgs e)
        {
            string strMatchPath = this.HttpApplication.Request.Url.AbsoluteUri;
            // The trailing slash is trimmed so ".../docs/" and ".../docs" map to the same path,
            // and so child URLs built as strPath + "/" + name get a single slash.
            string strPath = strMatchPath.TrimEnd('/');


            bool isVirtualFolder = true;
            string filename = "";

            // Besides the physical path, the mapper reports whether the URL lies in a virtual
            // folder and returns the name used in log entries.
            string temp = FileWebDavUtils.GetPhysicalPath(strPath, out isVirtualFolder, out filename);

            // Without this trim, Path.GetDirectoryName of "C:\data\x\" would return "C:\data\x"
            // itself, and the permission below would be read from the target instead of its
            // parent.
            string fileOrFolderName = temp.TrimEnd('\\');

           
            if (isVirtualFolder)
            {
                bool bAutentificatedUserHasRestriction = false;
                try
                {
                    // Any exception while reading the permission leaves the flag false, so a
                    // failed lookup denies the delete.
                    Permission p = Utils.GetCurrentPermission(Path.GetDirectoryName(fileOrFolderName));
                    bAutentificatedUserHasRestriction = p.Delete ;
                }
                catch { }
                if (!bAutentificatedUserHasRestriction)
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }
            else
            {
                // Only paths in a virtual folder may be deleted; every other mapping ends here.
                this.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            

            // If the path exists neither as a directory nor as a file, the handler returns without
            // aborting.
            if (System.IO.Directory.Exists(fileOrFolderName))
            {
                // A drive root trimmed to "C:" gets its backslash back, because "C:" alone names
                // the current directory on that drive rather than its root.
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(fileOrFolderName.EndsWith(":") ? fileOrFolderName + "\\" : fileOrFolderName);

                // All files at every depth are listed, so a lock anywhere in the tree blocks the
                // delete of the whole folder.
                System.IO.FileInfo[] fileentries = di.GetFiles("*", System.IO.SearchOption.AllDirectories);
                
                foreach (System.IO.FileInfo fiSubFile in fileentries)
                {
                    //Get any lock information if there is any..
                    DavLockPropertyCollection locks = FileWebDavUtils.GetLocksInfo(fiSubFile.FullName);

                    //Check to see if there is an existing lock
                    if (locks != null && locks.Count > 0)
                    {                        
                        //report this resource as locked
                        this.AddProcessErrorResource(new DavFile(fiSubFile.Name, strPath + "/" + FileWebDavUtils.CorrectURLEncode(fiSubFile.Name)), WebDAVStatusCode.Locked);

                        // The check runs before anything is deleted, so the first locked file
                        // reported leaves the whole tree in place.
                        return;
                    }
                }
                // clear read-only attributes
                try
                {
                    // A recursive Directory.Delete throws on read-only files, so their attributes
                    // are reset first.
                    ClearReadOnly(di.FullName);
                    di.Delete(true);
                    Log.OnDelete(filename + FileWebDavUtils.AdditionalCommentToLog);
                }
                catch {
                    // Any exception from clearing attributes, deleting or logging is reported as
                    // Forbidden.
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                }
            }
            else if (System.IO.File.Exists(fileOrFolderName))
            {
                // clear read-only attributes
                try
                {                     
                    // Setting Normal clears the read-only flag, which would otherwise make
                    // File.Delete throw.
                    System.IO.File.SetAttributes(fileOrFolderName, System.IO.FileAttributes.Normal);                    
                    System.IO.File.Delete(fileOrFolderName);
                    Log.OnDelete(filename + FileWebDavUtils.AdditionalCommentToLog);
                }
                catch {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                }
            }
        }

        /// <summary>
        /// Walks depth-first through dirPath and sets every file to Normal, which drops hidden,
        /// system and archive flags as well as read-only; the directories' own attributes are left
        /// unchanged.
        /// </summary>
        private void ClearReadOnly(string dirPath)
        {
            foreach (string file in Directory.GetFiles(dirPath))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            foreach (string dir in Directory.GetDirectories(dirPath))
            {
                ClearReadOnly(dir);
            }
        }

        #endregion
    }
}
