using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace HttpCommander
{
    /// <summary>
    /// Run the specified command line as a user.
    /// </summary>
    class ProcessAsUser : IDisposable
    {
        #region Public methods

        /// <summary>
        /// Initializes a new instance of the ProcessAsUser class.
        /// </summary>
        public ProcessAsUser()
        {
            haveProcessId = false;
            haveProcessHandle = false;
            exited = false;
            isWindowStationUpdated = false;
            disposed = false;
            outputStreamReadMode = StreamReadMode.undefined;
            errorStreamReadMode = StreamReadMode.undefined;
            BeginOutputReadCalled = false;
            BeginErrorReadCalled = false;
        }

        /// <summary>
        /// Gets or sets the properties to pass to the Start method of the Process.
        /// </summary>
        public ProcessAsUserStartInfo StartInfo
        {
            get
            {
                // The getter creates an empty StartInfo on first access, so it never returns null.
                // The setter rejects null.
                if (startInfo == null)
                {
                    startInfo = new ProcessAsUserStartInfo();
                }

                return startInfo;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                startInfo = value;
            }
        }

        /// <summary>
        /// Release all the resourced used by this ProcessAsUser component.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // Close runs first, while startInfo still exists. startInfo is disposed only
                // afterwards.
                Close();

                if (startInfo != null)
                {
                    startInfo.Dispose();
                    startInfo = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a process is associated with this component.
        /// </summary>
        /// <value><b>true</b> if a process is associated with this component, otherwise <b>false</b>.</value>
        private bool Associated
        {
            get { return haveProcessId || haveProcessHandle; }
        }

        /// <summary>
        /// Disconnects the ProcessAsUser component from the process.
        /// </summary>
        public void Close()
        {
            if (Associated)
            {
                // Only the handle and id are cleared here. The read modes and the
                // Begin...ReadCalled flags are left as they are.
                if (haveProcessHandle)
                {
                    processHandle.Close();
                    processHandle = null;
                    haveProcessHandle = false;
                }

                haveProcessId = false;

                // The DACL entries must be removed while targetToken is still open, because the
                // SID is read from that token again. That is why this call comes before
                // CloseHandle.
                RestoreWindowSubsystem(targetToken);

                if (targetToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(targetToken);
                    targetToken = IntPtr.Zero;
                }

                standardOutput = null;
                standardInput = null;
                standardError = null;
                exited = false;
                output = null;
                error = null;
            }
        }

        /// <summary>
        /// Starts a process using the values of the StartInfo component.
        /// </summary>
        /// <returns><b>true</b> if a process resource is started.</returns>
        public bool Start()
        {
            // Any earlier process is released first. Its handle, token, window station changes and
            // streams are not carried into the new start.
            Close();

            if (String.IsNullOrEmpty(StartInfo.FileName))
            {
                throw new InvalidOperationException("File name is missing");
            }
            else if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            ProcessAsUserStartInfo startInfo = StartInfo;

            if (startInfo.Token != IntPtr.Zero)
            {
                // CreateProcessAsUser needs a primary token, so the supplied token is duplicated.
                // The duplicate belongs to this instance and is closed in Close. It is also made
                // when no token is supplied, because the environment block and the window station
                // changes both need it.
                targetToken = ConvertImpersonationToPrimaryToken(startInfo.Token);
            }
            else
            {
                System.Security.Principal.WindowsIdentity wi = System.Security.Principal.WindowsIdentity.GetCurrent();
                targetToken = ConvertImpersonationToPrimaryToken(wi.Token);
                // wi owns the token handle behind wi.Token. The raw IntPtr alone does not keep wi
                // alive, so the identity must survive until DuplicateTokenEx has used the handle.
                GC.KeepAlive(wi);
            }

            bool result = false;
            Int32 error = 0;
            string commandLine = BuildCommandLine(startInfo.FileName, startInfo.Arguments);
            NativeMethods.STARTUPINFO si = new NativeMethods.STARTUPINFO();
            NativeMethods.PROCESS_INFORMATION pi = new NativeMethods.PROCESS_INFORMATION();
            SafeProcessThreadHandle hProcess = new SafeProcessThreadHandle();
            SafeProcessThreadHandle hThread = new SafeProcessThreadHandle();
            Microsoft.Win32.SafeHandles.SafeFileHandle hStandardInputWritePipe = null;
            Microsoft.Win32.SafeHandles.SafeFileHandle hStandardOutputReadPipe = null;
            Microsoft.Win32.SafeHandles.SafeFileHandle hStandardErrorReadPipe = null;
            IntPtr environmentBlockPtr = IntPtr.Zero;
            WindowsImpersonationContext impersonationContext = null;

            try
            {
                // Set up the handles used for I/O redirection
                SetUpIOProcessHandles(startInfo, si,
                                      ref hStandardInputWritePipe,
                                      ref hStandardOutputReadPipe,
                                      ref hStandardErrorReadPipe);

                // With a null desktop, the child uses the same window station and desktop as this
                // process.
                si.lpDesktop = null;

                // Setup the priority class, the unicode environment and whether it needs a new console
                uint processFlags = 0x00000420; // NORMAL_PRIORITY_CLASS | CREATE_UNICODE_ENVIRONMENT
                if (startInfo.CreateNoWindow)
                {
                    processFlags |= 0x08000000; // CREATE_NO_WINDOW
                }

                string workingDir = startInfo.WorkingDirectory;
                if (String.IsNullOrEmpty(workingDir))
                {
                    workingDir = System.Environment.CurrentDirectory;
                }

                // The block is built for the target token. It is Unicode, which is why
                // CREATE_UNICODE_ENVIRONMENT is part of processFlags. It is freed in the finally
                // block once process creation has returned, whether it succeeded or not.
                environmentBlockPtr = GetEnvironmentBlock(targetToken);

                // The DACLs of winsta0 and its default desktop are changed only when this process
                // runs on an interactive window station.
                if (WindowStation.IsInteractive())
                {
                    // Prepare the window station for the user
                    PrepareWindowSubsystem(targetToken);
                }

                // Ensure the current process has "SeAssignPrimaryTokenPrivilege" and "SeIncreaseQuotaPrivilege"
                CheckPrivileges();

                // Impersonate the target user while the process is created
                if (startInfo.Token != IntPtr.Zero)
                {
                    // Impersonation is used only when the caller supplied a token. With the
                    // current identity, CreateProcess runs under this process's own token.
                    System.Security.Principal.WindowsIdentity wi = new System.Security.Principal.WindowsIdentity(targetToken);
                    impersonationContext = wi.Impersonate();
                }

                if (startInfo.Token != IntPtr.Zero)
                {
                    result = NativeMethods.CreateProcessAsUser(
                        targetToken,
                        null, // Application Name
                        commandLine, // Command Line
                        null, // Process Handle Attributes
                        null, // Thread Handle Attributes
                        true, // Inherit Handles
                        processFlags, // Creation Flags
                        environmentBlockPtr, // Environment
                        workingDir, // Working Directory
                        si, // Startup Info
                        pi); // Process Information
                }
                else
                {
                    result = NativeMethods.CreateProcess(
                        null, // Application Name
                        commandLine, // Command Line
                        null, // Process Handle Attributes
                        null, // Thread Handle Attributes
                        true, // Inherit Handles
                        processFlags, // Creation Flags
                        environmentBlockPtr, // Environment
                        workingDir, // Working Directory
                        si, // Startup Info
                        pi); // Process Information
                }

                if (!result)
                {
                    // The error is read immediately after the create call, before any other
                    // platform call can overwrite the last Win32 error.
                    error = Marshal.GetLastWin32Error();
                }

                // Any handles returned are wrapped before the failure is thrown. That way each one
                // is owned by a SafeHandle in every case.
                if (pi.hProcess != IntPtr.Zero && pi.hProcess != NativeMethods.INVALID_HANDLE_VALUE)
                {
                    hProcess.InitialSetHandle(pi.hProcess);
                }

                if (pi.hThread != IntPtr.Zero && pi.hThread != NativeMethods.INVALID_HANDLE_VALUE)
                {
                    hThread.InitialSetHandle(pi.hThread);
                }

                if (!result)
                {
                    ThrowStartProcessExeception(error);
                }
            }
            catch
            {
                // On any failure, the ACEs added for the window station and desktop are removed
                // again. This only happens if PrepareWindowSubsystem got as far as setting
                // isWindowStationUpdated.
                RestoreWindowSubsystem(targetToken);
                throw;
            }
            finally
            {
                // Impersonation is always undone before Start returns or throws. The calling
                // thread must not keep the target user's identity.
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    impersonationContext = null;
                }

                if (environmentBlockPtr != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environmentBlockPtr);
                    environmentBlockPtr = IntPtr.Zero;
                }

                si.Dispose();
            }

            // Redirect I/O
            RedirectProcessIO(hStandardInputWritePipe, hStandardOutputReadPipe, hStandardErrorReadPipe);

            bool started = false;
            // Success is decided by the process handle. The thread handle is not needed
            // afterwards, so it is closed straight away.
            if (!hProcess.IsInvalid)
            {
                SetProcessHandle(hProcess); // Set the process handle and the flag that indicates it's value is valid.
                SetProcessId((int)pi.dwProcessId); // Set the process id and the flag that indicates it's value is valid i.e. process id is valid.
                hThread.Close();
                started = true;
            }

            return started;
        }

        #endregion

        #region Private (support) methods

        /// <summary>
        /// Setup the handles used for process I/O redirection.
        /// </summary>
        /// <param name="startInfo">Supplies some details for process creation.</param>
        /// <param name="startupInfo">Part of the process creation internal machinery.</param>
        /// <param name="hStandardInputWritePipe">Handle to redirected stdin.</param>
        /// <param name="hStandardOutputReadPipe">Handle to redirected stdout.</param>
        /// <param name="hStandardErrorReadPipe">Handle to redirected stderr.</param>
        private void SetUpIOProcessHandles(ProcessAsUserStartInfo startInfo, NativeMethods.STARTUPINFO startupInfo,
                                           ref Microsoft.Win32.SafeHandles.SafeFileHandle hStandardInputWritePipe,
                                           ref Microsoft.Win32.SafeHandles.SafeFileHandle hStandardOutputReadPipe,
                                           ref Microsoft.Win32.SafeHandles.SafeFileHandle hStandardErrorReadPipe)
        {
            // If nothing is redirected, the STARTUPINFO handles and flags are left untouched.
            if (startInfo.RedirectStandardInput ||
                startInfo.RedirectStandardOutput ||
                startInfo.RedirectStandardError)
            {
                if (startInfo.RedirectStandardInput)
                {
                    CreatePipe(out hStandardInputWritePipe, out startupInfo.hStdInput, true);
                }
                else
                {
                    // STARTF_USESTDHANDLES makes the child use all three handles from STARTUPINFO.
                    // Any stream that is not redirected therefore gets this process's own standard
                    // handle. ownsHandle is false, so that handle is never closed here.
                    startupInfo.hStdInput = new Microsoft.Win32.SafeHandles.SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE), false);
                }

                if (startInfo.RedirectStandardOutput)
                {
                    CreatePipe(out hStandardOutputReadPipe, out startupInfo.hStdOutput, false);
                }
                else
                {
                    startupInfo.hStdOutput = new Microsoft.Win32.SafeHandles.SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_OUTPUT_HANDLE), false);
                }

                if (startInfo.RedirectStandardError)
                {
                    CreatePipe(out hStandardErrorReadPipe, out startupInfo.hStdError, false);
                }
                else
                {
                    startupInfo.hStdError = new Microsoft.Win32.SafeHandles.SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_ERROR_HANDLE), false);
                }

                startupInfo.dwFlags = NativeMethods.STARTF_USESTDHANDLES;
            }
        }

        /// <summary>
        /// Wrap the parent ends of the redirected pipes in streams.
        /// </summary>
        /// <param name="hStandardInputWritePipe">Handle to redirected stdin.</param>
        /// <param name="hStandardOutputReadPipe">Handle to redirected stdout.</param>
        /// <param name="hStandardErrorReadPipe">Handle to redirected stderr.</param>
        private void RedirectProcessIO(Microsoft.Win32.SafeHandles.SafeFileHandle hStandardInputWritePipe,
                                       Microsoft.Win32.SafeHandles.SafeFileHandle hStandardOutputReadPipe,
                                       Microsoft.Win32.SafeHandles.SafeFileHandle hStandardErrorReadPipe)
        {
            if (startInfo.RedirectStandardInput)
            {
                // AutoFlush sends every write to the child at once, instead of holding it in the
                // 1024-byte buffer. Input uses the console input code page.
                standardInput = new StreamWriter(new FileStream(hStandardInputWritePipe, FileAccess.Write, DefaultBufferSize, false), Encoding.GetEncoding(NativeMethods.GetConsoleCP()), DefaultBufferSize);
                standardInput.AutoFlush = true;
            }

            if (startInfo.RedirectStandardOutput)
            {
                Encoding standardOutputEncoding = startInfo.StandardOutputEncoding != null ? startInfo.StandardOutputEncoding : Encoding.GetEncoding(NativeMethods.GetConsoleOutputCP());
                // The given encoding is used unless a byte order mark in the stream overrides it.
                // Without a given encoding, the console output code page is used.
                standardOutput = new StreamReader(new FileStream(hStandardOutputReadPipe, FileAccess.Read, DefaultBufferSize, false), standardOutputEncoding, true, DefaultBufferSize);
            }

            if (startInfo.RedirectStandardError)
            {
                Encoding standardErrorEncoding = startInfo.StandardErrorEncoding != null ? startInfo.StandardErrorEncoding : Encoding.GetEncoding(NativeMethods.GetConsoleOutputCP());
                standardError = new StreamReader(new FileStream(hStandardErrorReadPipe, FileAccess.Read, DefaultBufferSize, false), standardErrorEncoding, true, DefaultBufferSize);
            }
        }

        /// <summary>
        /// Enable the privileges "SeAssignPrimaryTokenPrivilege" and "SeIncreaseQuotaPrivilege".
        /// </summary>
        private static IntPtr EnableCreateProcessAsUserPrivileges()
        {
            IntPtr oldStatePtr = IntPtr.Zero;
            IntPtr newStatePtr = IntPtr.Zero;
            bool continueWork = false;

            System.Security.Principal.WindowsIdentity currentProcessIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();

            try
            {
                int length = Marshal.SizeOf(typeof(uint)) + (2 * Marshal.SizeOf(typeof(NativeMethods.LUID_AND_ATTRIBUTES)));

                oldStatePtr = Marshal.AllocHGlobal(length);
                if (oldStatePtr == IntPtr.Zero)
                {
                    throw new OutOfMemoryException();
                }

                newStatePtr = Marshal.AllocHGlobal(length);
                if (newStatePtr == IntPtr.Zero)
                {
                    throw new OutOfMemoryException();
                }

                // Set up the TOKEN_PRIVILEGES structure
                Marshal.WriteInt32(oldStatePtr, 2); // Privilege count (we always send 'SeAssignPrimaryTokenPrivilege' and 'SeIncreaseQuotaPrivilege')
                long oldStateIter = oldStatePtr.ToInt64() + Marshal.SizeOf(typeof(uint));

                NativeMethods.LUID_AND_ATTRIBUTES luidAndAttributes = new NativeMethods.LUID_AND_ATTRIBUTES();

                // Set the attributes from the current process
                luidAndAttributes.Attributes = NativeMethods.SE_PRIVILEGE_ENABLED;
                if (!NativeMethods.LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", out luidAndAttributes.Luid))
                {
                    throw new Win32Exception();
                }

                Marshal.StructureToPtr(luidAndAttributes, new System.IntPtr(oldStateIter), false);
                oldStateIter += Marshal.SizeOf(luidAndAttributes);

                luidAndAttributes.Attributes = NativeMethods.SE_PRIVILEGE_ENABLED;
                if (!NativeMethods.LookupPrivilegeValue(null, "SeAssignPrimaryTokenPrivilege", out luidAndAttributes.Luid))
                {
                    throw new Win32Exception();
                }

                Marshal.StructureToPtr(luidAndAttributes, new System.IntPtr(oldStateIter), false);

                uint sizeNeeded = 0;
                if (!NativeMethods.AdjustTokenPrivileges(currentProcessIdentity.Token, false, oldStatePtr, length, newStatePtr, out sizeNeeded))
                {
                    throw new Win32Exception();
                }

                continueWork = true;

                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode == 1300) // ERROR_NOT_ALL_ASSIGNED
                {
                    // AdjustTokenPrivileges returns true even when it fails with this particular error
                    throw new Win32Exception(1314); // ERROR_PRIVILEGE_NOT_HELD
                }
            }
            catch
            {
                if (newStatePtr != IntPtr.Zero)
                {
                    if (continueWork)
                    {
                        uint sizeNeeded;
                        NativeMethods.AdjustTokenPrivileges(currentProcessIdentity.Token, false, newStatePtr, 0, IntPtr.Zero, out sizeNeeded);
                    }
                }

                if (newStatePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(newStatePtr);
                    newStatePtr = IntPtr.Zero;
                }

                throw;
            }
            finally
            {
                if (oldStatePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(oldStatePtr);
                }
            }

            GC.KeepAlive(currentProcessIdentity);
            return newStatePtr; // Return saved state
        }

        /// <summary>
        /// Check if user has "SeAssignPrimaryTokenPrivilege" and "SeIncreaseQuotaPrivilege".
        /// </summary>
        private static void CheckPrivileges()
        {
            System.Security.Principal.WindowsIdentity wi = null;
            System.Security.Principal.WindowsImpersonationContext wik = null;

            try
            {
                // Impersonate(IntPtr.Zero) reverts the thread to the process identity. The
                // privileges checked below therefore belong to the process token, not to any
                // impersonated user.
                wik = System.Security.Principal.WindowsIdentity.Impersonate(IntPtr.Zero);
                wi = System.Security.Principal.WindowsIdentity.GetCurrent(false);
            }
            finally
            {
                if (wik != null)
                {
                    wik.Undo();
                    wik = null;
                }
            }

            // Presence in the list is enough here. The attributes of each privilege are not
            // examined.
            List<PrivilegeAndAttributes> privilegeAndAttributes = Token.GetPrivileges(wi.Token);

            bool foundAssignPrimaryTokenPrivilege = false;
            bool foundIncreaseQuotaPrivilege = false;

            for (int index = 0; index < privilegeAndAttributes.Count; index++)
            {
                if (privilegeAndAttributes[index].Privilege == "SeAssignPrimaryTokenPrivilege")
                    foundAssignPrimaryTokenPrivilege = true;

                if (privilegeAndAttributes[index].Privilege == "SeIncreaseQuotaPrivilege")
                    foundIncreaseQuotaPrivilege = true;
            }

            GC.KeepAlive(wi);

            if ((!foundAssignPrimaryTokenPrivilege) || (!foundIncreaseQuotaPrivilege))
            {
                throw new Win32Exception(1314); // ERROR_PRIVILEGE_NOT_HELD
            }
        }

        #region Window Subsystem Processing

        /// <summary>
        /// Prepare the window station for the user.
        /// </summary>
        private void PrepareWindowSubsystem(IntPtr hToken)
        {
            //
            // The user need access to WindowStation and Desktop for CreateProcessAsUser
            // Otherwise the new process will crash with:
            // "The application failed to initialize properly (0x0000142)."
            // Security identifier (SID) for new user will be added to windows station and
            // desktop objects security descriptor discretionary access control lists (DACL) 
            // for additional access rights.
            //
            ProcessWindowSubsystem(hToken, new WindowSubsystemAction(PrepareWindowSubsystemAction));
            // The flag is set only after both ACEs were added successfully. Close and the catch in
            // Start rely on it to undo the changes exactly once.
            isWindowStationUpdated = true;
        }

        /// <summary>
        /// Restore the window station security descriptor.
        /// </summary>
        private void RestoreWindowSubsystem(IntPtr hToken)
        {
            //
            // Undo security changes on window station and destop objects
            //
            if (isWindowStationUpdated)
            {
                ProcessWindowSubsystem(hToken, new WindowSubsystemAction(RestoreWindowSubsystemAction));
                // The flag is cleared after a restore, so a second Close or Dispose does not try
                // to remove the ACEs again.
                isWindowStationUpdated = false;
            }
        }

        /// <summary>
        /// Process the window station.
        /// </summary>
        private static void ProcessWindowSubsystem(IntPtr hToken, WindowSubsystemAction action)
        {
            IntPtr oldWinStaForThread = IntPtr.Zero;
            IntPtr hwinsta = IntPtr.Zero;
            IntPtr hdesk = IntPtr.Zero;
            SecurityIdentifier sid = null;

            try
            {
                // Save current window station
                oldWinStaForThread = NativeMethods.GetProcessWindowStation();
                // The handle from GetProcessWindowStation is only saved here and is never closed.
                // Only hwinsta and hdesk are closed below.
                if (oldWinStaForThread == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // Change window station to WinSta0
                hwinsta = NativeMethods.OpenWindowStation(
                    "winsta0",
                    false,
                    NativeMethods.READ_CONTROL | NativeMethods.WRITE_DAC);
                if (hwinsta == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                if (!NativeMethods.SetProcessWindowStation(hwinsta))
                {
                    throw new Win32Exception();
                }

                // Get current desktop
                hdesk = NativeMethods.OpenDesktop(
                    "default",
                    0,
                    false,
                    NativeMethods.READ_CONTROL |
                    NativeMethods.WRITE_DAC |
                    NativeMethods.DESKTOP_READOBJECTS |
                    NativeMethods.DESKTOP_WRITEOBJECTS);
                if (hdesk == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // Restore window station
                try
                {
                    if (!NativeMethods.SetProcessWindowStation(oldWinStaForThread))
                    {
                        throw new Win32Exception();
                    }
                }
                finally
                {
                    // The saved station is zeroed whether or not the switch back succeeds. After
                    // this point the outer finally never calls SetProcessWindowStation a second
                    // time. If a failure happens before this point, the outer finally still
                    // switches back.
                    oldWinStaForThread = IntPtr.Zero;
                }

                // Get security identifier for using token
                sid = Token.GetLogonSID(hToken);

                action.Invoke(hwinsta, hdesk, sid);
            }
            finally
            {
                // Close window stations
                if (oldWinStaForThread != IntPtr.Zero)
                {
                    NativeMethods.SetProcessWindowStation(oldWinStaForThread);
                }

                if (hwinsta != IntPtr.Zero)
                {
                    NativeMethods.CloseWindowStation(hwinsta);
                }

                if (hdesk != IntPtr.Zero)
                {
                    NativeMethods.CloseDesktop(hdesk);
                }
            }
        }

        #region Update Windows Subsystem

        /// <summary>
        /// Prepare the window station for the user.
        /// </summary>
        private static void PrepareWindowSubsystemAction(IntPtr hwinsta, IntPtr hdesk, SecurityIdentifier sid)
        {
            bool desktopSecurityUpdated = false;
            bool windowStationSecurityUpdated = false;

            try
            {
                AddAceToWindowStation(hwinsta, sid);
                windowStationSecurityUpdated = true;

                AddAceToDesktop(hdesk, sid);
                desktopSecurityUpdated = true;
            }
            catch
            {
                // Each ACE is rolled back only if it was actually added, so that a failure on the
                // desktop does not leave the window station entry behind.
                if (windowStationSecurityUpdated)
                {
                    RemoveAceFromWindowStation(hwinsta, sid);
                }

                if (desktopSecurityUpdated)
                {
                    RemoveAceFromDesktop(hdesk, sid);
                }

                throw;
            }
        }

        /// <summary>
        /// Restore the window station security descriptor.
        /// </summary>
        private static void RestoreWindowSubsystemAction(IntPtr hwinsta, IntPtr hdesk, SecurityIdentifier sid)
        {
            // Remove ACE from window station and desktop DACLs
            RemoveAceFromWindowStation(hwinsta, sid);
            RemoveAceFromDesktop(hdesk, sid);
        }

        /// <summary>
        /// Add Ace to window station DACL.
        /// </summary>
        private static void AddAceToWindowStation(IntPtr hwinsta, SecurityIdentifier sid)
        {
            uint desiredAccess = NativeMethods.DACL_SECURITY_INFORMATION;
            IntPtr securityInfoPtr = IntPtr.Zero;
            uint sizeNeeded = 0;
            CommonSecurityDescriptor winstaSecurityDescriptor = null;
            DiscretionaryAcl winstaDacl = null;

            try
            {
                // The descriptor is read fresh on every add or remove, changed, and written back.
                // The buffer is released with FreeHGlobal, so it must have been allocated with
                // AllocHGlobal.
                Handle.GetUserObjectSecurity(hwinsta, desiredAccess, out securityInfoPtr, out sizeNeeded);
                winstaSecurityDescriptor = Handle.CreateSecurityDescriptor(securityInfoPtr, sizeNeeded);
                winstaDacl = winstaSecurityDescriptor.DiscretionaryAcl;

                // Add the first ace
                winstaDacl.AddAccess(
                    AccessControlType.Allow,
                    sid,
                    unchecked((int)WINSTA_GENERIC_ACCESS),
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly);

                // Add the second ace
                winstaDacl.AddAccess(
                    AccessControlType.Allow,
                    sid,
                    (int)WINSTA_ALL_ACCESS,
                    InheritanceFlags.None,
                    PropagationFlags.None);

                Handle.SetUserObjectSecurity(winstaSecurityDescriptor, hwinsta, desiredAccess);
            }
            finally
            {
                if (securityInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityInfoPtr);
                }
            }
        }

        /// <summary>
        /// Add Ace to desktop DACL.
        /// </summary>
        private static void AddAceToDesktop(IntPtr hdesk, SecurityIdentifier sid)
        {
            uint desiredAccess = NativeMethods.DACL_SECURITY_INFORMATION;
            IntPtr securityInfoPtr = IntPtr.Zero;
            uint sizeNeeded = 0;
            CommonSecurityDescriptor desktopSecurityDescriptor = null;
            DiscretionaryAcl desktopDacl = null;

            try
            {
                Handle.GetUserObjectSecurity(hdesk, desiredAccess, out securityInfoPtr, out sizeNeeded);
                desktopSecurityDescriptor = Handle.CreateSecurityDescriptor(securityInfoPtr, sizeNeeded);
                desktopDacl = desktopSecurityDescriptor.DiscretionaryAcl;

                // Add the first ace
                desktopDacl.AddAccess(
                    AccessControlType.Allow,
                    sid,
                    (int)DESKTOP_ALL_ACCESS,
                    InheritanceFlags.None, PropagationFlags.None);

                Handle.SetUserObjectSecurity(desktopSecurityDescriptor, hdesk, desiredAccess);
            }
            finally
            {
                if (securityInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityInfoPtr);
                }
            }
        }

        /// <summary>
        /// Remove Ace from window station DACL.
        /// </summary>
        private static void RemoveAceFromWindowStation(IntPtr hwinsta, SecurityIdentifier sid)
        {
            uint desiredAccess = NativeMethods.DACL_SECURITY_INFORMATION;
            IntPtr securityInfoPtr = IntPtr.Zero;
            uint sizeNeeded = 0;
            CommonSecurityDescriptor winstaSecurityDescriptor = null;
            DiscretionaryAcl winstaDacl = null;

            try
            {
                Handle.GetUserObjectSecurity(hwinsta, desiredAccess, out securityInfoPtr, out sizeNeeded);
                winstaSecurityDescriptor = Handle.CreateSecurityDescriptor(securityInfoPtr, sizeNeeded);
                winstaDacl = winstaSecurityDescriptor.DiscretionaryAcl;

                // Remove both aces added while preparing the window station.
                RemoveAceFromWindowStation(winstaDacl, sid, true, true);

                Handle.SetUserObjectSecurity(winstaSecurityDescriptor, hwinsta, desiredAccess);
            }
            finally
            {
                if (securityInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityInfoPtr);
                }
            }
        }

        /// <summary>
        /// Helper function to remove the ACE from window station DACL.
        /// </summary>
        private static void RemoveAceFromWindowStation(DiscretionaryAcl Dacl, SecurityIdentifier sid, bool removeFirstACE, bool removeSecondACE)
        {
            if (removeFirstACE == true)
            {
                // Remove first ace
                Dacl.RemoveAccessSpecific(
                    AccessControlType.Allow,
                    sid,
                    unchecked((int)WINSTA_GENERIC_ACCESS),
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly);
            }

            if (removeSecondACE == true)
            {
                // Remove second ace
                Dacl.RemoveAccessSpecific(
                    AccessControlType.Allow,
                    sid,
                    (int)WINSTA_ALL_ACCESS,
                    InheritanceFlags.None, PropagationFlags.None);
            }
        }

        /// <summary>
        /// Remove Ace from desktop DACL.
        /// </summary>
        private static void RemoveAceFromDesktop(IntPtr hdesk, SecurityIdentifier sid)
        {
            uint desiredAccess = NativeMethods.DACL_SECURITY_INFORMATION;
            IntPtr securityInfoPtr = IntPtr.Zero;
            uint sizeNeeded = 0;
            CommonSecurityDescriptor desktopSecurityDescriptor = null;
            DiscretionaryAcl desktopDacl = null;

            try
            {
                Handle.GetUserObjectSecurity(hdesk, desiredAccess, out securityInfoPtr, out sizeNeeded);
                desktopSecurityDescriptor = Handle.CreateSecurityDescriptor(securityInfoPtr, sizeNeeded);
                desktopDacl = desktopSecurityDescriptor.DiscretionaryAcl;

                RemoveAceFromDesktop(desktopDacl, sid);

                Handle.SetUserObjectSecurity(desktopSecurityDescriptor, hdesk, desiredAccess);
            }
            finally
            {
                if (securityInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(securityInfoPtr);
                }
            }
        }

        /// <summary>
        /// Helper function to remove the ACE from desktop DACL.
        /// </summary>
        private static void RemoveAceFromDesktop(DiscretionaryAcl Dacl, SecurityIdentifier sid)
        {
            // Remove ace
            Dacl.RemoveAccessSpecific(
                AccessControlType.Allow,
                sid,
                (int)DESKTOP_ALL_ACCESS,
                InheritanceFlags.None, PropagationFlags.None);
        }

        #endregion

        #endregion

        /// <summary>
        /// Converts the implicit token to an explicit one by Duplicating it.
        /// </summary>
        /// <param name="impToken">Implicit token to return.</param>
        /// <returns>Explicit duplicated token.</returns>
        internal static IntPtr ConvertImpersonationToPrimaryToken(IntPtr impToken)
        {
            IntPtr primaryToken = IntPtr.Zero;

            // SecurityIdentification limits what the duplicate can be used for when impersonating.
            // The caller owns the returned handle and must close it with CloseHandle.
            bool retVal = NativeMethods.DuplicateTokenEx(
                impToken,
                0x02000000, // MAXIMUM_ALLOWED
                null,
                (int)NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                (int)NativeMethods.TOKEN_TYPE.TokenPrimary,
                ref primaryToken);

            if (!retVal)
            {
                int errCode = Marshal.GetLastWin32Error();
                throw new Win32Exception(errCode);
            }

            return primaryToken;
        }

        /// <summary>
        /// Gets environment block for a specific user.
        /// </summary>
        /// <param name="token">Access token for impersonation.</param>
        /// <returns>Environment block.</returns>
        private static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            IntPtr environmentBlock = IntPtr.Zero;

            // Passing false builds the environment only from the user's profile, not from this
            // process's environment. The caller owns the block and must release it with
            // DestroyEnvironmentBlock.
            bool retVal = NativeMethods.CreateEnvironmentBlock(ref environmentBlock, token, false);
            if (!retVal)
            {
                throw new Win32Exception();
            }

            return environmentBlock;
        }

        /// <summary>
        /// Creates pipe with an explicit security attributes.
        /// </summary>
        /// <param name="hReadPipe">Handle to read from the pipe.</param>
        /// <param name="hWritePipe">Handle to write to the pipe.</param>
        /// <param name="lpPipeAttributes">An optional parameter that may be set to NULL.</param>
        /// <param name="nSize">Pipe size.</param>
        private static void CreatePipeWithSecurityAttributes(
            out Microsoft.Win32.SafeHandles.SafeFileHandle hReadPipe,
            out Microsoft.Win32.SafeHandles.SafeFileHandle hWritePipe,
            NativeMethods.SECURITY_ATTRIBUTES lpPipeAttributes, int nSize)
        {
            bool retVal = NativeMethods.CreatePipe(out hReadPipe, out hWritePipe, lpPipeAttributes, nSize);

            // A call that reports success can still return an invalid handle, and that case is
            // treated as a failure too.
            if (!retVal || hReadPipe.IsInvalid || hWritePipe.IsInvalid)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Create handles to be used for stdin/stdout/stderr redirection and make them inheritable between parend and child process.
        /// </summary>
        /// <param name="parentHandle">Child process parent handle.</param>
        /// <param name="childHandle">Child process child handle.</param>
        /// <param name="parentInputs">Indication of child process output/input.</param>
        private static void CreatePipe(out Microsoft.Win32.SafeHandles.SafeFileHandle parentHandle,
                                       out Microsoft.Win32.SafeHandles.SafeFileHandle childHandle,
                                       bool parentInputs)
        {
            // Set the bInheritHandle flag so pipe handles are inherited. 
            NativeMethods.SECURITY_ATTRIBUTES securityAttributesParent = new NativeMethods.SECURITY_ATTRIBUTES();
            securityAttributesParent.bInheritHandle = true;

            Microsoft.Win32.SafeHandles.SafeFileHandle hTmp = null;

            // The pipe is created with both ends inheritable. The parent's end is then duplicated
            // as a non-inheritable handle, and the inheritable original is closed in the finally
            // block. CreateProcess is called with inherit handles set to true, so every
            // inheritable handle in this process goes to the child. If the child also held the
            // parent's end, the write side would never close completely, and a reader of stdout or
            // stderr would never see end of file.
            try
            {
                // parentInputs is true only for stdin. In that case the child gets the read end
                // and the parent keeps the write end. For stdout and stderr it is the other way
                // round.
                if(parentInputs)
                    CreatePipeWithSecurityAttributes(out childHandle, out hTmp, securityAttributesParent, 0);
                else
                    CreatePipeWithSecurityAttributes(out hTmp, out childHandle, securityAttributesParent, 0);

                if (!NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(),
                                                   hTmp,
                                                   NativeMethods.GetCurrentProcess(),
                                                   out parentHandle,
                                                   0,
                                                   false,
                                                   NativeMethods.DUPLICATE_SAME_ACCESS))
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                // hTmp is always closed, whether the duplicate succeeds or fails. Only the
                // non-inheritable copy in parentHandle stays with this process.
                if (hTmp != null && !hTmp.IsInvalid)
                {
                    hTmp.Close();
                }
            }
        }

        #endregion

        #region Process properties

        /// <summary>
        /// Sets the process handle.
        /// </summary>
        /// <param name="processHandle">Handle to the process.</param>
        private void SetProcessHandle(SafeProcessThreadHandle processHandle)
        {
            this.processHandle = processHandle;
            haveProcessHandle = true;
        }

        /// <summary>
        /// Sets the process id.
        /// </summary>
        /// <param name="processId">Process id.</param>
        private void SetProcessId(int processId)
        {
            this.processId = processId;
            haveProcessId = true;
        }

        /// <summary>
        /// Instructs the ProcessAsUser component to wait the specified number of milliseconds for the associated process to exit.
        /// </summary>
        /// <param name="milliseconds">The number of milliseconds to wait for the associated process to exit. The maximum is the largest possible value of a 32-bit integer, which represents infinity to the operating system.</param>
        /// <returns><b>true</b> if the associated process has exited; otherwise, <b>false</b>.</returns>
        public bool WaitForExit(int milliseconds)
        {
            SafeProcessThreadHandle handle = null;
            bool exited = false;

            try
            {
                handle = GetProcessHandle();
                // An invalid handle counts as exited and no wait is made. Without a handle at all,
                // GetProcessHandle throws.
                if (handle.IsInvalid)
                {
                    exited = true;
                }
                else
                {
                    // The cast keeps the bits. Int32.MaxValue stays 2147483647 ms, while -1
                    // becomes 4294967295.
                    uint ret = NativeMethods.WaitForSingleObject(handle.DangerousGetHandle(), (uint)milliseconds);
                    if (ret == NativeMethods.WAIT_OBJECT_0)
                    {
                        exited = true;
                    }
                    else if (ret == NativeMethods.WAIT_TIMEOUT)// milliseconds time out expired
                    {
                        exited = false;
                    }
                    else
                    {
                        exited = true;
                        throw new Win32Exception();
                    }
                }
            }
            finally
            {
                // If we have a hard timeout, we cannot wait for the streams
                if (output != null && milliseconds == Int32.MaxValue)
                    output.WaitForEOS();

                if (error != null && milliseconds == Int32.MaxValue)
                    error.WaitForEOS();
            }

            return exited;
        }

        /// <summary>
        /// Instructs the ProcessAsUser component to wait indefinitely for the associated process to exit.
        /// </summary>
        public void WaitForExit()
        {
            WaitForExit(Int32.MaxValue);
        }

        /// <summary>
        /// Gets a safe process handle for the process. 
        /// </summary>
        /// <returns>Safe process handle.</returns>
        private SafeProcessThreadHandle GetProcessHandle()
        {
            if (!haveProcessHandle)
            {
                throw new InvalidOperationException();
            }

            return processHandle;
        }

        /// <summary>
        /// Kill process.
        /// </summary>
        public void Kill()
        {
            SafeProcessThreadHandle handle = GetProcessHandle();

            // The child's exit code becomes -1. Because ExitCode is a uint, it reads back as
            // 4294967295.
            if (!NativeMethods.TerminateProcess(handle, -1))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Return whether or not the process has been completed.
        /// </summary>
        public bool HasExited
        {
            get
            {
                // exited works as a cache. Once it is true, no more system calls are made and
                // exitCode is frozen. Only Close resets it.
                if (!exited)
                {
                    if (!Associated)
                    {
                        // Checking a process that was never started, or has been closed, is an
                        // error, not a false result.
                        throw new InvalidOperationException("No associated process");
                    }

                    var handle = GetProcessHandle();

                    if (handle.IsInvalid)
                    {
                        exited = true;
                    }
                    else
                    {
                        uint exitCode;
                        if (NativeMethods.GetExitCodeProcess(handle.DangerousGetHandle(), out exitCode) &&
                            exitCode != 259) // STILL_ACTIVE
                        {
                            exited = true;
                            this.exitCode = exitCode;
                        }
                        else
                        {
                            // The handle may already be signaled while the exit code
                            // is not yet set, so check the handle state as well.

                            bool processIsSignaled = false;
                            // GetExitCodeProcess alone is not enough. A process that really exits
                            // with code 259 looks the same as one still running. A zero timeout
                            // returns at once, and only WAIT_OBJECT_0 is taken as proof that the
                            // process has ended.
                            uint waitRet = NativeMethods.WaitForSingleObject(handle.DangerousGetHandle(), (uint)0);
                            if (waitRet == NativeMethods.WAIT_OBJECT_0)
                            {
                                processIsSignaled = true;
                            }

                            if (processIsSignaled)
                            {
                                if (!NativeMethods.GetExitCodeProcess(handle.DangerousGetHandle(), out exitCode))
                                {
                                    throw new Win32Exception();
                                }

                                exited = true;
                                this.exitCode = exitCode;
                            }
                        }
                    }
                }

                return exited;
            }
        }

        /// <summary>
        /// Gets the value that the associated process specified when it terminated.
        /// </summary>
        /// <value>The code that the associated process specified when it terminated.</value>
        public uint ExitCode
        {
            get
            {
                // HasExited throws when no process is associated, so ExitCode does too.
                if (!HasExited)
                {
                    throw new InvalidOperationException("Process is running");
                }

                return exitCode;
            }
        }

        /// <summary>
        /// Go thru given executable filename and args that are to be passed to executable and buld 
        /// a string that can be passed to CreateProcessAsUser.
        /// 
        /// In the final command line string the executable will be enclosed in double quotes,
        /// so if the user has not done so then we will add them. Then any argument that is passed 
        /// will be also send to executable.
        /// </summary>
        /// <param name="executableFileName">Executable file name for starting a process</param>
        /// <param name="arguments">Arguments for process we are going to start.</param>
        /// <returns>Command line to be passed to CreateProcessAsUser</returns>
        private static string BuildCommandLine(string executableFileName, string arguments)
        {
            // Construct a StringBuilder with the appropriate command line 
            // to pass to CreateProcess. If the filename isn't already 
            // in quotes, we quote it here. This prevents some security 
            // problems (it specifies exactly which part of the string
            // is the file to execute).
            StringBuilder commandLine = new StringBuilder();
            string fileName = executableFileName.Trim();
            // A name that already starts and ends with a double quote is used as it is. For
            // example, C:\Program Files\a.exe becomes "C:\Program Files\a.exe". A single double
            // quote character counts as quoted too, because it both starts and ends the string.
            bool fileNameIsQuoted = (fileName.StartsWith("\"", StringComparison.Ordinal) && fileName.EndsWith("\"", StringComparison.Ordinal));
            if (!fileNameIsQuoted)
            {
                commandLine.Append("\"");
            }

            commandLine.Append(fileName);

            if (!fileNameIsQuoted)
            {
                commandLine.Append("\"");
            }

            // Arguments are appended after one space, exactly as given, without any quoting or
            // escaping. Null or empty arguments add nothing.
            if (!String.IsNullOrEmpty(arguments))
            {
                commandLine.Append(" ");
                commandLine.Append(arguments);
            }

            return commandLine.ToString();
        }

        #endregion

        #region Stream properties

        /// <summary>
        /// Gets the stream that is used for writing the standard input.
        /// </summary>
        /// <value>A System.IO.StreamWriter that is used for writing the standard input.</value>
        public StreamWriter StandardInput
        {
            get
            {

                if (standardInput == null)
                {
                    throw new InvalidOperationException("Standard input is not available");
                }

                return standardInput;
            }
        }

        /// <summary>
        /// Gets the stream that is used for reading the standard output.
        /// </summary>
        /// <value>A System.IO.StreamReader that is used for reading the standard output.</value>
        public StreamReader StandardOutput
        {
            get
            {
                if (standardOutput == null)
                {
                    throw new InvalidOperationException("Standard output is not available");
                }

                // The first access fixes each stream to synchronous or asynchronous reading, and
                // mixing the two later throws. AsyncStreamReader reads from BaseStream directly
                // and does not go through the StreamReader's buffer.
                if (outputStreamReadMode == StreamReadMode.undefined)
                {
                    outputStreamReadMode = StreamReadMode.syncMode;
                }
                else if (outputStreamReadMode != StreamReadMode.syncMode)
                {
                    throw new InvalidOperationException("Output stream already opened in asynchronous mode");
                }

                return standardOutput;
            }
        }

        /// <summary>
        /// Gets the stream that is used for reading the standard error.
        /// </summary>
        /// <value>A System.IO.StreamReader that is used for reading the standard error.</value>
        public StreamReader StandardError
        {
            get
            {
                if (standardError == null)
                {
                    throw new InvalidOperationException("Standard error is not available");
                }

                if (errorStreamReadMode == StreamReadMode.undefined)
                {
                    errorStreamReadMode = StreamReadMode.syncMode;
                }
                else if (errorStreamReadMode != StreamReadMode.syncMode)
                {
                    throw new InvalidOperationException("Error stream already opened in asynchronous mode");
                }

                return standardError;
            }
        }

        #endregion

        #region Event callers

        // Begin reading the output stream.
        public void BeginOutputReadLine()
        {
            // The mode check comes before the second-call check, so the error message reports the
            // mode conflict first.
            if (outputStreamReadMode == StreamReadMode.undefined)
            {
                outputStreamReadMode = StreamReadMode.asyncMode;
            }
            else if (outputStreamReadMode != StreamReadMode.asyncMode)
            {
                throw new InvalidOperationException("Output stream already opened in synchronous mode");
            }

            // The flag is set before output is created. If the next step throws, the flag stays
            // set anyway.
            if (BeginOutputReadCalled)
            {
                throw new InvalidOperationException("BeginOutputReadLine called the second time.");
            }
            BeginOutputReadCalled = true;

            if (output == null)
            {
                if (standardOutput == null)
                {
                    throw new InvalidOperationException("Standard output is not available");
                }

                output = new AsyncStreamReader(
                    this, 
                    standardOutput.BaseStream, 
                    new UserCallBack(OutputReadNotifyUser),
                    standardOutput.CurrentEncoding);
            }

            output.Start();
        }

        // Begin reading the error stream.
        public void BeginErrorReadLine()
        {
            if (errorStreamReadMode == StreamReadMode.undefined)
            {
                errorStreamReadMode = StreamReadMode.asyncMode;
            }
            else if (errorStreamReadMode != StreamReadMode.asyncMode)
            {
                throw new InvalidOperationException("Error stream already opened in synchronous mode");
            }

            if (BeginErrorReadCalled)
            {
                throw new InvalidOperationException("BeginErrorReadLine called the second time.");
            }

            BeginErrorReadCalled = true;

            if (error == null)
            {
                if (standardError == null)
                {
                    throw new InvalidOperationException("Error output is not available");
                }

                error = new AsyncStreamReader(
                    this, 
                    standardError.BaseStream,
                    new UserCallBack(ErrorReadNotifyUser),
                    standardError.CurrentEncoding);
            }

            error.Start();
        }

        // Raise the OutputDataReceived event for a line read from the output stream.
        private void OutputReadNotifyUser(string data)
        {
            // The delegate is copied first, so an unsubscribe between the null check and the call
            // cannot leave it null.
            DataReceivedEventHandler handler = OutputDataReceived;
            if (handler != null)
            {
                DataReceivedEvent e = new DataReceivedEvent(data);
                handler(this, e);
            }
        }

        // Raise the ErrorDataReceived event for a line read from the error stream.
        private void ErrorReadNotifyUser(string data)
        {
            DataReceivedEventHandler handler = ErrorDataReceived;
            if (handler != null)
            {
                DataReceivedEvent e = new DataReceivedEvent(data);
                handler(this, e);
            }
        }
        #endregion

        #region Exception

        /// <summary>
        /// Throws a StartProcess Win32Exception with a nice message explaining as much as we can.
        /// </summary>
        /// <param name="errorCode">The error code to check and throw.</param>
        private void ThrowStartProcessExeception(int errorCode)
        {
            // Select errors that the .NET Framework doesn't already explain to the user 
            // nicely, and attempt to explain them more verbosely
            if (errorCode == NativeMethods.ERROR_BAD_EXE_FORMAT || errorCode == NativeMethods.ERROR_EXE_MACHINE_TYPE_MISMATCH)
            {
                int capacity = DefaultBufferSize;
                StringBuilder buffer = new StringBuilder(capacity);
                // The system text for these two codes has a %1 placeholder.
                // FORMAT_MESSAGE_ARGUMENT_ARRAY fills it from this array with the application
                // name.
                string[] arguments = { GetApplicationName() };

                uint result = NativeMethods.FormatMessage(
                    NativeMethods.FORMAT_MESSAGE_FROM_SYSTEM | NativeMethods.FORMAT_MESSAGE_ARGUMENT_ARRAY,
                    new IntPtr(0),
                    (uint)errorCode,
                    0,
                    buffer,
                    (uint)capacity,
                    arguments);

                // A zero result means FormatMessage failed. The plain message for the error code
                // is used instead.
                if (result == 0)
                {
                    throw new Win32Exception(errorCode);
                }
                else
                {
                    throw new Win32Exception(errorCode, buffer.ToString());
                }
            }
            else
            {
                throw new Win32Exception(errorCode);
            }
        }

        /// <summary>
        /// Gets the name of the application we were attemping to start. This may return null.
        /// If we have a filename: we return that.
        /// If we don't have a filename: we try to pull it out of arguments.
        /// </summary>
        private string GetApplicationName()
        {
            ProcessAsUserStartInfo startInfo = StartInfo;
            string appName = startInfo.FileName.Trim();
            if (!String.IsNullOrEmpty(appName))
            {
                return appName;
            }

            string arguments = startInfo.Arguments.Trim();
            if (String.IsNullOrEmpty(arguments))
            {
                return String.Empty;
            }

            int appNameLength;
            if (arguments[0] == '"')
            {
                appNameLength = arguments.IndexOf('"', 1);
            }
            else if (arguments[0] == '\'')
            {
                appNameLength = arguments.IndexOf('\'', 1);
            }
            else
            {
                appNameLength = arguments.IndexOfAny(" \t".ToCharArray(), 1);
            }

            if (appNameLength == -1)
            {
                return arguments;
            }
            else
            {
                return arguments.Substring(1, appNameLength - 1);
            }
        }
        #endregion

        /// <summary>
        /// Private data members.
        /// </summary>
        #region Private data members

        const int DefaultBufferSize = 1024;

        // Window station generic access rights
        const uint WINSTA_GENERIC_ACCESS = 0xF0000000;

        // Window Station
        const uint WINSTA_ALL_ACCESS = 0x000F037F;

        // Desktop
        const uint DESKTOP_ALL_ACCESS = 0x000F01FF;

        // This process member variables
        bool haveProcessId;
        int processId;
        bool haveProcessHandle;
        SafeProcessThreadHandle processHandle;
        bool exited;
        uint exitCode;
        bool isWindowStationUpdated;

        // Child process member variables
        ProcessAsUserStartInfo startInfo = null; // Used for starting child process.
        private bool disposed = false;
        private IntPtr targetToken = IntPtr.Zero; // Handle to access token for CreateProcessAsUser
        /// <summary>
        /// Each redirected stream is read in one mode only: undefined until first use, then fixed.
        /// </summary>
        private enum StreamReadMode
        {
            undefined,
            syncMode,
            asyncMode
        }

        // Stream member variables
        System.IO.StreamReader standardOutput;
        System.IO.StreamWriter standardInput;
        System.IO.StreamReader standardError;
        private StreamReadMode outputStreamReadMode = StreamReadMode.undefined;
        private StreamReadMode errorStreamReadMode = StreamReadMode.undefined;

        // Support for asynchronous reading of streams
        AsyncStreamReader output = null;
        AsyncStreamReader error = null;
        bool BeginOutputReadCalled = false;
        bool BeginErrorReadCalled = false;

        // Window Stations
        delegate void WindowSubsystemAction(IntPtr hwinsta, IntPtr hdesk, SecurityIdentifier sid);

        #endregion
        /// <summary>
        /// Occurs when an application writes to its redirected StandardOutput stream.
        /// </summary>
        public event DataReceivedEventHandler OutputDataReceived;

        /// <summary>
        /// Occurs when an application writes to its redirected StandardError stream.
        /// </summary>
        public event DataReceivedEventHandler ErrorDataReceived;
    }
}
