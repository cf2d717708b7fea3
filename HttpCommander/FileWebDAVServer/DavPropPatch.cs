using System;
using System.IO;
using Sphorium.WebDAV.Server.Framework.Collections;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using Sphorium.WebDAV.Server.Framework.Resources;


namespace HttpCommander.FileWebDAVServer
{
    public sealed class DavPropPatch : DavPropPatchBase
    {
        public DavPropPatch() : base()
        {
            this.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavPropPatch_ProcessDavRequest);
            this.PostProcessDavRequest += new DavMethodBase.DavRequestEventHandler(DavPropPatch_PostProcessDavRequest);
        }

        // Process PROPPATCH method
        private void DavPropPatch_ProcessDavRequest(object sender, EventArgs e)
        {
            // Setup some working varaibles
            // Working items
            DavResourceBase resource = null;
            string requestPath = this.HttpApplication.Request.Url.AbsoluteUri.TrimEnd('/');

            bool isValid = true;
            // The trailing backslash is trimmed so that GetFileName and GetDirectoryName see the
            // file, e.g. "C:\a\b.txt".
            string resourceRequestPath = FileWebDavUtils.GetPhysicalPath(requestPath, out isValid).TrimEnd('\\');

            // Check object type
            if (File.Exists(resourceRequestPath))
            {
                // Paths that are not existing files skip this block, so no abort happens and
                // nothing is patched.
                if (!isValid)
                {
                    // Incorrect request
                    this.AbortRequest(WebDAVStatusCode.BadRequest);
                    return;
                }

                var HasPermissionToModify = false;
                // Any failure while reading permissions leaves modify denied, and the request ends
                // as Forbidden.
                try
                {
                    // Modify rights are taken from the containing directory, not from the file
                    // itself.
                    Permission dirPerm = Utils.GetCurrentPermission(Path.GetDirectoryName(resourceRequestPath));
                    HasPermissionToModify = dirPerm.Modify;
                }
                catch
                {
                }
                if (!HasPermissionToModify)
                {
                    this.AbortRequest(WebDAVStatusCode.Forbidden);
                    return;
                }

                // Create resource info holder
                resource = new DavFile(Path.GetFileName(resourceRequestPath), requestPath);
                // Post-processing reads these properties back from here and saves them only on a
                // 207 response.
                this.PatchedResource = resource;

                // Get old custom properties
                DavPropertyCollection resProperties =
                    FileWebDavUtils.GetCustomPropertyInfo(resourceRequestPath);

                // With no stored properties, patching starts from an empty set.
                if (resProperties == null)
                    resProperties = new DavPropertyCollection();

                // Remove properies
                foreach (DavProperty prop in this.RequestDeleteProperties)
                {
                    resProperties.Remove(prop.Name);
                }

                // Replace or add properies
                // If property in the collection, than it will be replaced
                // If no property with the same name in collection, than it will be added
                foreach (DavProperty prop in this.RequestModifyProperties)
                {
                    // Try to find property
                    DavProperty foundProp = resProperties[prop.Name];
                    // Removing first means a set property replaces the stored one rather than
                    // sitting beside it under the same name.
                    if (foundProp != null)
                        // We must remove it before adding updated one
                        resProperties.Remove(prop.Name);

                    resProperties.Add(prop);
                }

                // Update resource info holder
                resource.CustomProperties.Copy(resProperties);
            }
        }

        // Post-processing PROPPATCH method
        private void DavPropPatch_PostProcessDavRequest(object sender, EventArgs e)
        {
            // Check if this operation was sucessfull
            if (this.HttpResponseCode == 207)
            {
                // Get phisical resource path
                bool isValid = true;
                string accountFolderPath;
                string requestPath = this.HttpApplication.Request.Url.AbsoluteUri.TrimEnd('/');
                // The path is resolved again here because this overload also returns the account
                // folder used in the log entry.
                string resourceRequestPath = FileWebDavUtils.GetPhysicalPath(requestPath, out isValid, out accountFolderPath).TrimEnd('\\');

                // Check object type
                if (File.Exists(resourceRequestPath))
                {
                    // Apply patched properties to resource
                    DavPropertyCollection resProperties = this.PatchedResource.CustomProperties;
                    FileWebDavUtils.SetCustomPropertyInfo(resourceRequestPath, resProperties);
                    Log.OnModify(accountFolderPath + FileWebDavUtils.AdditionalCommentToLog);
                }
            }
        }
    }
}
