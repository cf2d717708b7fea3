/*
 * Handles a WebDAV COPY request. It maps the request URL and the Destination header to physical
 * paths, then checks in turn for a self-copy, a missing source, anonymous paths, a root
 * destination, a missing parent folder, the overwrite rule, permissions and locks. The first
 * failed check aborts the request with its status code; otherwise it copies a single file or a
 * folder. The constructor attaches the handler to the base ProcessDavRequest event. For folder
 * copies with infinite depth, CloneDirectory recurses through subfolders and passes each file to
 * CopyFile, and both report failures through AbortRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HttpCommander.FileWebDAVServer;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.Collections;
using Sphorium.WebDAV.Server.Framework.Resources;

namespace HttpCommander.FileWebDAVServer
{
    /// <summary>
    /// class to handle WebDAV copy requests
    /// </summary>
    public sealed class DavCopy : DavCopyBase
    {
        /// <summary>
        /// construct a new custom WebDAV COPY class
        /// </summary>
        public DavCopy()
            : base()
        {
            base.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavCopy_ProcessDavRequest);
        }

        /// <summary>
        /// event handler to process to DAV copy request
        /// </summary>
        private void DavCopy_ProcessDavRequest(object sender, EventArgs e)
        {
            string _Url = base.HttpApplication.Request.Url.AbsoluteUri;
            // Dropping the trailing slash makes a folder URL such as ".../docs/" resolve the same
            // as ".../docs".
            string _urlPath = _Url.TrimEnd('/');
            bool checkPermissions = true;
            string _virtualDestinationPath;
            string _virtualPath;
            // GetPhysicalPath sets checkPermissions to false when the URL carries a file key,
            // which is the anonymous path.
            string _physicalPath = FileWebDavUtils.GetPhysicalPath(_urlPath, out checkPermissions, out _virtualPath).TrimEnd('\\');

            // The comparison ignores case, so "/A/b" copied to "/a/B" counts as a copy onto
            // itself.
            if (base.RelativeRequestPath.Equals(base.RelativeRequestDestination, StringComparison.InvariantCultureIgnoreCase))
            {
                //cant copy object to itself
                base.AbortRequest(WebDAVStatusCode.Conflict);
                return;
            }

            FileSystemInfo fileSystemInfo = null;
            // Returns a DavFolder or DavFile and sets fileSystemInfo to the matching DirectoryInfo
            // or FileInfo. It returns null when the path is empty or nothing exists there.
            DavResourceBase _davResource = FileWebDavUtils.GetResourceByPath(_physicalPath, _urlPath, out fileSystemInfo);
            if (_davResource == null)
            {
                //source not exist
                base.AbortRequest(WebDAVStatusCode.NotFound);
                return;
            }

            //get physical destination path
            bool checkPermissionsDst = true;
            string _physicalDestinationPath = FileWebDavUtils.GetPhysicalPath(base.RequestDestination, out checkPermissionsDst, out _virtualDestinationPath).TrimEnd('\\');

            // Copying is refused for anonymous (file-key) URLs on either the source or the
            // destination side.
            if (!checkPermissions || !checkPermissionsDst)
            {
                base.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            // GetPhysicalPath returns an empty string when resolving the full path throws or an
            // anonymous mapping fails.
            if (string.IsNullOrEmpty(_physicalDestinationPath))
            {
                //resource can not be copied
                base.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            // GetPhysicalPath passes "/" and single-segment virtual paths through unchanged. Such
            // a value has no directory separator and ends up here with 405.
            if (_physicalDestinationPath == "/" || !_physicalDestinationPath.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                //copy to root(drive) not allowed
                base.AbortRequest(WebDAVStatusCode.MethodNotAllowed);
                return;
            }

            DirectoryInfo DirDestination = null;
            try
            {
                var destination = Path.GetDirectoryName(_physicalDestinationPath);
                // A bare drive name like "C:" gets a backslash so DirectoryInfo points at the
                // drive root. A null parent makes EndsWith throw, and the catch turns that into
                // 405.
                DirDestination = new DirectoryInfo(destination.EndsWith(":") ? destination + "\\" : destination);
            }
            catch
            {
                base.AbortRequest(WebDAVStatusCode.MethodNotAllowed);
                return;
            }

            //request copy to a destination that parent collection not exist - conflict
            if (DirDestination == null || !DirDestination.Exists)
            {
                base.AbortRequest(WebDAVStatusCode.Conflict);
                return;
            }

            // True if either a folder or a file already exists at the destination.
            bool destinationExists = FileWebDavUtils.ValidResourceByPath(_physicalDestinationPath);

            //destination does exist but cannot be overwritten - precondition error
            if (destinationExists && !base.OverwriteExistingResource)
            {
                base.AbortRequest(WebDAVStatusCode.PreconditionFailed);
                return;
            }

            bool copyAllowed = false;
            Permission dstPermission = null;
            try
            {
                dstPermission = Utils.GetCurrentPermission(DirDestination.FullName);
                // The source needs Copy and the destination's parent folder needs Create. Any
                // exception leaves copyAllowed false, which leads to 403.
                copyAllowed = Utils.GetCurrentPermission(_physicalPath).Copy && dstPermission.Create;
                if (copyAllowed)
                {
                    // Replacing an existing target also needs Modify. A new file must pass the
                    // extension rule of the parent folder. A new folder skips the extension rule
                    // here, because CloneDirectory applies it to each file.
                    if (destinationExists)
                        copyAllowed = dstPermission.Modify;
                    else if (_davResource is DavFile)
                        copyAllowed = Utils.IsExtensionAllowed(dstPermission, Path.GetExtension(_physicalDestinationPath), true);
                }
            }
            catch { }

            if (!copyAllowed)
            {
                base.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }

            //give the webdav resource calling the COPY
            if (_davResource is DavFolder)
            {
                //DIRECTORY COPY

                if (destinationExists)
                {
                    DirectoryInfo directoryDest = new DirectoryInfo(_physicalDestinationPath.EndsWith(":") ? _physicalDestinationPath + "\\" : _physicalDestinationPath);
                    // Every file under the existing destination folder, at any depth, is checked.
                    // One unexpired lock stops the copy before anything is written.
                    foreach (FileInfo fileInfoDest in directoryDest.GetFiles("*", SearchOption.AllDirectories))
                    {
                        DavLockPropertyCollection lockedInfo = FileWebDavUtils.GetLocksInfo(fileInfoDest.FullName);
                        if (lockedInfo != null && lockedInfo.Count > 0)
                        {
                            // The reported URL is the destination plus the encoded file name only,
                            // not the file's subfolder path.
                            base.AddProcessErrorResource(new DavFile(fileInfoDest.Name, base.RequestDestination + "/" + FileWebDavUtils.CorrectURLEncode(fileInfoDest.Name)), WebDAVStatusCode.Locked);
                            return;
                        }
                    }
                }

                // Depth zero creates just the empty target folder, and infinity clones the whole
                // tree. Any other depth value matches no case and copies nothing.
                switch (base.RequestDepth)
                {
                    case DepthType.Zero:
                        Directory.CreateDirectory(_physicalDestinationPath);
                        break;

                    case DepthType.Infinity:
                        CloneDirectory(fileSystemInfo as DirectoryInfo, _physicalDestinationPath);
                        break;
                }

                // Logs only when the base response code is still 201 or 204.
                if (base.HttpResponseCode == 201 || base.HttpResponseCode == 204)
                    Log.OnCopy(_virtualPath, _virtualDestinationPath + FileWebDavUtils.AdditionalCommentToLog);
            }
            else if (_davResource is DavFile)
            {
                //FILE COPY

                //destination really exist and it's locked
                if (destinationExists)
                {
                    // GetLocksInfo drops expired locks, rewriting the stream when it does, and
                    // returns null when none remain.
                    DavLockPropertyCollection lockedInfo = FileWebDavUtils.GetLocksInfo(_physicalDestinationPath);
                    if (lockedInfo != null && lockedInfo.Count > 0)
                    {
                        base.AddProcessErrorResource(new DavFile(Path.GetFileName(_physicalDestinationPath), base.RequestDestination), WebDAVStatusCode.Locked);
                        return;
                    }
                }

                // CopyTo overwrites only when the Overwrite header allows it. Any IO or access
                // failure becomes 403.
                try
                {
                    (fileSystemInfo as FileInfo).CopyTo(_physicalDestinationPath, base.OverwriteExistingResource);
                    Log.OnCopy(_virtualPath, _virtualDestinationPath + FileWebDavUtils.AdditionalCommentToLog);
                }
                catch
                {
                    base.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }
            else
            {
                //bad gateway
                base.AbortRequest(WebDAVStatusCode.BadGateway);
                return;
            }
        }

        /// <summary>
        /// First creates the destination if needed and copies the files directly in the source
        /// folder, then recurses into each subfolder. A failure in a nested call is caught there,
        /// so the parent loop goes on with the remaining siblings. For example, with three
        /// subfolders and a failure in the second, the third is still cloned.
        /// </summary>
        private void CloneDirectory(DirectoryInfo _sourceDirectory, string destination)
        {
            if (_sourceDirectory != null)
            {
                try
                {
                    if (!Directory.Exists(destination))
                        Directory.CreateDirectory(destination);
                    FileInfo[] fileInfos = _sourceDirectory.GetFiles();
                    // The permission is read for each destination folder. Each level's files are
                    // filtered by that level's extension rule, and files with disallowed
                    // extensions are silently skipped.
                    Permission dirPermission = Utils.GetCurrentPermission(destination);
                    foreach (FileInfo fileInfo in fileInfos)
                        if (Utils.IsExtensionAllowed(dirPermission, Path.GetExtension(fileInfo.Name), true))
                            CopyFile(fileInfo, Path.Combine(destination, fileInfo.Name));
                    DirectoryInfo[] dirInfos = _sourceDirectory.GetDirectories();
                    foreach (DirectoryInfo dirInfo in dirInfos)
                        CloneDirectory(dirInfo, Path.Combine(destination, dirInfo.Name));
                }
                catch
                {
                    base.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }
        }

        /// <summary>
        /// Copies one file, honouring the overwrite flag. A failure aborts with 403 but returns
        /// normally, so CloneDirectory keeps going.
        /// </summary>
        private void CopyFile(FileInfo _sourceFile, string destination)
        {
            if (_sourceFile != null)
            {
                try
                {
                    _sourceFile.CopyTo(destination, base.OverwriteExistingResource);
                }
                catch
                {
                    base.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }
            }
        }
    }
}
