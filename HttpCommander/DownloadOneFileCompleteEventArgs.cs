/*
 * Carries the details of a finished single-file download to event handlers: the file path, plus an
 * optional version and an optional anonymous link. The three shorter constructors forward to the
 * full one and pass null for whatever they omit, and the properties can only be set there.
 */
using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;

namespace HttpCommander
{
	public sealed class DownloadOneFileCompleteEventArgs : EventArgs
	{
		public DownloadOneFileCompleteEventArgs(String filePath)
			:this(filePath, null, null)
		{
		}
		
		public DownloadOneFileCompleteEventArgs(String filePath, AnonymousLink link)
			:this(filePath, null, link)
		{}

		public DownloadOneFileCompleteEventArgs(String filePath, String version)
			: this(filePath, version, null)
		{ }
		public DownloadOneFileCompleteEventArgs(String filePath, String version, AnonymousLink link)
		{
			this.FilePath = filePath;
			this.Version = version;
			this.AnonymLink = link;
		}
		
		public String FilePath { get; private set; }
		public String Version { get; private set; }
		public AnonymousLink AnonymLink { get; private set; }
    }
}
