using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using HttpCommander;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HttpCommander
{
    #region FileSystemEx
    /// <summary>
    /// Provides extended information about file system items on a particular directory.
    /// <para>Notes:
    /// Returns only the name of the file system entry and standard file attributes.
    /// The results collections do not include subdirectories or their files,
    /// nor the current or parent directory.
    /// </para>
    /// </summary>
    static class FileSystemEx
    {
        /// <summary>
        /// Gets all file system entries matching the search conditions
        /// from disk in the specified folder.
        /// </summary>
        /// <param name="path">A <see cref="String"/> representing the
        /// fully qualified path to the file or folder on disk. For example, "C:\MyDir\MyFile.txt".
        /// On Windows platforms, the max length of the path is 260 characters.</param>
        /// <returns>A <see cref="WIN32_FIND_DATA"/> object containing meta-information about file system entries.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is empty or a null reference.</exception>
        /// <exception cref="Win32Exception"><paramref name="path"/> is valid, but an OS error occurred.</exception>
        internal static IEnumerable<NativeMethods.WIN32_FIND_DATA> GetFileSystemEntries(string path)
        {
            #region Validate arguments
            // As this is an iterator, these checks and the Win32Exception run on the first
            // MoveNext, not when the method is called. The find handle stays open until
            // enumeration ends or the enumerator is disposed. A path that is only whitespace
            // counts as empty.
            if (string.IsNullOrEmpty(path) || (path = path.Trim()).Length == 0)
                throw new ArgumentNullException("path");
            #endregion

            // If the path does not end with a directory separator character then append one.
            if (path[path.Length - 1] != Path.DirectorySeparatorChar)
                path += Path.DirectorySeparatorChar;

            // Open the directory for enumeration.
            int errorCode = 0; // Error code from system call

            NativeMethods.WIN32_FIND_DATA findData = new NativeMethods.WIN32_FIND_DATA();

            // The "*" pattern lists every entry, and FindFirstFile fills findData with the first
            // one.
            using (SafeFindHandle findHandle = NativeMethods.FindFirstFile(path + "*", findData))
            {
                // Check whether we were able to enumerate the directory successfully?
                if (findHandle.IsInvalid)
                {
                    // Collect additional information on the failure.
                    errorCode = Marshal.GetLastWin32Error();
                    // ERROR_FILE_NOT_FOUND is valid here because if there are no matching files
                    // FindFirstFile() will fail with that error code.
                    if (NativeMethods.ERROR_FILE_NOT_FOUND != errorCode)
                        throw new Win32Exception(errorCode);

                    // An empty match yields an empty sequence rather than an error.
                    yield break;
                }

                // The first entry is already in findData, hence do-while. Each FindNextFile call
                // receives a new object, so entries already yielded are not overwritten.
                do
                {
                    // Skip "." and ".." pseudo-directories on NTFS file systems.
                    if ((findData.cFileName != ".") && (findData.cFileName != ".."))
                        yield return findData;
                }
                while (NativeMethods.FindNextFile(findHandle, findData = new NativeMethods.WIN32_FIND_DATA()));
            }
        }
    }
    #endregion
}
