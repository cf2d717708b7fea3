using System;
using Sphorium.WebDAV.Server.Framework.BaseClasses;
using Sphorium.WebDAV.Server.Framework;

namespace HttpCommander.FileWebDAVServer
{
    /// <summary>
    /// class to handle WebDAV options requests
    /// </summary>
    public sealed class DavOptions : DavOptionsBase
    {
        /// <summary>
        /// construct a new custom WebDAV OPTIONS class
        /// </summary>
        public DavOptions()
            : base()
        {
            // The handler is attached in the constructor, so every OPTIONS request answers with
            // the shared FileWebDavUtils method list instead of a per-request one.
            base.ProcessDavRequest += new DavMethodBase.DavProcessEventHandler(DavOptions_ProcessDavRequest);
        }

        /// <summary>
        /// event handler to process to DAV options request
        /// </summary>
        private void DavOptions_ProcessDavRequest(object sender, EventArgs e)
        {
            //get all supported methods
            base.SupportedHttpMethods = FileWebDavUtils.SupportedWebDAVMethods;
        }
    }
}
