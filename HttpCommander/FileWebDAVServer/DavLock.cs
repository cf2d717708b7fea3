/*
 * Handles WebDAV LOCK requests and lock refreshes for files mapped from the request URL. A new
 * lock checks Modify permission for an existing file or Create plus an allowed extension for a
 * missing one, creates an empty file if needed, refuses a file that already carries any lock, then
 * stores a lock under a fresh GUID token through WriteLockInfo. A refresh looks up the stored lock
 * whose token matches the client's, keeps that stored lock but with the newly requested timeout,
 * and writes it back. Both handlers are attached in the constructor to events raised by
 * DavLockBase.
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
    /// Summary description for DavLock.
    /// </summary>
    public sealed class DavLock : DavLockBase
    {
        public DavLock()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavLock_ProcessDavRequest);
            this.RefreshLockDavRequest += new DavLockBase.DavRefreshLockEventHandler(DavLock_RefreshLockDavRequest);
        }

        #region Event Handlers
        

        // this event will get queued when an incoming request
        // needs to be processed for this server
        private void DavLock_ProcessDavRequest(object sender, EventArgs e)
        {
            string strMatchPath = this.HttpApplication.Request.Url.AbsoluteUri;
            string strPath = strMatchPath.TrimEnd('/');


            bool isVirtualFolder = false;
            string filename = "";

            string temp = FileWebDavUtils.GetPhysicalPath(strPath, out isVirtualFolder, out filename);

            string fileOrFolderName = temp.TrimEnd('\\');

            System.IO.FileInfo fi = null;
            try
            {
                // The FileInfo constructor throws on a malformed or over-long path; that is
                // reported as Forbidden before any permission check.
                fi = new System.IO.FileInfo(fileOrFolderName);
            }
            catch {
                this.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }
            
            if (isVirtualFolder)
            {
                bool bAutentificatedUserHasRestriction = false;
                try
                {                    
                    Permission p = Utils.GetCurrentPermission(fi.DirectoryName);
                    // An existing file needs Modify on its folder; a missing one needs Create and
                    // an extension that IsExtensionAllowed accepts, so locking can't be used to
                    // create a file the user couldn't upload.
                    bAutentificatedUserHasRestriction = (fi.Exists && p.Modify) || (!fi.Exists && p.Create && Utils.IsExtensionAllowed(p, fi.Extension, true));
                }
                catch { }
                if (!bAutentificatedUserHasRestriction)
                {                   
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;                    
                }
            }
            
            
            // Locking a resource that doesn't exist creates it as an empty file; Close releases
            // the handle at once so later writes can open it.
            if (!fi.Exists)
            {
                try
                {
                    fi.Create().Close();
                    this.IsNewResource = true;
                    Log.OnCreate(filename + (isVirtualFolder ? FileWebDavUtils.AdditionalCommentToLog : FileWebDavUtils.AdditionalAnonymCommentToLog));
                }
                catch {
                    // Failure to create the file is reported as Conflict rather than Forbidden.
                    this.AbortRequest(WebDAVStatusCode.Conflict);
                    return;
                }
            }
            

            // A freshly created file can't hold a lock yet, so only existing files are checked.
            if (!this.IsNewResource)
            {
                //Get any lock information if there is any
                DavLockPropertyCollection locks = FileWebDavUtils.GetLocksInfo(fi.FullName);

                //Check to see if there is an existing lock
                if (locks != null && locks.Count > 0)
                {
                    //Indication that there is in fact a lock applied already...
                    this.AbortRequest(WebDAVStatusCode.Locked);
                    // Any stored lock causes Locked here, whatever its scope, so a second shared
                    // lock on the same file is refused too.
                    return;
                }
            }
            
            //store provided and generated lock info if approved..
            string strGenGuid = Guid.NewGuid().ToString("D");
            // The token is set on ResponseLock before WriteLockInfo so the stored record and the
            // response carry the same value, for example "3f2504e0-4f89-11d3-9a0c-0305e82c3301" in
            // the "D" format.
            this.ResponseLock.LockToken = strGenGuid;
            FileWebDavUtils.WriteLockInfo(fi.FullName, this.ResponseLock);
            // Only anonymous requests get a log suffix here; authenticated ones log the bare name.
            Log.OnOfficeLock(filename + (!isVirtualFolder ? FileWebDavUtils.AdditionalAnonymCommentToLog : string.Empty));
        }

        //this will get called when your locks are about to expire...
        //If you do not reset the timeout on the lock before it expires
        //you will have to reacquire the lock...
        private void DavLock_RefreshLockDavRequest(object sender, DavRefreshEventArgs e)
        {
            string strMatchPath = this.HttpApplication.Request.Url.AbsoluteUri;
            string strPath = strMatchPath.TrimEnd('/');


            bool isVirtualFolder = false;

            // This overload only returns the physical path and the virtual-folder flag, since no
            // log name is needed.
            string temp = FileWebDavUtils.GetPhysicalPath(strPath, out isVirtualFolder);

            string fileOrFolderName = temp.TrimEnd('\\');
      
            // File.Exists is false for directories, so a refresh on a folder also gets NotFound.
            if (!System.IO.File.Exists(fileOrFolderName))
            {
                this.AbortRequest(WebDAVStatusCode.NotFound);
                return;
            }
            
            if (isVirtualFolder)
            {
                bool bAutentificatedUserHasRestriction = false;
                try
                {
                    // The Modify permission is read from the parent folder; a lookup that throws
                    // leaves the flag false and ends in Forbidden.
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

            DavLockPropertyCollection locks = FileWebDavUtils.GetLocksInfo(fileOrFolderName);
            //Get the lock token being supplied to find a match on the lock info
            if (locks != null && locks.Count > 0)
            {
                foreach (DavLockProperty Lock in locks)
                {
                    // At this point ResponseLock.LockToken holds the token supplied by the client;
                    // the comparison ignores case.
                    if (Lock.LockToken.Equals(this.ResponseLock.LockToken, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // match found

                        int timeout = this.ResponseLock.LockTimeout;
                        // The stored lock replaces the response lock so owner, scope and token
                        // come from storage, and the requested timeout, saved just above, is put
                        // back on it.
                        this.ResponseLock = Lock;

                        this.ResponseLock.LockTimeout = timeout;
                        // Writing the lock back persists the new timeout.
                        FileWebDavUtils.WriteLockInfo(fileOrFolderName, this.ResponseLock);

                        // Only the first lock with a matching token is refreshed.
                        return;
                    }
                }
            }
            //no matching lock token was found.... so return a precondition failed
            this.AbortRequest(WebDAVStatusCode.PreconditionFailed);            

        }

        
        #endregion
    }
}
