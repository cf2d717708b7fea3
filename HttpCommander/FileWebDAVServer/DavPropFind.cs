/*
 * Answers WebDAV PROPFIND requests by mapping the request URL to a physical path and filling the
 * base class's CollectionResources (folders) and FileResources (files) lists. The constructor
 * attaches the handler to ProcessDavRequest, and the handler picks one of four cases: the root, a
 * single-segment assigned folder, an existing file or an existing directory.
 * FillResourcesCollection adds the immediate children of a directory, filtered by the current
 * permission, allowed extensions and hidden-attribute settings. A failed permission check aborts
 * with Forbidden and a missing mapped folder aborts with NotFound. A path that matches none of the
 * cases adds no resources.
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
    /// Summary description for DavPropFind.
    /// </summary>
    public sealed class DavPropFind : DavPropFindBase
    {
        public DavPropFind()
        {
            // The handler below runs only through this subscription; without it a PROPFIND request
            // would report no resources.
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavPropFind_ProcessDavRequest);
        }

        #region Event Handlers
        

        // this event will get queued when an incoming request
        // needs to be processed for this server
        private void DavPropFind_ProcessDavRequest(object sender, EventArgs e)
        {

            string strMatchPath = this.HttpApplication.Request.Url.AbsoluteUri;
            string strPath = strMatchPath.TrimEnd('/');


            bool isVirtualFolder = false;
            string filename = "";

            // Besides the physical path, this reports whether the request lies in the virtual
            // folder tree; filename is used here only in the log messages.
            string temp = FileWebDavUtils.GetPhysicalPath(strPath, out isVirtualFolder, out filename);

             // Trailing backslashes are trimmed so that "/" alone marks the root and a name with
             // no separators marks an assigned folder; for example "C:\data\" becomes "C:\data".
             string fileOrFolderName = temp.TrimEnd('\\');

       
            if (fileOrFolderName == "/")
            {
                //This is the root folder request
                DavFolder rootFolder = new DavFolder("/", strPath);
                // The virtual root has no file system entry behind it, so the current UTC time
                // stands in for both dates.
                rootFolder.CreationDate = System.DateTime.Now.ToUniversalTime();
                rootFolder.LastModified = System.DateTime.Now.ToUniversalTime();
                rootFolder.ContentLength = 0;
                this.CollectionResources.Add(rootFolder);

                // Assigned folders are listed only for a depth other than zero, and only when the
                // request is virtual.
                if (this.RequestDepth != DepthType.Zero && isVirtualFolder)
                {
                try
                {


                    // Names containing a separator or colon are skipped so each listed name stays
                    // a single segment that the assigned-folder branch below can recognise.
                    char[] invalidPathChars = new char[] { '/', '\\', ':' };
                    foreach (Folder folder in Utils.AssignedFolders)
                        if (folder.Name.IndexOfAny(invalidPathChars) < 0)
                        {
                            //Map the AD user-specific SMB path
                            //---> folder.Name should not contain '/' or '\' or ':'
                            string resultantPath = Utils.GetResultantPath(folder.Location);                    
                            // Only the href is URL-encoded; the display name passed to DavFolder
                            // stays raw.
                            string folderName = FileWebDavUtils.CorrectURLEncode(folder.Name);

                            DavFolder df = new DavFolder(folder.Name, strPath + "/" + folderName);
                            df.CreationDate = System.DateTime.Now.ToUniversalTime(); ;
                            df.LastModified = System.DateTime.Now.ToUniversalTime();
                            df.ContentLength = 0;
                            this.CollectionResources.Add(df);
                        }
                }
                catch
                {
                    // Any exception while listing the assigned folders ends the request as
                    // Forbidden.
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
                }

                // The log suffix depends on whether the request was virtual or anonymous.
                Log.OnOpenFolder(filename + (isVirtualFolder ? FileWebDavUtils.AdditionalCommentToLog : FileWebDavUtils.AdditionalAnonymCommentToLog));
            }
            else if (!fileOrFolderName.Contains("\\") && !fileOrFolderName.Contains("/"))
            {
                // This is one of the assigned folders directly under the root virtual folder 

                DavFolder df = new DavFolder(fileOrFolderName, strPath);
                df.ContentLength = 0;

                // A non-virtual request gets a bare entry with current times and no children, and
                // the folder's existence is not checked.
                if (!isVirtualFolder)
                {
                    df.CreationDate = System.DateTime.Now.ToUniversalTime();
                    df.LastModified = System.DateTime.Now.ToUniversalTime();

                    this.CollectionResources.Add(df);
                    Log.OnOpenFolder(filename + FileWebDavUtils.AdditionalAnonymCommentToLog);
                }
                else
                {
                    //Map the AD user-specific SMB path
                    string mappedPath = Utils.GetFolderPath(fileOrFolderName);
                    
                    // An assigned name whose mapped location does not exist ends the request as
                    // NotFound.
                    if (!System.IO.Directory.Exists(mappedPath))
                    {
                        this.AbortRequest(WebDAVStatusCode.NotFound);
                    }
                    else
                    {
                        // A bare drive such as "C:" gets a backslash because DirectoryInfo("C:")
                        // refers to that drive's current directory, not its root.
                        System.IO.DirectoryInfo pdi = new System.IO.DirectoryInfo(mappedPath.EndsWith(":") ? mappedPath + "\\" : mappedPath);

                        df.CreationDate = pdi.CreationTime.ToUniversalTime();
                        df.LastModified = pdi.LastWriteTime.ToUniversalTime();



                        //The client has requested information on this resource
                        this.CollectionResources.Add(df);

                        // Children are added for depth one or infinity; this branch is already
                        // inside the virtual case.
                        if (this.RequestDepth != DepthType.Zero)
                            FillResourcesCollection(pdi, strPath);

                        Log.OnOpenFolder(filename + FileWebDavUtils.AdditionalCommentToLog);
                    }
                }
                
            }
            else if (System.IO.File.Exists(fileOrFolderName))
            {
                System.IO.FileInfo pFileInfo = new System.IO.FileInfo(fileOrFolderName);

                if (isVirtualFolder)
                {
                    bool bAutentificatedUserHasRestriction = false;
                    try
                    {
                        // Visibility of a file depends on its containing directory's permission:
                        // ListFiles must be set and the extension allowed, and the flag is true
                        // only then. Any exception leaves the flag false, so the request is
                        // refused.
                        Permission p = Utils.GetCurrentPermission(pFileInfo.DirectoryName);
                        bAutentificatedUserHasRestriction = p.ListFiles && Utils.IsExtensionAllowed(p, pFileInfo.Extension, false);
                    }
                    catch { }
                    if (!bAutentificatedUserHasRestriction)
                    {
                        this.AbortRequest(WebDAVStatusCode.Forbidden);
                        return;
                    }

                }

                // The configured attribute mask is applied even to non-virtual requests; with a
                // mask of Hidden|System, a Hidden file gives a non-zero AND and is refused.
                if (Utils.UserSettings.IsHideFileWithAttributes && (pFileInfo.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                } 

                DavFile df = new DavFile(pFileInfo.Name, strPath);
                df.CreationDate = pFileInfo.CreationTime;
                df.LastModified = pFileInfo.LastWriteTime.ToUniversalTime();
                
                // Stored locks for this physical file are copied onto the resource so the response
                // reports them; a null or empty result adds none.
                DavLockPropertyCollection locks = FileWebDavUtils.GetLocksInfo(pFileInfo.FullName);
                if (locks != null && locks.Count > 0)
                {
                    foreach (DavLockProperty Lock in locks)
                    {
                        df.ActiveLocks.Add(Lock);
                    }
                }
                df.SupportsExclusiveLock = true;
                df.SupportsSharedLock = true;
                df.ContentLength = pFileInfo.Length;

                // Files go to FileResources, while folders go to CollectionResources.
                this.FileResources.Add(df);
            }
            else if (System.IO.Directory.Exists(fileOrFolderName))
            {
                System.IO.DirectoryInfo pDirInfo = new System.IO.DirectoryInfo(fileOrFolderName.EndsWith(":") ? fileOrFolderName + "\\" : fileOrFolderName);


                if (isVirtualFolder)
                {
                    bool bAutentificatedUserHasRestriction = false;
                    try
                    {
                        // A directory is visible only if its parent grants ListFolders; for a
                        // drive root Parent is null, the exception is swallowed and the request is
                        // refused.
                        bAutentificatedUserHasRestriction = Utils.GetCurrentPermission(pDirInfo.Parent.FullName).ListFolders;
                    }
                    catch { }
                    if (!bAutentificatedUserHasRestriction)
                    {
                        this.AbortRequest(WebDAVStatusCode.Forbidden);
                        return;
                    }
                }

                if (Utils.UserSettings.IsHideFileWithAttributes && (pDirInfo.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                } 

                DavFolder df = new DavFolder(pDirInfo.Name, strPath);
                df.CreationDate = pDirInfo.CreationTime.ToUniversalTime(); ;
                df.LastModified = pDirInfo.LastWriteTime.ToUniversalTime();
                df.ContentLength = 0;

                //The client has requested information on this resource

                this.CollectionResources.Add(df);

                // Only virtual requests get their children listed; a non-virtual directory is
                // reported alone.
                if (this.RequestDepth != DepthType.Zero && isVirtualFolder)
                    //Get child items if any
                    FillResourcesCollection(pDirInfo, strPath);
            }
        }


        /// <summary>
        /// Adds the immediate children of _dirInfo, with hrefs built under _uriPath, using the
        /// permission of _dirInfo itself. If that permission cannot be read, it returns quietly, so
        /// the response holds only the entries already added.
        /// </summary>
        private void FillResourcesCollection(System.IO.DirectoryInfo _dirInfo, string _uriPath)
        {
            Permission p = null;
            try
            {
                 p = Utils.GetCurrentPermission(_dirInfo.FullName);
            }
            catch {
                return;
            }


            // Subfolders appear only with ListFolders, and those matching the hidden-attribute
            // mask are left out.
            if (p.ListFolders)
            {
                //Add folders
                foreach (System.IO.DirectoryInfo pDirInfo in _dirInfo.GetDirectories())
                {

                    if (Utils.UserSettings.IsHideFileWithAttributes && (pDirInfo.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                    {
                    }       
                    else
                    {

                        // Each child href is the parent URI plus "/" and the encoded name,
                        // matching the trimmed form produced by the handler.
                        DavFolder df = new DavFolder(pDirInfo.Name, _uriPath + "/" + FileWebDavUtils.CorrectURLEncode(pDirInfo.Name));
                        df.CreationDate = pDirInfo.CreationTime.ToUniversalTime(); ;
                        df.LastModified = pDirInfo.LastWriteTime.ToUniversalTime();
                        df.ContentLength = 0;


                        this.CollectionResources.Add(df);
                    }
                }
            }
            // Files need ListFiles, an allowed extension and no attribute in the hidden mask
            // before they are added.
            if (p.ListFiles)
            {
                //Add files
                foreach (System.IO.FileInfo pFileInfo in _dirInfo.GetFiles())
                {
                    if (Utils.IsExtensionAllowed(p, pFileInfo.Extension, false))
                    {
                        if (Utils.UserSettings.IsHideFileWithAttributes && (pFileInfo.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                        {
                        }
                        else
                        {

                            // Child files get the same lock support flags as a directly requested
                            // file, but their existing locks are not looked up here.
                            DavFile df = new DavFile(pFileInfo.Name, _uriPath + "/" + FileWebDavUtils.CorrectURLEncode(pFileInfo.Name));
                            df.CreationDate = pFileInfo.CreationTime;
                            df.LastModified = pFileInfo.LastWriteTime.ToUniversalTime();
                            df.SupportsExclusiveLock = true;
                            df.SupportsSharedLock = true;
                            df.ContentLength = pFileInfo.Length;

                            this.FileResources.Add(df);
                        }
                    }
                }
            }
        }

        #endregion

    }
}
