using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace HttpCommander
{
    /// <summary>The Win32 declarations the back end calls (Windows only).</summary>
    internal static class NativeMethods
    {
        internal const int STD_INPUT_HANDLE = -10;
        internal const int STD_OUTPUT_HANDLE = -11;
        internal const int STD_ERROR_HANDLE = -12;
        internal const int STARTF_USESTDHANDLES = 0x00000100;
        internal const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const uint READ_CONTROL = 0x00020000;
        internal const uint WRITE_DAC = 0x00040000;
        internal const uint DESKTOP_READOBJECTS = 0x0001;
        internal const uint DESKTOP_WRITEOBJECTS = 0x0080;
        internal const uint DACL_SECURITY_INFORMATION = 0x00000004;
        internal const uint DUPLICATE_SAME_ACCESS = 0x00000002;
        internal const uint WAIT_OBJECT_0 = 0x00000000;
        internal const uint WAIT_TIMEOUT = 0x00000102;
        internal const int ERROR_FILE_NOT_FOUND = 2;
        internal const int ERROR_BAD_EXE_FORMAT = 193;
        internal const int ERROR_EXE_MACHINE_TYPE_MISMATCH = 216;
        internal const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
        internal const uint FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class SECURITY_ATTRIBUTES
        {
            public int nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            public IntPtr lpSecurityDescriptor = IntPtr.Zero;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class STARTUPINFO : IDisposable
        {
            public int cb = Marshal.SizeOf(typeof(STARTUPINFO));
            public IntPtr lpReserved = IntPtr.Zero;
            public string lpDesktop;
            public IntPtr lpTitle = IntPtr.Zero;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2 = IntPtr.Zero;
            public SafeFileHandle hStdInput = new SafeFileHandle(IntPtr.Zero, false);
            public SafeFileHandle hStdOutput = new SafeFileHandle(IntPtr.Zero, false);
            public SafeFileHandle hStdError = new SafeFileHandle(IntPtr.Zero, false);

            /// <summary>Closes the child's ends of the redirected pipes (the parent keeps its own).</summary>
            public void Dispose()
            {
                foreach (SafeFileHandle handle in new[] { hStdInput, hStdOutput, hStdError })
                    if (handle != null && !handle.IsInvalid)
                        handle.Close();
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class PROCESS_INFORMATION
        {
            public IntPtr hProcess = IntPtr.Zero;
            public IntPtr hThread = IntPtr.Zero;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class WIN32_FIND_DATA
        {
            public System.IO.FileAttributes dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateToken(IntPtr existingToken, int impersonationLevel, out IntPtr duplicateToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, SECURITY_ATTRIBUTES tokenAttributes,
            int impersonationLevel, int tokenType, ref IntPtr newToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            SECURITY_ATTRIBUTES processAttributes, SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, STARTUPINFO startupInfo, [Out] PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateProcess(string applicationName, string commandLine,
            SECURITY_ATTRIBUTES processAttributes, SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, STARTUPINFO startupInfo, [Out] PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CreatePipe(out SafeFileHandle readPipe, out SafeFileHandle writePipe, SECURITY_ATTRIBUTES pipeAttributes, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DuplicateHandle(IntPtr sourceProcess, SafeHandle sourceHandle, IntPtr targetProcess,
            out SafeFileHandle targetHandle, uint desiredAccess, bool inheritHandle, uint options);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetStdHandle(int stdHandle);

        [DllImport("kernel32.dll")]
        internal static extern int GetConsoleCP();

        [DllImport("kernel32.dll")]
        internal static extern int GetConsoleOutputCP();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateProcess(SafeProcessThreadHandle process, int exitCode);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint FormatMessage(uint flags, IntPtr source, uint messageId, uint languageId, StringBuilder buffer,
            uint size, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] arguments);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LookupPrivilegeName(string systemName, ref LUID luid, StringBuilder name, ref int nameLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAllPrivileges, IntPtr newState, int bufferLength,
            IntPtr previousState, out uint returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AccessCheck(byte[] securityDescriptor, IntPtr clientToken, uint desiredAccess, ref GENERIC_MAPPING mapping,
            byte[] privilegeSet, ref int privilegeSetLength, out uint grantedAccess, out bool accessStatus);

        [StructLayout(LayoutKind.Sequential)]
        internal struct GENERIC_MAPPING
        {
            public uint GenericRead;
            public uint GenericWrite;
            public uint GenericExecute;
            public uint GenericAll;
        }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetProcessWindowStation();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenWindowStation(string name, bool inherit, uint desiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetProcessWindowStation(IntPtr windowStation);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool CloseWindowStation(IntPtr windowStation);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenDesktop(string name, uint flags, bool inherit, uint desiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool CloseDesktop(IntPtr desktop);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetUserObjectSecurity(IntPtr obj, ref uint requested, IntPtr descriptor, uint length, out uint lengthNeeded);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetUserObjectSecurity(IntPtr obj, ref uint information, byte[] descriptor);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(ref IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFindHandle FindFirstFile(string fileName, [Out] WIN32_FIND_DATA findData);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool FindNextFile(SafeFindHandle findFile, [Out] WIN32_FIND_DATA findData);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FindClose(IntPtr findFile);

        internal const int NERR_Success = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DFS_INFO_3
        {
            public string EntryPath;
            public string Comment;
            public uint State;
            public uint NumberOfStorages;
            public IntPtr Storage;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DFS_STORAGE_INFO
        {
            public uint State;
            public string ServerName;
            public string ShareName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHARE_INFO_2
        {
            public string NetName;
            public uint Type;
            public string Remark;
            public uint Permissions;
            public uint MaxUses;
            public uint CurrentUses;
            public string Path;
            public string Password;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetDfsGetInfo(string dfsEntryPath, string serverName, string shareName, int level, out IntPtr buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr buffer);

        [DllImport("netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, int length);
    }

    /// <summary>A process or thread handle of CreateProcess, closed with CloseHandle.</summary>
    internal sealed class SafeProcessThreadHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProcessThreadHandle() : base(true) { }

        internal void InitialSetHandle(IntPtr value)
        {
            SetHandle(value);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>A search handle of FindFirstFile, closed with FindClose.</summary>
    internal sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeFindHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.FindClose(handle);
        }
    }
}
