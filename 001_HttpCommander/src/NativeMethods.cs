using System;
using System.Runtime.InteropServices;

namespace HttpCommander
{
    /// <summary>The Win32 declarations the back end calls (Windows only).</summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateToken(IntPtr existingToken, int impersonationLevel, out IntPtr duplicateToken);
    }
}
