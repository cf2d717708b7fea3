/*
 * Handles WebDAV PUT by writing the request body into the file mapped from the URL. In a virtual
 * folder an existing file needs Modify and a new one needs Create plus an allowed extension.
 * Stored locks are read before writing, the file is created if missing, truncated and filled from
 * the request stream in 1,024,000-byte chunks, the upload is counted for the user and logged, and
 * the locks are then written back to the file. Any failure while creating, writing, counting or
 * logging is reported as Forbidden.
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
    /// Summary description for DavPut.
    /// </summary>
    public sealed class DavPut : DavPutBase
    {
        public DavPut()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavPut_ProcessDavRequest);
        }
        #region Event Handlers

        // this event will get queued when an incoming request
        // needs to be processed for this server
        private void DavPut_ProcessDavRequest(object sender, EventArgs e)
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
                // A malformed or over-long path makes the FileInfo constructor throw, which
                // becomes Forbidden.
                fi = new System.IO.FileInfo(fileOrFolderName);
            }
            catch {
                this.AbortRequest(WebDAVStatusCode.Forbidden );
                return;
            }
            
            // Existence is captured before the file is created so the permission check, the quota
            // call and the log choice all reflect the state before this request.
            bool bFileExists = fi.Exists;

            if (isVirtualFolder)
            {
                bool bAutentificatedUserHasRestriction = false;
                try
                {
                    Permission p = Utils.GetCurrentPermission(fi.DirectoryName);
                    bAutentificatedUserHasRestriction =  (bFileExists && p.Modify) || (!bFileExists && p.Create && Utils.IsExtensionAllowed(p, fi.Extension, true));
                }
                catch { }
                if (!bAutentificatedUserHasRestriction)                
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }

            // Locks are only collected here so they can be re-written after the write; their
            // presence does not refuse the PUT.
            DavLockPropertyCollection locks = null;
            if (fi.Exists)
                //Get any lock information if there is any
                locks = FileWebDavUtils.GetLocksInfo(fi.FullName);

            System.IO.FileStream fs = null;
            try
            {
                if (!fi.Exists)
                    fi.Create().Close();
                const int stackBufferSize = 1024000;
                fs = fi.OpenWrite();
                // OpenWrite does not truncate, so without SetLength(0) a shorter upload would
                // leave the old file's tail bytes in place.
                fs.SetLength(0);
                int length = 0;
                byte[] input = new byte[stackBufferSize];
                do
                {
                    // The loop ends when Read returns 0; that last pass writes zero bytes, which
                    // changes nothing.
                    length = HttpApplication.Request.InputStream.Read(input, 0, stackBufferSize);                    
                    fs.Write(input, 0, length);
                }
                while (length > 0);

                // credit user upload quota
                if (isVirtualFolder)
                    Utils.AddUserUploadFile(filename, bFileExists);

                // A file that existed before is logged as modified, a new one as uploaded.
                if (bFileExists)
                    Log.OnModify(filename + (isVirtualFolder ? FileWebDavUtils.AdditionalCommentToLog : FileWebDavUtils.AdditionalAnonymCommentToLog));
                else
                    Log.OnUpload(filename + (isVirtualFolder ? FileWebDavUtils.AdditionalCommentToLog : FileWebDavUtils.AdditionalAnonymCommentToLog));
            }
            catch
            {
                // The early return also skips re-writing the locks.
                this.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }
            finally
            {
                // The stream is closed on every path so the file isn't left open after a failed
                // upload.
                if (fs != null)
                    fs.Close();
            }

            // Each lock read before the write is stored again on the file through WriteLockInfo.
            if (locks != null && locks.Count > 0)
            {
                foreach (DavLockProperty Lock in locks)
                {
                    //re-write the lock info at this point since any writes to a file, i.e.modify
                    //will update the file time stamps
                    //we need to make sure the lock info stick with the file
                    FileWebDavUtils.WriteLockInfo(fi.FullName, Lock);
                }
            }
        }

        #endregion
    }
}
