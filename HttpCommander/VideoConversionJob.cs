/*
 * Runs one video conversion as four steps and publishes its state and progress under a lock on the
 * job itself, so another thread can poll it or call Terminate. Run checks that both tools exist,
 * then copies the input to a temporary file (step 1), runs ffmpeg on it (step 2), runs the
 * finishing tool on ffmpeg's output (step 3) and copies the result out (step 4). Each Step call
 * first throws if cancellation was asked for. Copy and Execute keep their running worker in a
 * field, so Terminate can cancel or kill it, and clear the field when they end. Progress comes
 * from the copy's events or from ffmpeg's stderr lines, and the temporary files are deleted on
 * success and on error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace HttpCommander
{
    /// <summary>
    /// A conversion of a video file on a thread of its own, in four steps: the file is copied to the temporary folder
    /// (as the user), converted there by ffmpeg, finished by yamdi (FLV metadata) or qt-faststart (MP4 for progressive
    /// playback), and copied to the output file (as the user). The tools run through ProcessAsUser (Windows only); their
    /// paths are read when the job is made, in the request.
    /// </summary>
    public sealed class VideoConversionJob
    {
        public enum State { Initial, Running, Completed, Error }

        /// <summary>
        /// Matches ffmpeg's input-length line; for example "Duration: 00:01:30.50" gives the groups
        /// 00, 01 and 30.50, and the fraction is optional.
        /// </summary>
        private static readonly Regex durationPattern = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        /// <summary>
        /// Matches the position ffmpeg reports while encoding, such as "time=00:00:45.25".
        /// </summary>
        private static readonly Regex timePattern = new Regex(@"time=\s*(\d+):(\d+):(\d+(?:\.\d+)?)");

        private readonly string inputFile;
        private readonly string outputFile;
        /// <summary>
        /// The tool paths are read from the settings once, when the job is constructed, so a later
        /// settings change does not reach a job that already exists.
        /// </summary>
        private readonly string ffmpeg = HCSettings.Instance.Runtime.VideoConvertUtilFfmpeg;
        private readonly string yamdi = HCSettings.Instance.Runtime.VideoConvertUtilYamdi;
        private readonly string qtFaststart = HCSettings.Instance.Runtime.VideoConvertUtilQtFaststart;
        /// <summary>
        /// These hold the process or copy now running, or null between steps. They are set and
        /// cleared under the lock, so Terminate stops the right one.
        /// </summary>
        private ProcessAsUser workerProcess;
        private CopyFileWithImpersonation workerCopy;
        /// <summary>
        /// Set only by Terminate. Step reads it before each step, and Run's catch reads it to
        /// choose the message.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// The input length in seconds from ffmpeg's Duration line. While it is 0, time lines set
        /// no progress.
        /// </summary>
        private double duration;

        public VideoConversionJob(int key, string inputFile, string outputFile)
        {
            Key = key;
            this.inputFile = inputFile;
            this.outputFile = outputFile;
            JobState = State.Initial;
            StepCnt = 4;
        }

        public int Key { get; private set; }

        public bool Resize { get; set; }

        public uint NewWidth { get; set; }

        public uint NewHeight { get; set; }

        /// <summary>The video bit rate in kbit/s (0: ffmpeg's default).</summary>
        public uint Bitrate { get; set; }

        public LocalizationManager LocalizationsManager { get; set; }

        /// <summary>
        /// When set, the input is read as this identity and the output written as it. When null,
        /// neither copy impersonates.
        /// </summary>
        public WindowsIdentity Identity { private get; set; }

        public System.Security.Principal.IPrincipal Principal { private get; set; }

        public State JobState { get; private set; }

        public int StepCnt { get; private set; }

        /// <summary>The running step, 1 to StepCnt.</summary>
        public int StepNumber { get; private set; }

        /// <summary>The progress of the running step in percent.</summary>
        public int StepProgress { get; private set; }

        public string ErrorMessage { get; private set; }

        public DateTime FinishedDateTime { get; private set; }

        public string KeyAsString()
        {
            // Eight lowercase hex digits; for example, 255 gives "000000ff".
            return string.Format("{0:x8}", Key);
        }

        public void MainConvertToFlv()
        {
            // Blocks until the job ends. Step failures are caught and reported through JobState
            // and ErrorMessage rather than thrown. yamdi reads the converted file after -i and
            // writes the finished one after -o.
            Run("-f flv -c:v flv -c:a libmp3lame -ar 44100", yamdi, "-i \"{0}\" -o \"{1}\"");
        }

        public void MainConvertToMp4()
        {
            // Same as the FLV job, but with H.264 and AAC in MP4. qt-faststart takes the converted
            // and finished paths as two plain arguments.
            Run("-f mp4 -c:v libx264 -c:a aac", qtFaststart, "\"{0}\" \"{1}\"");
        }

        public void Terminate()
        {
            // Terminate may run while Run is inside a step; the lock makes it see that step's
            // worker. With no worker active, the flag alone stops the job at the next Step call.
            lock (this)
            {
                cancelled = true;
                if (workerCopy != null)
                    workerCopy.Cancel();
                if (workerProcess != null)
                    workerProcess.Kill();
            }
        }

        private void Run(string formatArgs, string finishTool, string finishArgs)
        {
            // The temporary names share a prefix built from the key. For example, key 255 with an
            // .avi input and .mp4 output gives HttpCommanderVideo000000ff-in.avi, -conv.mp4 and
            // -out.mp4.
            string temp = Path.Combine(Path.GetTempPath(), "HttpCommanderVideo" + KeyAsString());
            string copied = temp + "-in" + Path.GetExtension(inputFile);
            string converted = temp + "-conv" + Path.GetExtension(outputFile);
            string finished = temp + "-out" + Path.GetExtension(outputFile);
            try
            {
                lock (this)
                    JobState = State.Running;
                // Both tools are checked before anything is copied, so a missing tool fails at
                // once and the message names its file.
                foreach (string tool in new[] { ffmpeg, finishTool })
                    if (!File.Exists(tool))
                        throw new ApplicationException(string.Format(LocalizationsManager.GetString("VideoConversionUtilityNotFound"), Path.GetFileName(tool)));

                Step(1);
                Copy(inputFile, copied, Identity != null, false);

                Step(2);
                // The size option is added only when resizing is on and both sides are nonzero:
                // 640 and 360 give " -s 640x360". A bitrate of 1500 gives " -b:v 1500k".
                string size = Resize && NewWidth > 0 && NewHeight > 0 ? string.Format(" -s {0}x{1}", NewWidth, NewHeight) : string.Empty;
                string bitrate = Bitrate > 0 ? string.Format(" -b:v {0}k", Bitrate) : string.Empty;
                // -y lets ffmpeg overwrite a converted file that is already there.
                Execute(ffmpeg, string.Format("-y -i \"{0}\"{1}{2} {3} \"{4}\"", copied, size, bitrate, formatArgs, converted));

                Step(3);
                Execute(finishTool, string.Format(finishArgs, converted, finished));

                Step(4);
                Copy(finished, outputFile, false, Identity != null);
                // Progress is forced to 100 even if the last copy reported less.
                lock (this)
                {
                    JobState = State.Completed;
                    StepProgress = 100;
                }
            }
            catch (Exception e)
            {
                lock (this)
                {
                    JobState = State.Error;
                    // After Terminate, the localized cancellation text replaces the message of
                    // whatever exception the interrupted work raised.
                    ErrorMessage = cancelled ? LocalizationsManager.GetString("VideoConversionOperationCancelled") : e.Message;
                }
                ErrorLog.Add(e);
            }
            finally
            {
                // Set on success and on error; the job registry uses it to expire finished jobs.
                lock (this)
                    FinishedDateTime = DateTime.UtcNow;
                // The temporary files are removed on every outcome; the output file is left as it
                // is.
                foreach (string file in new[] { copied, converted, finished })
                    if (File.Exists(file))
                        File.Delete(file);
            }
        }

        private void Step(int number)
        {
            lock (this)
            {
                // This is the check that catches a Terminate arriving while no worker is running.
                // A passing check resets the progress for the new step.
                if (cancelled)
                    throw new ApplicationException(LocalizationsManager.GetString("VideoConversionOperationCancelled"));
                StepNumber = number;
                StepProgress = 0;
            }
        }

        private void Copy(string source, string destination, bool impersonateInput, bool impersonateOutput)
        {
            var copy = new CopyFileWithImpersonation { Identity = Identity };
            copy.Progress += percent => { lock (this) StepProgress = percent; };
            lock (this)
                workerCopy = copy;
            try
            {
                copy.run(source, destination, impersonateInput, impersonateOutput);
            }
            finally
            {
                lock (this)
                    workerCopy = null;
            }
        }

        /// <summary>Runs a tool and waits for it; ffmpeg's "Duration:" and "time=" lines on stderr give the progress.</summary>
        private void Execute(string tool, string args)
        {
            // Standard output is read but has no handler. Standard error lines go to
            // OnToolErrorDataReceived.
            var startInfo = new ProcessAsUserStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var process = new ProcessAsUser())
            {
                process.StartInfo = startInfo;
                process.ErrorDataReceived += OnToolErrorDataReceived;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The process is registered only after Start. A Terminate before this point is
                // caught only by the cancelled flag.
                lock (this)
                    workerProcess = process;
                try
                {
                    process.WaitForExit();
                }
                finally
                {
                    lock (this)
                        workerProcess = null;
                }
                // A nonzero exit code fails the step with a generic localized message that does
                // not include the tool's output.
                if (process.ExitCode != 0)
                    throw new ApplicationException(LocalizationsManager.GetString("VideoConversionUtilityFailed"));
            }
        }

        private void OnToolErrorDataReceived(object sender, DataReceivedEvent e)
        {
            if (string.IsNullOrEmpty(e.Data))
                return;
            Match match = durationPattern.Match(e.Data);
            lock (this)
            {
                // Duration sets the total; each later time line gives position over total, capped
                // at 100. For example, time=00:00:45 against 90 seconds gives 50.
                if (match.Success)
                    duration = Seconds(match);
                else if ((match = timePattern.Match(e.Data)).Success && duration > 0)
                    StepProgress = (int)Math.Min(100, 100 * Seconds(match) / duration);
            }
        }

        private static double Seconds(Match match)
        {
            // Seconds are parsed with the invariant culture so the dot is the decimal separator on
            // any locale; for example, 01:02:03.5 gives 3723.5.
            return int.Parse(match.Groups[1].Value) * 3600 + int.Parse(match.Groups[2].Value) * 60 +
                double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        }
    }
}
