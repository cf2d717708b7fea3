using System;
using System.IO;
using System.Security.Principal;

namespace HttpCommander
{
    /// <summary>
    /// An Ancillary class for copying files with ability to impersonate.
    /// </summary>
    class CopyFileWithImpersonation
    {
        private bool CancelFlag = false;
        public delegate void ProgressEventHandler(int procent);
        public event ProgressEventHandler Progress;

        /// <summary>
        /// Sets the user identity that will be impersonated.
        /// </summary>
        public WindowsIdentity Identity { private get; set; }

        /// <summary>
        /// Copies a file to a new file. An existing file of the same name is overwritten.
        /// </summary>
        /// <param name="inputFilePath">
        /// A file to copy.
        /// </param>
        /// <param name="outputFilePath">
        /// The name of the destination file. This cannot be a directory.
        /// </param>
        /// <param name="impersonateInput">
        /// If true it impersonates own credentials while accessing input file otherwice it does not.
        /// </param>
        /// <param name="impersonateOutput">
        /// If true it impersonates own credentials while accessing output file otherwice it does not.
        /// </param>
        internal void run(string inputFilePath, string outputFilePath, bool impersonateInput, bool impersonateOutput)
        {
            FileStream inputFileStream = null;
            FileStream outputFileStream = null;

            // The same size is also passed as the FileStream internal buffer size.
            const int bufferSize = 4096; // Copy file using 4kb chunks.
            var buffer = new byte[bufferSize];

            // The input is opened first so that a missing or unreadable input fails before the
            // destination is truncated.
            try
            {
                // Open input file.
                inputFileStream = OpenInputFile(inputFilePath, impersonateInput, bufferSize);

                // Open output file.
                outputFileStream = OpenOutputFile(outputFilePath, impersonateOutput, bufferSize);

                // Read buffer by buffer and write it.
                long totalBytesRead = 0;
                // For an empty input the loop is skipped and only the final 100 is reported,
                // leaving an empty output file.
                while (totalBytesRead < inputFileStream.Length)
                {
                    // Read buffer.
                    var bytesRead = inputFileStream.Read(buffer, 0, bufferSize);

                    // Write buffer.
                    outputFileStream.Write(buffer, 0, bytesRead);
                    // Progress truncates, so 4096 of 10000 bytes reports 40.
                    totalBytesRead += bytesRead;

                    // Update progress.
                    OnProgress((int)(100.0 * totalBytesRead / inputFileStream.Length));

                    // Check cancellation request.
                    lock (this)
                    {
                        // Cancellation is seen only between chunks, so one more chunk may be
                        // written; the partly written output is left in place.
                        if (CancelFlag)
                            throw new ApplicationException(Utils.LocalizationsManager.GetString("VideoConversionOperationCancelled"));
                    }
                }

                OnProgress(100);
            }
            finally
            {
                // Check created file streams can be closed.
                if (inputFileStream != null)
                    inputFileStream.Close();
                // If opening the output throws, the input stream is still closed here because it
                // was assigned first.
                if (outputFileStream != null)
                    outputFileStream.Close();
            }
        }

        /// <summary>
        /// Opens input file using provided credentials.
        /// </summary>
        /// <param name="inputFilePath">
        /// Path to input file.
        /// </param>
        /// <param name="impersonateInput">
        /// Indicates whether of not input file should be open under this process user or impersonated user.
        /// </param>
        /// <param name="bufferSize">
        /// Size of file stream buffer.
        /// </param>
        /// <returns>
        /// Opened input file stream.
        /// </returns>
        FileStream OpenInputFile(string inputFilePath, bool impersonateInput, int bufferSize)
        {
            // This object will open input file.
            FileStream inputFileStream = null;

            // Impersonate credentials specified by user (if specified) while reading input file.
            WindowsImpersonationContext imp = null;
            bool currentThreadImpersonated = Token.IsImpersonated();
            if (impersonateInput && !currentThreadImpersonated) // impersonate only when not yet impersonated.
            {
                lock (this)
                {
                    // Identity must be set before run is called with impersonation requested.
                    imp = Identity.Impersonate();
                }
            }
            // The two flags give four cases: impersonate when asked and not yet impersonated,
            // revert to self when not asked but impersonated, and otherwise open under the current
            // identity.
            if (!impersonateInput && currentThreadImpersonated) // Restore to self if required.
            {
                // Impersonating the zero token reverts to the process identity, and Undo in the
                // finally block puts the thread's previous impersonation back.
                imp = WindowsIdentity.Impersonate(IntPtr.Zero);

            }
            // Impersonation lasts only while the file is opened; the returned stream keeps the
            // handle opened under that identity after Undo.
            try
            {
                // Open input stream.
                inputFileStream = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
            }
            finally
            {
                // Undo impersonation.
                if (imp != null)
                    imp.Undo();
            }
            return inputFileStream;
        }

        /// <summary>
        /// Opens output file using provided credentials.
        /// </summary>
        /// <param name="outputFilePath">
        /// Path to output file.
        /// </param>
        /// <param name="impersonateOutput">
        /// Indicates whether of not output file should be open under this process user or impersonated user.
        /// </param>
        /// <param name="bufferSize">
        /// Size of file stream buffer.
        /// </param>
        /// <returns>
        /// Opened output file stream.
        /// </returns>
        FileStream OpenOutputFile(string outputFilePath, bool impersonateOutput, int bufferSize)
        {
            // This object will open output file.
            FileStream outputFileStream = null;

            // Impersonate credentials specified by user (if specified) while writing output file.
            WindowsImpersonationContext imp2 = null;
            bool currentThreadImpersonated = Token.IsImpersonated();
            if (impersonateOutput && !currentThreadImpersonated)
            {
                lock (this)
                {
                    imp2 = Identity.Impersonate();
                }
            }
            if (!impersonateOutput && currentThreadImpersonated) // Restore to self if required.
            {
                imp2 = WindowsIdentity.Impersonate(IntPtr.Zero);

            }
            // FileMode.Create truncates an existing file, and FileShare.None keeps others from
            // opening it during the copy.
            try
            {
                // Open output stream.
                outputFileStream = new FileStream(
                    outputFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize
                    );
            }
            finally
            {
                if (imp2 != null)
                    imp2.Undo();
            }
            return outputFileStream;
        }

        /// <summary>
        /// Cancels copying.
        /// </summary>
        public void Cancel()
        {
            // Shares the lock with the copy loop so Cancel can be called from another thread.
            lock (this)
            {
                CancelFlag = true;
            }
        }

        /// <summary>
        /// Provides progress event.
        /// </summary>
        /// <param name="procent">
        /// Completed precents of total number of bytes to copy.
        /// </param>
        void OnProgress(int procent)
        {
            // Raise progress event.
            if (Progress != null)
                Progress(procent);
        }

    }
}
