/*
 * Keeps a process-wide registry of temporary files on disk, keyed by path without regard to case,
 * and deletes each one after it has gone unused too long. A timer sweeps the registry every ten
 * minutes on a thread-pool thread. Every access to the dictionary therefore happens under the
 * registry lock, and per-file state under each file's own lock, taken in that order by the sweep.
 * Callers add, fetch or delete entries by path, and fetching refreshes a file's idle clock. A file
 * held through Lock is skipped by the sweep until matching Unlock calls bring its count back to
 * zero. When the application domain unloads, the timer stops and every registered file is deleted.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Timers;

namespace HttpCommander
{
    internal class TemporaryFiles
    {
        /// <summary>
        /// Created eagerly, and the constructor is private, so Instance is the only way in; the
        /// timer starts as soon as the class is first used.
        /// </summary>
        private static readonly TemporaryFiles instance = new TemporaryFiles();
        /// <summary>
        /// Sweep period in seconds, multiplied by 1000 for the timer's millisecond interval, so 600
        /// gives 600000 ms.
        /// </summary>
        private const int cleanupInterval = 600; //seconds

        private readonly System.Timers.Timer aTimer;
        private readonly Dictionary<string, TemporaryFile> collection = new Dictionary<string, TemporaryFile>(StringComparer.OrdinalIgnoreCase);

        private object syncRoot = new object();
        /// <summary>
        /// Set under syncRoot once unload has emptied the registry, so a sweep that fires late
        /// returns without touching it.
        /// </summary>
        private bool domainUnloaded;


        private TemporaryFiles()
        {
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCleanCollection);
            aTimer.Interval = cleanupInterval * 1000;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;

            AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
        }

        public static TemporaryFiles Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Static because it reaches the singleton through Instance. Keys are gathered first and
        /// removed afterwards, since removing from a Dictionary while enumerating it throws.
        /// Example: with a life interval of 300 seconds, a file last touched at 10:00:00 UTC is
        /// expired by a sweep at 10:05:01 but kept by one at 10:04:59.
        /// </summary>
        private static void OnCleanCollection(object source, ElapsedEventArgs e)
        {
            int tempFileLifeInterval = HCSettings.Instance.Main.TemporaryFileLifeInterval.Value;
            TemporaryFiles _this = TemporaryFiles.Instance;

            // Cheap check before locking; it is repeated inside the lock because unload may finish
            // while this thread waits for syncRoot.
            if (_this.domainUnloaded)
                return;

            lock (_this.syncRoot)
            {
                if (_this.collection == null) return;

                if (_this.domainUnloaded)
                    return;

                DateTime now = DateTime.UtcNow;
                List<string> delItems = new List<string>();
                foreach (var kvp in _this.collection)
                {
                    lock (kvp.Value.syncRoot)
                    {
                        // A held file survives however old its last access is.
                        if (kvp.Value.Locked)
                            continue;

                        if (kvp.Value.LastAccessDateTime.AddSeconds(tempFileLifeInterval) < now)
                        {
                            delItems.Add(kvp.Key);
                        }
                    }
                }
                foreach (var item in delItems)
                {
                    _this.collection[item].DeleteFile();
                    _this.collection.Remove(item);
                }
            }
        }

        private void OnDomainUnload(object sender, EventArgs e)
        {
            // Stopping the timer first keeps new sweeps from starting; RemoveAll takes syncRoot
            // again, which Monitor allows because this thread already holds it.
            aTimer.Stop();

            lock (syncRoot)
            {
                RemoveAll();
                domainUnloaded = true;
            }
        }

        private void RemoveAll()
        {
            lock (syncRoot)
            {
                if (collection == null)
                    return;

                foreach (var kvp in collection)
                {
                    kvp.Value.DeleteFile();
                }
                collection.Clear();
            }
        }

        public TemporaryFile AddFile(string filePath)
        {
            return AddFile(filePath, false);
        }

        /// <summary>
        /// The path must pass Utils.VerifyAbsolutePhysicalPath or InvalidPathException is thrown
        /// before any locking. For a path already registered, allowExist returns the existing entry
        /// with its access time refreshed; otherwise DuplicateItem is thrown carrying the path. A
        /// new entry's idle clock starts at its creation.
        /// </summary>
        public TemporaryFile AddFile(string filePath, bool allowExist)
        {
            if (!Utils.VerifyAbsolutePhysicalPath(filePath))
                throw new InvalidPathException();

            TemporaryFile tempFile = null;
            lock (syncRoot)
            {
                if (collection.ContainsKey(filePath))
                {
                    if (allowExist)
                    {
                        tempFile = collection[filePath];
                        tempFile.UpdateAccessDateTime();
                    }
                    else
                    {
                        throw new DuplicateItem(filePath);
                    }
                }
                else
                {
                    collection[filePath] = tempFile = new TemporaryFile(filePath);
                }
            }
            return tempFile;
        }
        
        /// <summary>
        /// Returns null for an unregistered path; a hit refreshes the access time and so pushes
        /// back its expiry.
        /// </summary>
        public TemporaryFile GetFile(string filePath)
        {
            TemporaryFile tempFile;
            lock (syncRoot)
            {
                if (collection.TryGetValue(filePath, out tempFile))
                {
                    tempFile.UpdateAccessDateTime();
                }
                else
                {
                    tempFile = null;
                }
            }
            return tempFile;
        }

        /// <summary>
        /// An unknown path is a no-op; a known one is deleted from disk first and then dropped from
        /// the registry.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            TemporaryFile tempFile;
            lock (syncRoot)
            {
                if (collection.TryGetValue(filePath, out tempFile))
                {
                    if (tempFile != null)
                        tempFile.DeleteFile();
                    collection.Remove(filePath);
                }
            }
        }
    }

    /// <summary>
    /// The constructor captures the current Windows identity only when Token.IsImpersonated()
    /// reports true, so the later deletion, even from the timer thread, runs under the account that
    /// registered the file.
    /// </summary>
    internal class TemporaryFile
    {
        private string filePath;
        internal object syncRoot = new object();

        public TemporaryFile(string filePath)
        {
            this.filePath = filePath;
            if (Token.IsImpersonated())
            {
                identity = WindowsIdentity.GetCurrent();
            }
            else
            {
                identity = null;
            }
        }

        /// <summary>
        /// UTC time of the last add, fetch, Lock or Unlock, compared by the sweep against
        /// DateTime.UtcNow.
        /// </summary>
        private DateTime lastAccessDateTime = DateTime.UtcNow;

        /// <summary>
        /// Count of outstanding Lock calls; any value above zero exempts the file from the sweep.
        /// </summary>
        private int lockCount;
        private WindowsIdentity identity;

        public bool Locked
        {
            get { return lockCount > 0; }
        }

        public DateTime LastAccessDateTime
        {
            get { return lastAccessDateTime; }
        }

        public void Lock()
        {
            lock (syncRoot)
            {
                lastAccessDateTime = DateTime.UtcNow;
                lockCount++;
            }
        }

        /// <summary>
        /// The access time is updated before the count check, so an unmatched Unlock still
        /// refreshes it and then throws NotLockedException.
        /// </summary>
        public void Unlock()
        {
            lock (syncRoot)
            {
                lastAccessDateTime = DateTime.UtcNow;
                if (lockCount == 0)
                    throw new NotLockedException();
                lockCount--;
            }
        }

        public void UpdateAccessDateTime()
        {
            lock (syncRoot)
            {
                lastAccessDateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// With no captured identity, Impersonate(IntPtr.Zero) reverts the thread to the process
        /// identity for the delete. Any failure from File.Delete is swallowed, so a missing or busy
        /// file raises nothing. The finally block undoes the impersonation so the calling thread
        /// keeps its own identity afterwards.
        /// </summary>
        public void DeleteFile()
        {
            lock (syncRoot)
            {
                WindowsImpersonationContext impersonationContext = null;
                try
                {
                    if (identity == null)
                    {
                        impersonationContext = WindowsIdentity.Impersonate(IntPtr.Zero);
                    }
                    else
                    {
                        impersonationContext = identity.Impersonate();
                    }
                    try
                    {
                        System.IO.File.Delete(filePath);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    if (impersonationContext != null)
                    {
                        impersonationContext.Undo();
                        impersonationContext = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Thrown by Unlock when no Lock is outstanding.
    /// </summary>
    internal class NotLockedException : ApplicationException
    {
        public NotLockedException()
        {
        }
    }

    /// <summary>
    /// Thrown by AddFile for a path that fails verification.
    /// </summary>
    internal class InvalidPathException : ApplicationException
    {
        public InvalidPathException()
        {
        }
    }

    /// <summary>
    /// Thrown by AddFile when the path is already registered and allowExist is false; Item carries
    /// that path.
    /// </summary>
    internal class DuplicateItem : ApplicationException
    {
        public string Item { get; private set; }
        public DuplicateItem(string item)
        {
            Item = item;
        }
    }
}
