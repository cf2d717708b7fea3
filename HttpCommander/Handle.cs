using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace HttpCommander
{
    /// <summary>The security descriptors of user objects (window stations, desktops) by their handles (Windows only).</summary>
    internal static class Handle
    {
        /// <summary>Reads the security descriptor of the object into memory allocated with AllocHGlobal.</summary>
        internal static void GetUserObjectSecurity(IntPtr handle, uint requested, out IntPtr descriptor, out uint length)
        {
            descriptor = IntPtr.Zero;
            // This first call passes no buffer only to learn the needed size in length; it is
            // expected to fail, so its result is ignored.
            NativeMethods.GetUserObjectSecurity(handle, ref requested, IntPtr.Zero, 0, out length);
            // The caller owns this block and frees it with Marshal.FreeHGlobal.
            descriptor = Marshal.AllocHGlobal((int)length);
            if (!NativeMethods.GetUserObjectSecurity(handle, ref requested, descriptor, length, out length))
                throw new Win32Exception();
        }

        internal static CommonSecurityDescriptor CreateSecurityDescriptor(IntPtr descriptor, uint length)
        {
            var bytes = new byte[length];
            Marshal.Copy(descriptor, bytes, 0, (int)length);
            // The bytes are read as a container descriptor that is not a directory-service object.
            return new CommonSecurityDescriptor(true, false, bytes, 0);
        }

        internal static void SetUserObjectSecurity(CommonSecurityDescriptor descriptor, IntPtr handle, uint information)
        {
            var bytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(bytes, 0);
            if (!NativeMethods.SetUserObjectSecurity(handle, ref information, bytes))
                throw new Win32Exception();
        }
    }
}
