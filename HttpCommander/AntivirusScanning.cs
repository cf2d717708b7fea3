/*
 * Runs antivirus scans of uploaded or modified files as background jobs and keeps a table of those
 * jobs in one shared instance. The StartOn methods check the global switch and the user's
 * configured launch events, then Start registers a job under a random key through AddJob and runs
 * its StartScan on a new thread. A ten-minute timer drops completed jobs that finished more than
 * 900 seconds earlier. When the application domain unloads, new jobs are refused, running jobs are
 * told to terminate and the table is cleared. Code that holds both locks takes the instance lock
 * first and the job lock second.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;


using System.Timers;


namespace HttpCommander
{
    public sealed class AntivirusScanning
    {      
        private const int cleanupInterval = 600; // 10 min
        
        /// <summary>
        /// Created during static initialisation, so the timer and the unload handler are set up the
        /// first time the class is touched.
        /// </summary>
        private static readonly AntivirusScanning instance = new AntivirusScanning();
        private readonly System.Timers.Timer aTimer;
        /// <summary>
        /// Jobs keyed by their random key; every read and write happens under the instance lock.
        /// </summary>
        private readonly Dictionary<int,AntivirusScanningJob> collection = new Dictionary<int,AntivirusScanningJob>();
        /// <summary>
        /// Set once on unload; AddJob then returns null and the cleanup timer does nothing.
        /// </summary>
        private bool domainUnloaded = false;
        /// <summary>
        /// Upper bound on how long unloading waits for terminated jobs to signal completion.
        /// </summary>
        private readonly TimeSpan jobTerminationTimeout = new TimeSpan(0, 1, 0);

        private AntivirusScanning() 
        {
            this.aTimer = new System.Timers.Timer();
            this.aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCleanCollection);
            this.aTimer.Interval = 10* 60 * 1000; //every 10 min
            this.aTimer.AutoReset = true;
            this.aTimer.Enabled = true;

            AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
        }

        public static AntivirusScanning Instance { get { return AntivirusScanning.instance; } }

        private static bool AntivirusScanningEnabled(AntivirusScannerStartPossibleEvents ev) 
        {
            // The global runtime switch overrides everything: when it is off, no event starts a
            // scan.
            if (HCSettings.Instance.Runtime.AntivirusScanningEnabled) 
            {
                if(ev == AntivirusScannerStartPossibleEvents.None)
                {
                    return false;                       
                }

                AntivirusScannerStartPossibleEvents evs = AntivirusScannerStartPossibleEvents.None;
                HttpCommanderSettings s = Utils.UserSettings;
                // Read lock keeps the user settings from changing while the launch events are
                // read.
                s.syncRoot.EnterReadLock();
                try
                {
                    evs = s.AntivirusScanner.AntivirusScannerLaunchEvents.Value;
                }
                finally 
                {
                    s.syncRoot.ExitReadLock();
                }

                // A configured value of None means every event may start a scan; otherwise the
                // event's bit must be in the configured set, so with only Upload configured a
                // Modify event returns false.
                return (evs == AntivirusScannerStartPossibleEvents.None || (ev & evs) != 0);
            }
            else
            {
                return false;
            }

        }

        private static void StartOnEvent(String file, AntivirusScannerStartPossibleEvents ev) 
        {
            if (String.IsNullOrEmpty(file) || !AntivirusScanningEnabled(ev)) 
            {
                return;
            }

            Start(file);
            
        }

        public static void StartOnUpload(String file)  
        {
            StartOnEvent(file, AntivirusScannerStartPossibleEvents.Upload);
        }

        public static void StartOnModify(String file) 
        {
            StartOnEvent(file, AntivirusScannerStartPossibleEvents.Modify);
        }

        /// <summary>
        /// True means the file was modified, false means it was uploaded.
        /// </summary>
        public static void StartOnModifyOrUpload(String file, bool modifyOrUpload)
        {
            if(modifyOrUpload)
            {
                StartOnModify(file);
            }
            else
            {
                StartOnUpload(file);
            }
        }

        private static void Start(String filePath) 
        {

            // Null when the domain is unloading or no scanner path is configured, and then no
            // thread is started.
            AntivirusScanningJob job = Instance.AddJob(filePath);

            if (job == null)
            {
                return;
            }

            bool impersonatedSate = Token.IsImpersonated();
            Thread thread = null;

            // The job is filled in under its own lock because the cleanup and unload paths also
            // lock each job while reading it.
            lock (job) 
            {
                job.KeyAsString();
                job.LocalizationsManager = Utils.LocalizationsManager;
                // Only an impersonating request stores its Windows identity and thread principal
                // on the job; otherwise both are left unset.
                if (impersonatedSate) 
                {
                    job.Identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                    job.Principal = Thread.CurrentPrincipal;
                }
            }

            try 
            {
                thread = new Thread(new ThreadStart(job.StartScan));
                thread.Start();
            }
            catch(Exception e)
            {
                // A failed thread start is logged only; the job stays in the table in whatever
                // state it has.
                ErrorLog.Add(e);
            }
            

        }

        /// <summary>
        /// Runs on a timer thread. Because the 900-second age is checked only on ten-minute ticks,
        /// a job that finished 5 minutes before a tick is still kept 10 minutes later (15 minutes
        /// is not strictly past) and is removed on the next tick, 25 minutes after it finished.
        /// </summary>
        private static void OnCleanCollection(Object source, System.Timers.ElapsedEventArgs e)
        {
            
            AntivirusScanning instance = AntivirusScanning.Instance;

            if (instance.domainUnloaded) return;

            lock (instance) 
            {
                if (instance.collection == null) return;
                // Checked again inside the lock because unloading may have set the flag after the
                // first check.
                if (instance.domainUnloaded) return;

                DateTime now = DateTime.UtcNow;

                List<Int32> toRem = new List<Int32>();

                //mark
                foreach (KeyValuePair<int,AntivirusScanningJob> pair in instance.collection) 
                {
                    lock(pair.Value)
                    {

                        if (pair.Value.JobState != AntivirusScanningJob.State.Completed) 
                        {
                            continue;
                        }

                        if (pair.Value.FinisedDateTime.AddSeconds(900) < now) 
                        {
                            toRem.Add(pair.Key);
                        }
                    }

                }

                //cleanup
                foreach (Int32 key in toRem) 
                {
                    instance.collection.Remove(key);
                }
            }

        }

        void OnDomainUnload(Object sender, EventArgs e)
        {
            
            // The timer is stopped first so cleanup cannot run while jobs are terminated and the
            // table is cleared.
            aTimer.Stop();

            lock (this) 
            {
                domainUnloaded = true;
            }

            TerminateAllJobs();

            //cleanup memory after it
            lock (this)
            {
                collection.Clear();
            }
        }

        /// <summary>
        /// Returns null when unloading or when the scanner path setting is empty. Otherwise it
        /// draws random non-negative keys until one is unused, then stores and returns the new job,
        /// all under the instance lock.
        /// </summary>
        public AntivirusScanningJob AddJob(String filePath) 
        {

            lock (this) 
            {

                if (domainUnloaded) return null;

                AntivirusScanningJob job = null;
                string path = HCSettings.Instance.AntivirusScanner.AntivirusScannerPath.Value;

                if (String.IsNullOrEmpty(path)) 
                {
                    return null;
                }

                Int32 key;
                Random random = new Random();
                do
                {
                    key = random.Next();
                }
                while (collection.ContainsKey(key)); //here is should be O(1)

                job = new AntivirusScanningJob(key, filePath, Utils.LocalizationsManager, path);

                collection.Add(key, job);
                return job;
            }

        }

        /// <summary>
        /// Collects every job's completion handle and calls Terminate on each job that has not
        /// completed, all under the locks. It then waits outside the lock for up to a minute for
        /// all handles to be signalled. Any exception from the wait is ignored, so unloading goes
        /// on to clear the table.
        /// </summary>
        void TerminateAllJobs() 
        {

            WaitHandle[] waitHnd;
            lock (this) 
            {
                if (collection.Count == 0) 
                {
                    return;
                }
                
                int i = 0;
                waitHnd = new WaitHandle[collection.Count];
                foreach (var pair in collection) 
                {
                    lock (pair.Value)
                    {
                        waitHnd[i++] = pair.Value.JobCompletedEvent;
                        if (pair.Value.JobState != AntivirusScanningJob.State.Completed) 
                        {
                            {
                                pair.Value.Terminate();
                            }
                        }
                    }
                }

            }

            try
            {
                WaitHandle.WaitAll(waitHnd, jobTerminationTimeout);
            }
            catch 
            {
            
            }
        }

        /// <summary>
        /// Returns null when no job has this key, including after cleanup has removed it.
        /// </summary>
        public AntivirusScanningJob GetJob(Int32 key) 
        {
            lock (this) 
            {
                AntivirusScanningJob value = null;
                collection.TryGetValue(key, out value);
                return value;
            }
        }

    }
}
