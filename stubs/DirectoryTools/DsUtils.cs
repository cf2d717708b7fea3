// Stand-in for Dunnry.DirectoryTools (not served by any package registry): the members HTTP Commander calls, over the
// Windows directory-service API (ntdsapi.dll DsBind / DsCrackNames / DsUnBind). Windows only.
using System;
using System.Runtime.InteropServices;

namespace Dunnry.DirectoryTools
{
    /// <summary>
    /// Only the no-flags value exists here. The Windows directory-service API also defines flags
    /// such as syntactical-only cracking, which cannot be passed through this enum.
    /// </summary>
    public enum DS_NAME_FLAGS
    {
        DS_NAME_NO_FLAGS = 0x0
    }

    /// <summary>
    /// Only formats 0 to 8 appear here. Windows also defines formats 9 to 12, such as the service
    /// principal name and DNS domain name formats.
    /// </summary>
    public enum DS_NAME_FORMAT
    {
        DS_UNKNOWN_NAME = 0,
        DS_FQDN_1779_NAME = 1,
        DS_NT4_ACCOUNT_NAME = 2,
        DS_DISPLAY_NAME = 3,
        DS_UNIQUE_ID_NAME = 6,
        DS_CANONICAL_NAME = 7,
        DS_USER_PRINCIPAL_NAME = 8
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DS_NAME_RESULT_ITEM
    {
        public int status;
        public string pDomain;
        public string pName;
    }

    public static class DsUtils
    {
        [StructLayout(LayoutKind.Sequential)]
        struct DS_NAME_RESULT
        {
            public int cItems;
            public IntPtr rItems;
        }

        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        static extern int DsBind(string domainControllerName, string dnsDomainName, out IntPtr phDS);

        [DllImport("ntdsapi.dll")]
        static extern int DsUnBind(ref IntPtr phDS);

        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        static extern int DsCrackNames(IntPtr hDS, DS_NAME_FLAGS flags, DS_NAME_FORMAT formatOffered, DS_NAME_FORMAT formatDesired,
            int cNames, string[] rpNames, out IntPtr ppResult);

        [DllImport("ntdsapi.dll")]
        static extern void DsFreeNameResult(IntPtr pResult);

        /// <summary>Binds to a domain controller of the domain of this machine.</summary>
        public static IntPtr Bind()
        {
            IntPtr handle;
            int error = DsBind(null, null, out handle);
            if (error != 0)
                throw new System.ComponentModel.Win32Exception(error);
            return handle;
        }

        public static void UnBind(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
                DsUnBind(ref handle);
        }

        /// <summary>Translates names from one format to another; an item's status is 0 when its name was found.</summary>
        public static DS_NAME_RESULT_ITEM[] CrackNames(IntPtr handle, DS_NAME_FLAGS flags, DS_NAME_FORMAT formatOffered,
            DS_NAME_FORMAT formatDesired, string[] names)
        {
            IntPtr result;
            int error = DsCrackNames(handle, flags, formatOffered, formatDesired, names.Length, names, out result);
            if (error != 0)
                throw new System.ComponentModel.Win32Exception(error);
            try
            {
                var header = (DS_NAME_RESULT)Marshal.PtrToStructure(result, typeof(DS_NAME_RESULT));
                var items = new DS_NAME_RESULT_ITEM[header.cItems];
                int size = Marshal.SizeOf(typeof(DS_NAME_RESULT_ITEM));
                for (int i = 0; i < items.Length; i++)
                    items[i] = (DS_NAME_RESULT_ITEM)Marshal.PtrToStructure(new IntPtr(header.rItems.ToInt64() + i * size), typeof(DS_NAME_RESULT_ITEM));
                return items;
            }
            finally
            {
                DsFreeNameResult(result);
            }
        }
    }
}
