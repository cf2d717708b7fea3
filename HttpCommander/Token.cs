using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace HttpCommander
{
    /// <summary>Helpers for the Windows access token of the current thread and process.</summary>
    public static class Token
    {
        /// <summary>Runs the action as the identity of the process (the impersonation of the thread is reverted meanwhile).</summary>
        public static void ExecuteAsProcessIdentity(Action action)
        {
            // Impersonate(IntPtr.Zero) reverts the thread to the process identity. Disposing the
            // context restores the impersonation, even when the action throws.
            using (WindowsIdentity.Impersonate(IntPtr.Zero))
                action();
        }

        /// <summary>True when the thread impersonates a user (Mono has no impersonation: false).</summary>
        public static bool IsImpersonated()
        {
            try
            {
                // GetCurrent(true) returns null when the thread does not impersonate.
                return WindowsIdentity.GetCurrent(true) != null;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }

        /// <summary>The privileges of the token (Windows only).</summary>
        internal static List<PrivilegeAndAttributes> GetPrivileges(IntPtr token)
        {
            var result = new List<PrivilegeAndAttributes>();
            // TOKEN_PRIVILEGES is a 4-byte count followed by the LUID_AND_ATTRIBUTES entries,
            // which therefore start at offset 4.
            IntPtr info = GetInformation(token, 3 /* TokenPrivileges */);
            try
            {
                int count = Marshal.ReadInt32(info);
                int size = Marshal.SizeOf(typeof(NativeMethods.LUID_AND_ATTRIBUTES));
                for (int i = 0; i < count; i++)
                {
                    var item = (NativeMethods.LUID_AND_ATTRIBUTES)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + 4 + i * size), typeof(NativeMethods.LUID_AND_ATTRIBUTES));
                    var name = new StringBuilder(256);
                    // Capacity in characters is passed in; the API writes back the length it needs
                    // or used.
                    int length = name.Capacity;
                    if (!NativeMethods.LookupPrivilegeName(null, ref item.Luid, name, ref length))
                        throw new Win32Exception();
                    result.Add(new PrivilegeAndAttributes(name.ToString(), item.Attributes));
                }
            }
            finally
            {
                // Frees the buffer from GetInformation even when a name lookup throws.
                Marshal.FreeHGlobal(info);
            }
            return result;
        }

        /// <summary>The logon SID of the token's session, the group with SE_GROUP_LOGON_ID (Windows only).</summary>
        internal static SecurityIdentifier GetLogonSID(IntPtr token)
        {
            // Both bits of this mask must be set for the logon group.
            const uint logonId = 0xC0000000;
            IntPtr info = GetInformation(token, 2 /* TokenGroups */);
            try
            {
                int count = Marshal.ReadInt32(info);
                for (int i = 0; i < count; i++)
                {
                    // In TOKEN_GROUPS the count is padded to pointer size, and each
                    // SID_AND_ATTRIBUTES entry takes two pointer sizes. With 8-byte pointers,
                    // entry i starts at 8 + i * 16, with its attributes 8 bytes further.
                    IntPtr group = new IntPtr(info.ToInt64() + IntPtr.Size + i * 2 * IntPtr.Size);
                    if (((uint)Marshal.ReadInt32(group, IntPtr.Size) & logonId) == logonId)
                        return new SecurityIdentifier(Marshal.ReadIntPtr(group));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
            throw new Win32Exception(1168); // ERROR_NOT_FOUND
        }

        private static IntPtr GetInformation(IntPtr token, int informationClass)
        {
            int length;
            // This first call only asks for the needed length, so its failure result is ignored.
            NativeMethods.GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out length);
            IntPtr info = Marshal.AllocHGlobal(length);
            if (!NativeMethods.GetTokenInformation(token, informationClass, info, length, out length))
            {
                Marshal.FreeHGlobal(info);
                throw new Win32Exception();
            }
            return info;
        }

        /// <summary>The SID of this machine, the account domain of its local accounts.</summary>
        public static SecurityIdentifier GetMachineSid()
        {
            // Translating the machine name as an account yields the machine's SID.
            return (SecurityIdentifier)new NTAccount(Environment.MachineName).Translate(typeof(SecurityIdentifier));
        }
    }
}
