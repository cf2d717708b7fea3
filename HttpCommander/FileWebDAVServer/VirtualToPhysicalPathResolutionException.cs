/*
 * ApplicationException subtype whose constructor accepts a virtual path and the causing exception.
 */
using System;

namespace HttpCommander.FileWebDAVServer
{
    class VirtualToPhysicalPathResolutionException : ApplicationException
    {
        public VirtualToPhysicalPathResolutionException(string virtualPath, Exception ex)
        {

        }
    }
}
