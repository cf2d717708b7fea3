/*
 * Holds the settings for starting a process under another user's token, with string properties
 * reading null as empty. The object owns a private duplicate of the token handle: the Token setter
 * closes any earlier duplicate and duplicates the new value, and Dispose closes the current one.
 * The caller therefore keeps ownership of the handle it passes in and must close that handle
 * itself.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace HttpCommander
{
	internal class ProcessAsUserStartInfo : IDisposable
	{
		private string fileName;
		private string arguments;
		private bool redirectStandardInput;
		private bool redirectStandardOutput;
		private bool redirectStandardError;
		private bool createNoWindow;
		/// <summary>
		/// Owned duplicate of the assigned token; zero means no token is held.
		/// </summary>
		private IntPtr token = IntPtr.Zero;
		private Encoding standardOutputEncoding;
        private Encoding standardErrorEncoding;
        private string workingDirectory;

        public ProcessAsUserStartInfo()
		{
		}

		public ProcessAsUserStartInfo(string fileName, string arguments)
		{
			this.fileName = fileName;
			this.arguments = arguments;
		}

		public void Dispose()
		{
			// Zeroing the field after closing keeps a second Dispose call, or a later Token
			// assignment, from closing the same handle again.
			if (token != IntPtr.Zero)
			{
				NativeMethods.CloseHandle(token);
				token = IntPtr.Zero;
			}
		}

		public string FileName
		{
			get
			{
				return fileName == null ? string.Empty : fileName;
			}
			set
			{
				fileName = value;
			}
		}

		public string Arguments
		{
			get
			{
				return arguments == null ? string.Empty : arguments;
			}
			set
			{
				arguments = value;
			}
		}

		public bool RedirectStandardInput
		{
			get
			{
				return redirectStandardInput;
			}
			set
			{
				redirectStandardInput = value;
			}
		}

		public bool RedirectStandardOutput
		{
			get
			{
				return redirectStandardOutput;
			}
			set
			{
				redirectStandardOutput = value;
			}
		}

		public bool RedirectStandardError
		{
			get
			{
				return redirectStandardError;
			}
			set
			{
				redirectStandardError = value;
			}
		}

        public Encoding StandardErrorEncoding
        {
            get
            {
                return standardErrorEncoding;
            }
            set
            {
                standardErrorEncoding = value;
            }
        }

        public Encoding StandardOutputEncoding
        {
            get
            {
                return standardOutputEncoding;
            }
            set
            {
                standardOutputEncoding = value;
            }
        }

		public bool CreateNoWindow
		{
			get
			{
				return createNoWindow;
			}
			set
			{
				createNoWindow = value;
			}
		}

		public IntPtr Token
		{
			get
			{
				return token;
			}
			set
			{
				IntPtr userToken = value;
				// The old duplicate is released first, so assigning zero simply clears the token.
				if (token != IntPtr.Zero)
				{
					NativeMethods.CloseHandle(token);
					token = IntPtr.Zero;
				}

				if (userToken != IntPtr.Zero)
				{
					// Both wrappers are built with ownsHandle false, so neither closes the
					// caller's handle when it is finalized.
					SafeFileHandle tempUserTokenSafeHandle = new SafeFileHandle(IntPtr.Zero, false);
					SafeFileHandle userSafeHandle = new SafeFileHandle(userToken, false);

					if (!NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(),
						userSafeHandle,
						NativeMethods.GetCurrentProcess(),
						out tempUserTokenSafeHandle,
						0,
						false,
						2))
					{
						throw new Win32Exception();
					}

					// The raw handle is taken out and the wrapper marked invalid without closing
					// it, so the duplicate now belongs to this object alone.
					token = tempUserTokenSafeHandle.DangerousGetHandle();
					tempUserTokenSafeHandle.SetHandleAsInvalid();
				}
			}
        }

        /// <summary>
        /// Working directory for the process.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                return this.workingDirectory == null ? string.Empty : this.workingDirectory;
            }
            set
            {
                this.workingDirectory = value;
            }
        }
    }
}
