using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Threading;

namespace HttpCommander
{
	/// <summary>
	/// Class for logging website current request parameters to 'debug.log' file. Can be used from Application_BeginRequest, Application_EndRequest events of Global.asax.
	/// </summary>
	public class DebugLog
	{
        /// <summary>
        /// Path to the log file, in application root folder.
        /// </summary>
		public static string LogFilePath
		{
			get
			{
				return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "debug.log");
			}
		}

		/// <summary>
		/// Logs current http request to 'debug.log' file.
		/// </summary>
		/// <example>
		/// You have to call this method from BeginRequest event:
		/// 
		/// void Application_BeginRequest(object sender, EventArgs e)
		/// {
		/// 	DebugLog.LogRequest((HttpApplication)sender);
		/// }
		/// </example>
		/// <param name="application">HTTP application object. It can be easily obtained from sender parameter of any Application_* event (sender object is HttpApplication).</param>
		public static void LogRequest(HttpApplication application)
		{			
			if (application == null)
				return;

			try
			{
				StringBuilder sb = new StringBuilder();

				sb.AppendFormat("{0}: ", DateTime.Now);

				//HttpContext.CurrentNotification is not supported under Cassini (ASP.NET development web server)
                if (application.Context != null)
                {
                    try
                    {
                        // Padded to 29 characters so the columns line up; post-notifications get a
                        // "Post" prefix, e.g. "PostAuthenticateRequest".
                        sb.AppendFormat("Event: {0,-29} ", (application.Context.IsPostNotification ? "Post" : "") + application.Context.CurrentNotification.ToString());
                    }
                    catch (PlatformNotSupportedException)
                    {
                        //Under Cassini, use this method, but you can get only the event names: http://msdn.microsoft.com/en-us/library/ms178473.aspx.
                        //Here we get up to 3 methods: calling method and 2 its parents
                        sb.AppendFormat("Method: {0,-55}, ", PrintCallStackMethod(1));
                    }
                }

				if (application.Request != null)
				{
					sb.AppendFormat("Method: {0,-4}, ", application.Request.HttpMethod);
					sb.AppendFormat("Path: {0}, ", application.Request.Path);

					// Path equals FilePath plus any extra path info, so FilePath is logged only
					// when that extra part exists.
					if (application.Request.Path != application.Request.FilePath)
					{
						//For more information see http://stackoverflow.com/questions/2608509/difference-between-request-path-and-request-filepath
						sb.AppendFormat("FilePath: {0}, ", application.Request.FilePath);
					}
				}

				if (application.Context == null)
					sb.Append("context = null, ");
				else if (application.Context.User == null)
					sb.Append("context.User = null, ");
				else if (application.Context.User.Identity == null)
					sb.Append("context.User.Identity = null, ");				
				else
				{
					string authenticationType = null;
					try //Accessing AuthenticationType under IIS can raise "Error HRESULT E_FAIL has been returned from a call to a COM component."
					{
						authenticationType = application.Context.User.Identity.AuthenticationType.ToString();
					}
					catch
					{
						// A null auth type is formatted as an empty string.
						authenticationType = null;
					}

					sb.AppendFormat("authenticated: {0}, user name: {1}, auth type: {2}, class: {3}, ", application.Context.User.Identity.IsAuthenticated, application.Context.User.Identity.Name, authenticationType, application.Context.User.Identity.GetType().Name);
				}

				// This is the Windows account the worker thread runs as, which can differ from the
				// request user logged above.
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				sb.AppendFormat("Thread identity: {0}, ", identity.Name);

				if (application.Response != null)
				{
					sb.AppendFormat("status code: {0}, ", application.Response.StatusCode);
				}

				// Each entry ends with one line break, so the log holds one request per line.
				sb.AppendLine();

				CommitToLogFile(sb.ToString());
			}
			catch (Exception)
			{
				//We don't need to break application flow
			}
		}

		/// <summary>
		/// Unlike LogRequest, this has no catch, so a failure while building or writing the line
		/// reaches the caller.
		/// </summary>
		public static void LogHanderProcessing(HttpContext context)
		{
			StringBuilder sb = new StringBuilder();
			WindowsIdentity identity = WindowsIdentity.GetCurrent();

			sb.AppendFormat("{0}: ", DateTime.Now);

			if (context != null && context.Request != null)
			{
				sb.AppendFormat("Path: {0}, ", context.Request.Path);
			}

            //Here we get up to 3 methods: calling method and 2 its parents
            sb.AppendFormat("Method: {0}, ", PrintCallStackMethod(1));

			sb.AppendFormat("Thread identity: {0} ", identity.Name);
			sb.AppendLine();

			CommitToLogFile(sb.ToString());			
		}

        private static string PrintCallStackMethod(int ind)
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame[] frames = stackTrace.GetFrames();
            // Frame 0 is this method and frame 1 its caller, so ind 1 reads index 2: the method
            // that called LogRequest or LogHanderProcessing.
            StackFrame frame = frames[ind + 1];
            string methodName = frame.GetMethod().DeclaringType.FullName + "." + frame.GetMethod().Name + "()";
            return methodName;
        }

        /// <summary>
        /// Writes text to log file. It locks other processes/threads to write to file because only one process/thread can acquire exclusive write lock to file. Be careful.
        /// </summary>
        /// <param name="text"></param>
        public static void CommitToLogFile(string text)
		{
            FileStream fs = null;
            // Retries every 10 ms until the file opens. IOException covers another thread or
            // process holding the file; other exceptions leave the loop.
            while (fs == null)
            {
                try
                {
                    // FileShare.Read lets readers open the log during a write but keeps out a
                    // second writer.
                    fs = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch (IOException)
                {
                    Thread.Sleep(10);
                    fs = null;
                }
            }

            // Closing the writer also closes fs, which frees the file for the next waiting writer.
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(text);
            sw.Flush();
            sw.Close();			
		}

		/// <summary>
		/// FileMode.Create truncates an existing log or creates a new one.
		/// </summary>
		public static void OnApplicationStart()
		{
			//Clear the log file
			using(FileStream fs = new FileStream(LogFilePath, FileMode.Create))
			{
			}
		}
	}
}
