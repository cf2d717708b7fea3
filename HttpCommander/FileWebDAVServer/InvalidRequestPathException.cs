/*
 * Declares an ApplicationException subtype whose constructor takes a URI string.
 */
using System;

namespace HttpCommander.FileWebDAVServer
{
    class InvalidRequestPathException : ApplicationException
    {
        public InvalidRequestPathException(string uri)
        {
        }
    }
}
