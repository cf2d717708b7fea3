using System;
using System.IO;
using System.Text;
using System.Threading;

namespace HttpCommander
{
    /// <summary>
    /// Reads a redirected stream of a ProcessAsUser line by line on a thread of its own and hands each line to the
    /// callback, then null at the end of the stream.
    /// </summary>
    internal sealed class AsyncStreamReader
    {
        private readonly StreamReader reader;
        private readonly UserCallBack callback;
        private readonly ManualResetEvent endOfStream = new ManualResetEvent(false);

        internal AsyncStreamReader(ProcessAsUser process, Stream stream, UserCallBack callback, Encoding encoding)
        {
            // A byte order mark, if present, overrides the given encoding.
            reader = new StreamReader(stream, encoding, true, 1024);
            this.callback = callback;
        }

        internal void Start()
        {
            // Runs on a background thread, so a read blocked on an open pipe never keeps the
            // process alive.
            new Thread(ReadLines) { IsBackground = true }.Start();
        }

        private void ReadLines()
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    callback(line);
                // Null tells the callback the stream has ended. It is not sent when reading fails.
                callback(null);
            }
            catch (IOException)
            {
                // The pipe was closed with the process.
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                // Set in finally so WaitForEOS returns even when reading throws or the reader is
                // disposed.
                endOfStream.Set();
            }
        }

        /// <summary>Waits until the whole stream is read.</summary>
        internal void WaitForEOS()
        {
            endOfStream.WaitOne();
        }
    }
}
