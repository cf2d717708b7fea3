using System;
using System.IO;

using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Collections;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using Sphorium.WebDAV.Server.Framework.Resources;

namespace HttpCommander.FileWebDAVServer
{
    public sealed class DavMove : DavMoveBase
    {
        public DavMove()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavMove_ProcessDavRequest);
        }

        private void DavMove_ProcessDavRequest(object sender, EventArgs e)
        {
            // Setup some working varaibles
            // Working items
            string requestPath = this.HttpApplication.Request.Url.AbsoluteUri.TrimEnd('/');

            bool isValid = true;
            // isValid reports whether the source mapped to a usable location. The third out value
            // is used as the logged source path.
            string resourceRequestPath = FileWebDavUtils.GetPhysicalPath(requestPath, out isValid, out string accountFolderPath).TrimEnd('\\');

            // Source and destination are compared case-insensitively. The same resource gives 409
            // before any file system work.
            if (this.RelativeRequestPath.Equals(this.RelativeRequestDestination, StringComparison.InvariantCultureIgnoreCase))
            {
                // Source and target locations are the same
                this.AbortRequest(WebDAVStatusCode.Conflict);
                return;
            }

            // Get requested resource
            FileSystemInfo info = null;
            // info receives the DirectoryInfo or FileInfo that matches the resource type. It is
            // cast back below according to source.
            DavResourceBase source =
                FileWebDavUtils.GetResourceByPath(resourceRequestPath, requestPath, out info);

            // Check if exists
            if (source == null)
            {
                // Requested resource not exists
                this.AbortRequest(WebDAVStatusCode.NotFound);
                return;
            }

            // Prepare destination folder and name
            bool isDestValid = true;
            // The destination is mapped the same way. Its out value is logged as the move target.
            string destPath = FileWebDavUtils.GetPhysicalPath(this.RequestDestination, out isDestValid, out string username).TrimEnd('\\');

            // Check path whether correct formed
            if (!isValid || !isDestValid)
            {
                // Incorrect request
                this.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            // Check path
            if (string.IsNullOrEmpty(destPath))
            {
                // Request cannot be empty
                this.AbortRequest(WebDAVStatusCode.BadRequest);
                return;
            }

            // Rebuild destination folder and name
            // Check path
            if (destPath == "/" || (!destPath.Contains(Path.DirectorySeparatorChar.ToString())))
            {
                // Virtual folders
                this.AbortRequest(WebDAVStatusCode.MethodNotAllowed);
                return;
            }

            // Build destination parent name
            DirectoryInfo destParentInfo = null;
            try
            {
                string destParent = Path.GetDirectoryName(destPath);
                // A drive root gets its backslash back. For a root path, GetDirectoryName returns
                // null, EndsWith then throws, and the catch turns that into 405.
                destParentInfo = new DirectoryInfo(destParent.EndsWith(":") ? destParent + "\\" : destParent);
            }
            catch
            {
                this.AbortRequest(WebDAVStatusCode.MethodNotAllowed);
                return;
            }

            // Check parent folder exists
            if (destParentInfo == null || !destParentInfo.Exists)
            {
                // Parent folder not exists
                this.AbortRequest(WebDAVStatusCode.Conflict);
                return;
            }

            // Check if resource exists
            bool isResourceExists = FileWebDavUtils.ValidResourceByPath(destPath);
            // An existing target may be replaced only when the request allows overwrite. Otherwise
            // the answer is 412.
            if (isResourceExists && !this.OverwriteExistingResource)
            {
                // Resource with the same name already exists
                this.AbortRequest(WebDAVStatusCode.PreconditionFailed);
                return;
            }

            Permission dirPerm = null;
            bool HasPermissionToMove = false;
            bool renamingFolder = false;
            try
            {
                dirPerm = Utils.GetCurrentPermission(destParentInfo.FullName);
                // The parents match case-insensitively when the move only renames within the same
                // folder. Then only Rename on that folder is required.
                renamingFolder = destParentInfo.FullName.Equals(Path.GetDirectoryName(resourceRequestPath), StringComparison.InvariantCultureIgnoreCase);
                if (renamingFolder)
                    //User wants to rename the Folder: no source folder Cut permission is required
                    HasPermissionToMove = dirPerm.Rename;
                else
                    //drag and drop operation
                    HasPermissionToMove = Utils.GetCurrentPermission(resourceRequestPath).Cut && dirPerm.Create;
                if (HasPermissionToMove)
                {
                    // These checks run only after the base check passed, so each adds a
                    // requirement. Overwriting needs Modify. A new file also needs an allowed
                    // extension, while folders skip that check.
                    if (isResourceExists)
                        HasPermissionToMove = dirPerm.Modify;
                    else if (source is DavFile)
                        HasPermissionToMove = Utils.IsExtensionAllowed(dirPerm, System.IO.Path.GetExtension(destPath), true);
                }
            }
            catch { }
            // Any exception while reading permissions leaves the flag false, which gives 403.
            if (!HasPermissionToMove)
            {
                this.AbortRequest(WebDAVStatusCode.Forbidden);
                return;
            }

            // Check object type
            if (source is DavFolder)
            {
                // Source location is a directory

                // Get source and destination folders
                DirectoryInfo sourceInfo = info as DirectoryInfo;

                // Check if source folder doesn't contains any locked files
                foreach (FileInfo finfo in sourceInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Every file under the source is checked before anything changes. The first
                    // lock ends the request with Locked.
                    DavLockPropertyCollection locksInfo = FileWebDavUtils.GetLocksInfo(finfo.FullName);
                    if (locksInfo != null && locksInfo.Count > 0)
                    {
                        this.AddProcessErrorResource(new DavFolder(finfo.Name, requestPath + "/" + FileWebDavUtils.CorrectURLEncode(finfo.Name)), WebDAVStatusCode.Locked);
                        return;
                    }
                }

                // If destination folder already exists
                //  It means that we whether
                //  rename folder in the same location
                //  or move folder to another location
                if (isResourceExists)
                {
                    // Get destination folder
                    DirectoryInfo destInfo = new DirectoryInfo(destPath.EndsWith(":") ? destPath + "\\" : destPath);

                    // Check if destination folder doesn't contains any locked files
                    foreach (FileInfo finfo in destInfo.GetFiles("*", SearchOption.AllDirectories))
                    {
                        DavLockPropertyCollection locksInfo = FileWebDavUtils.GetLocksInfo(finfo.FullName);
                        if (locksInfo != null && locksInfo.Count > 0)
                        {
                            this.AddProcessErrorResource(new DavFolder(finfo.Name, this.RequestDestination + "/" + FileWebDavUtils.CorrectURLEncode(finfo.Name)), WebDAVStatusCode.Locked);
                            return;
                        }
                    }

                    // Delete destination folder
                    try
                    {
                        // The existing destination must be gone before the move, because MoveTo
                        // throws when the target exists.
                        ClearReadOnly(destPath);
                        Directory.Delete(destPath, true);
                    }
                    catch
                    {
                        this.AbortRequest(WebDAVStatusCode.Forbidden);
                        return;
                    }
                }

                // Move source folder to destination folder
                try
                {
                    // A failed move is reported as 403. The destination removed above is not
                    // restored.
                    sourceInfo.MoveTo(destPath);
                    Log.OnMove(accountFolderPath, username + FileWebDavUtils.AdditionalCommentToLog);
                }
                catch
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                }
            }
            else if (source is DavFile)
            {
                // Source location is a file

                // Get source file
                FileInfo sourceInfo = info as FileInfo;
                DavLockPropertyCollection lockProp;

                // Check if source file doesn't contains any locked files
                lockProp = FileWebDavUtils.GetLocksInfo(sourceInfo.FullName);
                // A locked source file is reported as Locked and left in place.
                if (lockProp != null && lockProp.Count > 0)
                {
                    this.AddProcessErrorResource(new DavFile(sourceInfo.Name, requestPath), WebDAVStatusCode.Locked);
                    return;
                }

                // If destination file already exists
                //  It means that we whether
                //  rename file in the same location
                //  or move file to another location
                if (isResourceExists)
                {
                    // Check if destination file doesn't contains any locked files
                    lockProp = FileWebDavUtils.GetLocksInfo(destPath);
                    if (lockProp != null && lockProp.Count > 0)
                    {
                        this.AddProcessErrorResource(new DavFile(Path.GetFileName(destPath), this.RequestDestination), WebDAVStatusCode.Locked);
                        return;
                    }

                    // Delete destination file
                    try
                    {
                        // The read-only flag is cleared so the existing destination file can be
                        // deleted before MoveTo, which throws if the target exists.
                        File.SetAttributes(destPath, FileAttributes.Normal);
                        File.Delete(destPath);
                    }
                    catch
                    {
                        this.AbortRequest(WebDAVStatusCode.Forbidden);
                        return;
                    }
                }

                // Move source file to destination file
                try
                {
                    sourceInfo.MoveTo(destPath);
                    Log.OnMove(accountFolderPath, username + FileWebDavUtils.AdditionalCommentToLog);
                }
                catch
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                }
            }
            else
            {
                // Unknown source type
                this.AbortRequest(WebDAVStatusCode.BadGateway);
            }

        }

        /// <summary>
        /// Same depth-first attribute reset as in DavDelete, used before removing an existing
        /// destination folder.
        /// </summary>
        private void ClearReadOnly(string dirPath)
        {
            //Clear read only attributes from files
            foreach (string filePath in Directory.GetFiles(dirPath))
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
            }
            //Go deeper over folder tree
            foreach (string innerDirPath in Directory.GetDirectories(dirPath))
            {
                ClearReadOnly(innerDirPath);
            }
        }
    }
}
