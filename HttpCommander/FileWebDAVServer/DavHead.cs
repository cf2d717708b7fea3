/*
 * Answers a WebDAV HEAD request for one file. The constructor subscribes the handler to the base
 * class's request event. The handler maps the request URL to a disk path and rejects a missing
 * file with NotFound. When the mapping reports a base path, it also checks download permission.
 * Otherwise it publishes a DavFile built from the file's metadata through Resource.
 */
using System;

using Sphorium.WebDAV.Server.Framework.Resources;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Collections;
using System.IO;

namespace HttpCommander.FileWebDAVServer
{
    public sealed class DavHead : DavHeadBase
    {
        public DavHead()
        {
            ProcessDavRequest += DavHead_ProcessDavRequest;
        }

        private void DavHead_ProcessDavRequest(object sender, EventArgs e)
        {
            string url = HttpApplication.Request.Url.AbsoluteUri;
            // Trailing slashes are removed so "…/a.txt/" and "…/a.txt" yield the same key and
            // path.
            string keyPath = url.TrimEnd('/');
            bool isBase;
            string filePath = FileWebDavUtils.GetPhysicalPath(keyPath, out isBase);
            // File.Exists is false for directories, so a folder URL ends in NotFound here.
            filePath = filePath.TrimEnd('\\');
            if (!File.Exists(filePath))
            {
                AbortRequest(Sphorium.WebDAV.Server.Framework.Enumerators.WebDAVStatusCode.NotFound);
            }
            else
            {
                FileInfo fileInfo = new FileInfo(filePath);

                if (isBase)
                {
                    bool isAllowed = false;
                    // If reading the permission throws, isAllowed stays false and the request is
                    // refused as Forbidden.
                    try
                    {
                        Permission p = Utils.GetCurrentPermission(fileInfo.DirectoryName);
                        isAllowed = p.Download;
                    }
                    catch { }

                    if (!isAllowed)
                    {
                        AbortRequest(Sphorium.WebDAV.Server.Framework.Enumerators.WebDAVStatusCode.Forbidden);
                        return;
                    }
                }
             

                DavFile result = new DavFile(fileInfo.Name, keyPath);
                result.CreationDate = fileInfo.CreationTime;
                // Only the modification time is converted to UTC; the creation date stays local.
                result.LastModified = fileInfo.LastWriteTime.ToUniversalTime();

                // requestd locks
                DavLockPropertyCollection users = FileWebDavUtils.GetLocksInfo(fileInfo.FullName);

                // A null or empty lock collection leaves ActiveLocks unchanged.
                if (users != null && users.Count > 0)
                {
                    foreach (Sphorium.WebDAV.Server.Framework.Classes.DavLockProperty l in users) result.ActiveLocks.Add(l);
                }

                result.SupportsExclusiveLock = true;
                result.SupportsSharedLock = true;
                result.ContentLength = fileInfo.Length;

                this.Resource = result;
            }
        }
    }
}
