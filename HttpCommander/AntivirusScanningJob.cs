/*
 * Runs one external antivirus scan of a file as a separate process and signals waiting threads
 * when it ends. StartScan marks the job Running, impersonates Identity if one is set, and calls
 * Scan. Scan builds the arguments from settings, starts the scanner with redirected output (under
 * Identity's token when present) and waits for it to exit. A nonzero exit code becomes
 * AntivirusScanningException; on success or failure, JobComplete records the finish time, signals
 * the event and logs the collected output. The output handlers, Terminate and StartScan share
 * fields under a lock on this object.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace HttpCommander
{
    public sealed class AntivirusScanningJob
    {
        /// <summary>
        /// Initial until StartScan, Running during the scan, Completed after success and failure
        /// alike.
        /// </summary>
        public enum State { Initial, Running, Completed };

        public const int LifeTime = 900; // seconds

        /// <summary>
        /// Set only while the scanner runs, which is the only window in which Terminate kills
        /// anything.
        /// </summary>
        ProcessAsUser WorkerProcess;
        /// <summary>
        /// Both stay null until the scanner writes a nonempty line, so the log receives null when
        /// there was no output.
        /// </summary>
        private StringBuilder successOutput;
        private StringBuilder errorOutput;

        /// <summary>
        /// Manual reset: once JobComplete sets it, it stays signaled, so Wait returns immediately
        /// for any later caller.
        /// </summary>
        private readonly ManualResetEvent jobCompletedEvent;
        private readonly string antivirusCommand;

        #region Ctor

        /// <summary>
        /// Rejects a null or empty path or command and a null localization manager; the job starts
        /// in Initial with no identity.
        /// </summary>
        public AntivirusScanningJob(int key, string filePathForCheck, LocalizationManager localizationManager, string antivirusCmd)
        {
            if (string.IsNullOrEmpty(filePathForCheck))
            {
                throw new ArgumentNullException("File path for check");
            }
            if (localizationManager == null)
            {
                throw new ArgumentNullException("Localization manager");
            }
            if (string.IsNullOrEmpty(antivirusCmd))
            {
                throw new ArgumentNullException("Antivirus Scanner path");
            }
            Key = key;
            FilePathForCheck = filePathForCheck;
            WorkerProcess = null;
            Identity = null;
            Principal = null;
            JobState = State.Initial;
            LocalizationsManager = localizationManager;
            successOutput = null;
            errorOutput = null;
            jobCompletedEvent = new ManualResetEvent(false);
            antivirusCommand = antivirusCmd;
        }

        #endregion

        #region Procerties

        public int Key { get; private set; }

        public string FilePathForCheck { get; private set; }

        /// <summary>
        /// Settable but not readable from outside; when set, both the scanning thread and the
        /// scanner process run as this identity.
        /// </summary>
        public WindowsIdentity Identity { private get; set; }

        public IPrincipal Principal { private get; set; }

        public LocalizationManager LocalizationsManager { get; set; } 

        public DateTime FinisedDateTime { get; private set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Eight-digit lowercase hex, e.g. key 26 gives 0000001a.
        /// </summary>
        public string KeyAsString()
        {
            return string.Format("{0:x8}", Key);
        }

        public WaitHandle JobCompletedEvent 
        {
            get
            {
                return jobCompletedEvent;
            }
        }
        
        public State JobState { get; private set; }
        
        /// <summary>
        /// Called with this object locked from both paths of StartScan, so waiters are released
        /// even when the scan throws.
        /// </summary>
        private void JobComplete()
        {
            JobState = State.Completed;
            FinisedDateTime = DateTime.UtcNow;
            jobCompletedEvent.Set();

            Log.OnAntivirusScanning(FilePathForCheck, Identity != null ? Identity.Name : null, successOutput, errorOutput);
        }
        /// <summary>
        /// Blocks until the scanner exits; exceptions are logged and not rethrown.
        /// </summary>
        public void StartScan()
        {
            WindowsImpersonationContext context = null;
            try
            {
                string filePath;
                lock (this)
                {
                    filePath = this.FilePathForCheck;
                    this.JobState = State.Running;
                    if (Identity != null)
                    {
                        // Impersonation covers the Scan call, and the finally block undoes it
                        // whether the scan succeeded or threw.
                        context = Identity.Impersonate();
                        GC.KeepAlive(Identity);
                    }
                }
                Scan(filePath);
                lock (this)
                {
                    JobComplete();
                }
            }
            catch (Exception e)
            {
                lock (this)
                {
                    JobComplete();
                }
                ErrorLog.Add(e);
            }
            finally
            {
                if (context != null)
                {
                    context.Undo();
                    context = null;
                }
            }
        }
        public void Terminate()
        {
            lock (this)
            {
                if (WorkerProcess != null)
                {
                    WorkerProcess.Kill();
                }
            }
        }

        public void Wait()
        {
            jobCompletedEvent.WaitOne();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Empty or blank settings pass just the quoted path; a %1 placeholder is replaced by the
        /// quoted path; otherwise the quoted path is appended to the trimmed settings. With
        /// settings -scan %1 and path C:\a.txt the arguments are -scan "C:\a.txt"; with /q they are
        /// /q "C:\a.txt".
        /// </summary>
        private void Scan(string filePath)
        {
            string args = HCSettings.Instance.AntivirusScanner.AntivirusScannerArgs.Value ?? "";
            lock (this)
            {
                if (string.IsNullOrEmpty(args) || (args = args.Trim()).Length == 0)
                {
                    args = string.Format("\"{0}\"", filePath);
                }
                else if (args.Contains("%1"))
                {
                    args = args.Replace("%1", string.Format("\"{0}\"", filePath));
                }
                else
                {
                    args += string.Format(" \"{0}\"", filePath);
                }
                // Clears output left from any earlier run of this job.
                successOutput = null;
                errorOutput = null;
            }
            ProcessAsUserStartInfo scanProcessInfo = new ProcessAsUserStartInfo(antivirusCommand, args);
            scanProcessInfo.RedirectStandardOutput = true;
            scanProcessInfo.RedirectStandardError = true;
            scanProcessInfo.CreateNoWindow = true;
            lock (this)
            {
                if (Identity != null)
                {
                    scanProcessInfo.Token = Identity.Token;
                }
            }
            using (ProcessAsUser p = new ProcessAsUser())
            {
                p.StartInfo = scanProcessInfo;
                p.OutputDataReceived += ScanProcess_OutputDataReceived;
                p.ErrorDataReceived += ScanProcess_ErrorDataReceived;
                // Reading starts right after launch, so the handlers receive lines while the
                // scanner runs.
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                lock (this)
                {
                    // Published after reading starts, so Terminate can kill the process from
                    // another thread while WaitForExit blocks.
                    this.WorkerProcess = p;
                }
                try
                {
                    p.WaitForExit();
                }
                finally
                {
                    lock (this)
                    {
                        this.WorkerProcess = null;
                    }
                    // Nonzero becomes an exception whose message is the localized
                    // ServerAntivirusScanningFailed text filled with the command and arguments;
                    // zero lets StartScan complete normally.
                    if (p.ExitCode != 0)
                    {
                        throw new AntivirusScanningException(
                            string.Format(LocalizationsManager.GetString("ServerAntivirusScanningFailed"),
                                antivirusCommand, args));
                    }
                }
            }
        }
        /// <summary>
        /// Empty lines are skipped, and the builder is created on first use under the lock it
        /// shares with Scan.
        /// </summary>
        private void ScanProcess_OutputDataReceived(object sender, DataReceivedEvent e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            lock(this)
            {
                if (successOutput == null)
                {
                    successOutput = new StringBuilder();
                }
                successOutput.AppendLine(e.Data);
            }
        }
        /// <summary>
        /// Collects the error stream the same way the output handler collects standard output.
        /// </summary>
        private void ScanProcess_ErrorDataReceived(object sender, DataReceivedEvent e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            lock (this)
            {
                if (errorOutput == null)
                {
                    errorOutput = new StringBuilder();
                }
                errorOutput.AppendLine(e.Data);
            }
        }

        #endregion
    }
}
