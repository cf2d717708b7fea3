/*
 * Resolves a COM type from its ProgID, either on the local machine or on a named server. Only the
 * "class string is not valid" failure becomes a null result, so callers can tell an unregistered
 * ProgID apart from every other COM error, which still propagates.
 */
using System;

using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace HttpCommander
{
    // http://www.codeproject.com/Articles/17025/Creating-Microsoft-Excel-spreadsheets-without-usin
    internal static class COMHelper
    {
        internal static Type TryGetTypeLocal(string progID)
        {
            try
            {
                // Passing true makes an unknown ProgID throw a COMException instead of returning
                // null, so its error code can be checked below.
                var ty = Type.GetTypeFromProgID(progID, true);
                return ty;

            }
            catch (COMException comEx)
            {
                if (comEx.ErrorCode == errClassString)
                {
                    // Catch only "Class string is not valid" error.
                    return null;
                }
                else
                {
                    // A bare throw rethrows the original exception with its stack trace, so any
                    // other COM failure reaches the caller unchanged.
                    throw;
                }
            }
        }

        internal static Type TryGetTypeRemote(string progID, string server)
        {
            try
            {
                // Same lookup as TryGetTypeLocal, except that the ProgID is resolved on the given
                // server.
                var ty = Type.GetTypeFromProgID(progID, server, true);
                return ty;

            }
            catch (COMException comEx)
            {
                if (comEx.ErrorCode == errClassString)
                {
                    // Catch only "Class string is not valid" error.
                    return null;
                }
                else
                {
                    throw;
                }
            }
        }
         
        // Gets the value "Class string is not valid" error code.
        private const int errClassString = unchecked((int)0x800401F3);
    }
}
