using System;

namespace HttpCommander
{
    /// <summary>
    /// Class for working with WinNT paths.
    /// </summary>
    class WinNTPath
    {
        /// <summary>
        /// Parses WinNT object ADs path into server and path components.
        /// </summary>
        /// <param name="path">ADsPath for WinNT object.</param>
        /// <param name="server">Variable for server component.</param>
        /// <param name="objectPath">Variable for WinNT object path component.</param>
        /// <returns>Returns true if path is valid, otherwise false.</returns>
        public static bool ParseWinNTPath(string path, out string server, out string objectPath)
        {
            // Initialize
            server = null;
            objectPath = null;

            if (path == null)
                return false;

            if (!path.StartsWith("WinNT://"))
                return false;

            int pos = "WinNT://".Length;

            int slash = path.IndexOf('/', pos);
            // With no slash, the whole remainder is the server and objectPath is empty, not null.
            if (slash == -1)
            {
                server = path.Substring(pos);
                objectPath = "";
            }
            else
            {
                server = path.Substring(pos, slash - pos);
                objectPath = path.Substring(slash + 1);
            }

            return true;
        }
    }
}
