using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HttpCommander
{
    /// <summary>A target of a DFS link: the server and share that hold it.</summary>
    internal class DfsStorage
    {
        public string ServerName { get; set; }

        public string ShareName { get; set; }
    }

    /// <summary>A DFS root or link (\\domain\dfsname or \\server\dfsname) and its targets.</summary>
    internal class DfsShare
    {
        public string EntryPath { get; set; }

        public DfsStorage[] Storage { get; set; }
    }

    /// <summary>A shared folder of a server and the local path it shares.</summary>
    internal class NetShare
    {
        public string Server { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }
    }

    /// <summary>Looks up DFS links and network shares by their UNC roots (netapi32; Windows only).</summary>
    internal static class SharesEnumerator
    {
        /// <summary>
        /// NetApi and Win32 status codes that mean "no such DFS link" or "no such share". Only
        /// these can become a null result; every other failure throws.
        /// </summary>
        private const int ERROR_NOT_FOUND = 1168;
        private const int NERR_DfsNoSuchVolume = 2662;
        private const int NERR_NetNameNotFound = 2310;

        /// <summary>The DFS link of a UNC root; null when the root is no DFS link and nullIfNotFound is set.</summary>
        public static DfsShare GetDfsShare(string uncRoot, bool nullIfNotFound)
        {
            IntPtr buffer;
            // Level 3 returns a DFS_INFO_3: the entry path plus an array of storage entries. Both
            // nulls leave server and share unset, so the UNC root alone names the link.
            int result = NativeMethods.NetDfsGetInfo(uncRoot, null, null, 3, out buffer);
            // Either code means the root is not a DFS link. Only this case honours nullIfNotFound;
            // any other error always throws.
            if (result == NERR_DfsNoSuchVolume || result == ERROR_NOT_FOUND)
            {
                if (nullIfNotFound)
                    return null;
                throw new Win32Exception(result);
            }
            if (result != NativeMethods.NERR_Success)
                throw new Win32Exception(result);
            // netapi32 allocates the buffer only on success, so it is freed only once the error
            // checks have passed.
            try
            {
                var info = (NativeMethods.DFS_INFO_3)Marshal.PtrToStructure(buffer, typeof(NativeMethods.DFS_INFO_3));
                var storage = new DfsStorage[info.NumberOfStorages];
                int size = Marshal.SizeOf(typeof(NativeMethods.DFS_STORAGE_INFO));
                for (int i = 0; i < storage.Length; i++)
                {
                    // Storage points at a contiguous array of DFS_STORAGE_INFO, so entry i starts
                    // i * size bytes in. For example, i = 2 starts at Storage + 2 * size. ToInt64
                    // keeps that address arithmetic within 64 bits.
                    var item = (NativeMethods.DFS_STORAGE_INFO)Marshal.PtrToStructure(new IntPtr(info.Storage.ToInt64() + i * size), typeof(NativeMethods.DFS_STORAGE_INFO));
                    storage[i] = new DfsStorage { ServerName = item.ServerName, ShareName = item.ShareName };
                }
                return new DfsShare { EntryPath = info.EntryPath, Storage = storage };
            }
            finally
            {
                // PtrToStructure copied the strings into managed objects above, so nothing built
                // here points into the freed buffer.
                NativeMethods.NetApiBufferFree(buffer);
            }
        }

        /// <summary>
        /// The share of a UNC root (\\server\share), with the local path on the server when withPath is set (that needs
        /// administrator rights there); null when there is no such share and nullIfNotFound is set.
        /// </summary>
        public static NetShare GetNetShare(string uncRoot, bool nullIfNotFound, bool withPath)
        {
            string server = PathUtils.GetServer(uncRoot);
            // Skips the two leading backslashes, the server name and the backslash after it (hence
            // + 3). For example, if GetServer gives "srv" for "\\srv\docs\", this leaves "docs\",
            // trimmed to "docs".
            string name = uncRoot.Substring(server.Length + 3).TrimEnd('\\');
            IntPtr buffer;
            // Level 2 carries the local path but needs administrator rights on the server. Level 1
            // is enough for the name alone.
            int result = NativeMethods.NetShareGetInfo(server, name, withPath ? 2 : 1, out buffer);
            // Unlike GetDfsShare, only NERR_NetNameNotFound maps to null.
            if (result == NERR_NetNameNotFound && nullIfNotFound)
                return null;
            if (result != NativeMethods.NERR_Success)
                throw new Win32Exception(result);
            try
            {
                if (!withPath)
                    return new NetShare { Server = server, Name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer)), Path = null };
                var info = (NativeMethods.SHARE_INFO_2)Marshal.PtrToStructure(buffer, typeof(NativeMethods.SHARE_INFO_2));
                return new NetShare { Server = server, Name = info.NetName, Path = withPath ? info.Path : null };
            }
            finally
            {
                NativeMethods.NetApiBufferFree(buffer);
            }
        }
    }
}
