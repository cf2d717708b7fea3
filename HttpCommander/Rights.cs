/*
 * Computes which access rights a Windows token would be granted to a file, by checking the file's
 * binary security descriptor against an impersonation copy of the token.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;

namespace HttpCommander
{
    internal static class Rights
    {
        /// <summary>The access rights that the token is granted to the file (Windows only).</summary>
        internal static uint AccessCheck(string path, IntPtr token)
        {
            byte[] descriptor = File.GetAccessControl(path, AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access)
                .GetSecurityDescriptorBinaryForm();
            IntPtr impersonationToken;
            // AccessCheck works on an impersonation token, so the given token is duplicated at
            // impersonation level; the copy is closed in the finally block.
            if (!NativeMethods.DuplicateToken(token, (int)NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, out impersonationToken))
                throw new Win32Exception();
            try
            {
                var mapping = new NativeMethods.GENERIC_MAPPING { GenericRead = 0x120089, GenericWrite = 0x120116, GenericExecute = 0x1200A0, GenericAll = 0x1F01FF };
                var privileges = new byte[256];
                int privilegesLength = privileges.Length;
                uint granted;
                bool status;
                if (!NativeMethods.AccessCheck(descriptor, impersonationToken, 0x02000000 /* MAXIMUM_ALLOWED */, ref mapping, privileges,
                    ref privilegesLength, out granted, out status))
                    throw new Win32Exception();
                // When the call itself succeeds but access is denied, status is false and no
                // rights (0) are reported.
                return status ? granted : 0;
            }
            finally
            {
                NativeMethods.CloseHandle(impersonationToken);
            }
        }
    }
}
