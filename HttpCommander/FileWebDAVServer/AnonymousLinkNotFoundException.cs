/*
 * Declares two ApplicationException subtypes with parameterless constructors, so callers can tell
 * the two failures apart by type alone.
 */
using System;

namespace HttpCommander.FileWebDAVServer
{
    class AnonymousLinkNotFoundException : ApplicationException
    {
        public AnonymousLinkNotFoundException()
        {
        }
    }

    class AnonymousLinkPasswordException : ApplicationException
    {
        public AnonymousLinkPasswordException()
        {
        }
    }
}
