/*
 * Creates and caches IISManager instances, one per pair of manager kind and server. Create maps
 * local server names to a null key. It picks IIS6Manager when the detected IIS major version is
 * below 7, or when the metabase is forced and its DLL exists, and IIS7Manager otherwise. A reader
 * lock guards the first cache lookup. On a miss a monitor is taken, the cache is checked again and
 * the new manager is added under the writer lock, so concurrent callers for one key share an
 * instance.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace IISHelper
{
    public static class IISManagerFactory
    {
        /// <summary>
        /// Cache key pairing the manager kind with the normalized server name. Equals compares
        /// names case-insensitively, and a null name stands for the local machine.
        /// </summary>
        private struct Entity : IEquatable<IISManagerFactory.Entity>
        {
            private bool isIIS6;
            private string serverName;
            /// <returns>A hash code for the current <see cref="T:System.Object"/>.</returns>
            /// <filterpriority>2</filterpriority>
            public override int GetHashCode()
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}", this.isIIS6 ? "1" : "0", this.serverName).GetHashCode();
            }

            /// <summary>
            /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
            /// </summary>
            /// <returns>
            /// true if the specified object  is equal to the current object; otherwise, false.
            /// </returns>
            /// <param name="obj">The object to compare with the current object. </param><filterpriority>2</filterpriority>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                return this.Equals((IISManagerFactory.Entity)obj);
            }

            /// <summary>
            /// Indicates whether the current object is equal to another object of the same type.
            /// </summary>
            /// <returns>
            /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
            /// </returns>
            /// <param name="other">An object to compare with this object.</param>
            public bool Equals(IISManagerFactory.Entity other)
            {
                return this.isIIS6 == other.isIIS6 && string.Equals(this.serverName, other.serverName, StringComparison.OrdinalIgnoreCase);
            }

            public Entity(bool isIIS6, string serverName)
            {
                this.isIIS6 = isIIS6;
                this.serverName = serverName;
            }
        }


        /// <summary>
        /// Names treated as the local machine, along with Environment.MachineName; any of them
        /// gives a null server key.
        /// </summary>
        private static readonly string[] localhosts = new string[] { "localhost", "127.0.0.1", "LM" };
        private const string IISRegKey = @"SOFTWARE\Microsoft\InetStp";
        private const string IISRegKey64 = @"SOFTWARE\Wow6432Node\Microsoft\InetStp";
        private const string MajorVersion = @"MajorVersion"; 
        private const string MinorVersion = @"MinorVersion";
        /// <summary>
        /// Expanded at run time. The file's existence decides whether a forced metabase request is
        /// honored.
        /// </summary>
        private const string IIS6MetabaseDllFile = @"%windir%\system32\inetsrv\metadata.dll";

        static Dictionary<IISManagerFactory.Entity, IISManager> coll = new Dictionary<IISManagerFactory.Entity, IISManager>();
        static ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim();

        private static object createSyncRoot = new object();

        public static IISManager Create()
        {
            return IISManagerFactory.Create(false);
        }

        public static IISManager Create(bool forseUseMetabase)
        {
            return IISManagerFactory.Create(forseUseMetabase, null);
        }

        /// <summary>
        /// For example, " LOCALHOST " is trimmed, matches and becomes the null key, while a name
        /// different from the machine name is kept as the remote key. Because the manager kind is
        /// part of the key, forced and unforced requests for one server may be cached separately.
        /// </summary>
        public static IISManager Create(bool forseUseMetabase, string serverName)
        {
            string metabaseDllPath = null;
            string machineName = null;
            try
            {
                if (forseUseMetabase)
                {
                    metabaseDllPath = Environment.ExpandEnvironmentVariables(IIS6MetabaseDllFile);
                }
                machineName = Environment.MachineName;
            }
            catch
            {
            }

            Version iisVersion = IISManagerFactory.GetIISVersion();
            // For example, version 7.5 without forcing selects IIS7Manager, while a registry
            // failure yields 0.0, whose major 0 selects IIS6Manager.
            bool useIIS6 = iisVersion.Major < 7 || (forseUseMetabase && !string.IsNullOrWhiteSpace(metabaseDllPath) && File.Exists(metabaseDllPath));
            string remoteServerName;
            // The Trim assignment runs inside the condition only when the name is non-blank, so
            // the kept remote name is the trimmed one.
            if (string.IsNullOrWhiteSpace(serverName) || ((IList<string>)IISManagerFactory.localhosts).Contains((serverName = serverName.Trim()), StringComparer.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(machineName) && machineName.Equals(serverName, StringComparison.OrdinalIgnoreCase))
                remoteServerName = null;
            else
                remoteServerName = serverName;

            string key = remoteServerName;
            IISManager manager = null;
            IISManagerFactory.Entity entity = new IISManagerFactory.Entity(useIIS6, key);
            rwLock.EnterReadLock();
            try
            {
                if (coll.TryGetValue(entity, out manager))
                {
                    return manager;
                }
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            bool lockTaken = false;
            object syncRoot = null;

            try
            {
                // The lockTaken pattern ensures Monitor.Exit runs only when the monitor was
                // actually entered.
                Monitor.Enter(syncRoot = IISManagerFactory.createSyncRoot, ref lockTaken);
 
                // Checked again because another thread may have added the key between releasing
                // the read lock and entering the monitor.
                if (coll.TryGetValue(entity, out manager))
                {
                    return manager;
                }
                if (useIIS6)
                {
                    manager = new IIS6Manager(key);
                }
                else
                {
                    manager = new IIS7Manager(key);
                }
                // The version is set before the manager is put into the cache, so no reader sees
                // it unset.
                manager.IISVersion = iisVersion;

                rwLock.EnterWriteLock();
                try
                {
                    coll.Add(entity, manager);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(syncRoot);
            }
            return manager;
        }

        /// <summary>
        /// Derives the version from the OS version. Major 5 uses DivRem(minor, 2), so minor 1 gives
        /// 5.1. Major 6 uses DivRem(minor*5, 10), so minors 0 to 3 give 7.0, 7.5, 8.0 and 8.5.
        /// Majors below 5 give 1.0. Major 7 and above, or a failure reading the OS version, fall
        /// back to the registry.
        /// </summary>
        private static Version GetIISVersion()
        {
            int iIsvMajor = 0;
            int iIsvMinor = 0;
            int iIsvBuild = 0;
            int iIsvRevision = 0;
            try
            {
                Version version = Environment.OSVersion.Version;
                iIsvMajor = version.Major;
                iIsvMinor = version.Minor;
            }
            catch
            {
                return GetIISVersionFromRegistry();
            }

            if (iIsvMajor < 5)
            {
                iIsvBuild = 1;
            }
            else if (iIsvMajor == 5)
            {
                iIsvBuild = 5 + Math.DivRem(iIsvMinor, 2, out iIsvRevision);
            }
            else if (iIsvMajor == 6)
            {
                iIsvBuild = 7 + Math.DivRem(iIsvMinor * 5, 10, out iIsvRevision);
            }
            else
            {
                return GetIISVersionFromRegistry();
            }

            return new Version(iIsvBuild, iIsvRevision);
        }

        private static Version GetIISVersionFromRegistry()
        {
            try
            {
                // The Wow6432Node key is tried only when the first key is missing.
                using (RegistryKey rkIISInfo = (Registry.LocalMachine.OpenSubKey(IISRegKey)) ??
                    (Registry.LocalMachine.OpenSubKey(IISRegKey64)))
                {
                    if (rkIISInfo != null)
                    {
                        // The values are cast to int, so a missing or non-integer value throws.
                        // The catch then turns that into Version 0.0, which Create treats as below
                        // 7.
                        return new Version((int)rkIISInfo.GetValue(MajorVersion), (int)rkIISInfo.GetValue(MinorVersion));
                    }
                }
            }
            catch { }
            return new Version();
        }
    }
}
