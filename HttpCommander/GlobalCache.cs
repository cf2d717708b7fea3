/*
 * Holds per-user state in GlobalCacheItem objects inside a process-wide singleton with two maps:
 * one keyed by session id, and one keyed by user name ignoring case. GetCacheItem looks up by
 * session when one is given, creating the item and filling in its user name on demand, and
 * otherwise looks up by user name. Every 10 minutes a timer evicts user-map entries idle for
 * longer than 10 minutes, sending email notifications for them first and keeping any with
 * non-empty processed-files collections. Session-map entries leave only through OnSessionEnd, and
 * every map access happens under syncRoot.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace HttpCommander
{
	public class GlobalCacheItem
	{
		private const int lifeInterval = 1000 * 60 * 10; // 10 mins
		/// <summary>
		/// Kept as uint so the subtraction in IsExpired wraps correctly. With last = 2147483647 and
		/// TickCount rolled over to int.MinValue, now is 2147483648 and the age is 1 ms.
		/// </summary>
		private uint lastUseTick;

		public string UserName = null;
		public IFolderManager FoldersManager = null;
		public IAccountManager AccountManager = null;
		public List<Folder> AssignedFolders = null;
		public List<string> GroupNames = null;
		public LocalizationManager LocalizationManager = null;
		public string Language = null;
		public string LogonURL = null;
		public string HomeFolder = null;
		public string MatchedGroup = null;
		/// <summary>
		/// CleanOld keeps the item while any of these collections has a nonzero Count.
		/// </summary>
		public Dictionary<string, UserProcessedFilesDict> EmailsWithProcessedFiles = new Dictionary<string, UserProcessedFilesDict>(StringComparer.OrdinalIgnoreCase);
		public PropertyManager PropertyManager = null;
		public string GoogleAuthSubSessionToken = null;
		public string DropboxOAuthToken = null;
		public string DropboxOAuthTokenSecret = null;		
		public string DownloadList = null;
		public string DownloadListPlain = null;
		public Configuation UserConfig = null;
		public string AndroidBasicAuth = null;
		public SkyDriveUserConnectionInfo SkyDriveUserInfo = null;

		/// <summary>
		/// Looked up anew on each get; null when no user name is set.
		/// </summary>
		public IUserIdentity UserIdentity
		{
			get { return string.IsNullOrEmpty(UserName) ? null : AccountUtils.GetUserIdentity(UserName); }
		}

		public GlobalCacheItem()
		{
			UpdateLastUsed();
		}

		public void UpdateLastUsed()
		{
			this.lastUseTick = (uint)Environment.TickCount;
		}

		public bool IsExpired()
		{
			uint tickNow = (uint)Environment.TickCount;
			return tickNow - lastUseTick > lifeInterval;
		}
	}

	public class GlobalCache
	{
		#region Singleton implementation

		public static GlobalCache Instance
		{
			get
			{
				return instance;
			}
		}

		#pragma warning disable 0414
		static readonly GlobalCache instance = new GlobalCache();
		#pragma warning restore 0414
	
		#endregion

		private const int cleanInterval = 10 * 60; // 10 mins
		private readonly System.Timers.Timer aTimer;		
		private Dictionary<string, GlobalCacheItem> sessionCache = new Dictionary<string, GlobalCacheItem>();
		private Dictionary<string, GlobalCacheItem> userCache = new Dictionary<string, GlobalCacheItem>(StringComparer.OrdinalIgnoreCase);
		private object syncRoot = new object();

		private GlobalCache()
		{
			this.aTimer = new System.Timers.Timer();
			this.aTimer.Elapsed += new ElapsedEventHandler(OnCleanOld);
			this.aTimer.Interval = cleanInterval * 1000;
			this.aTimer.AutoReset = true;
			this.aTimer.Enabled = true;
		}

		~GlobalCache()
		{
			this.aTimer.Stop();
		}		
			
		/// <summary>
		/// These overloads pass the current request's session; when that is null, the by-name path
		/// is taken.
		/// </summary>
		public GlobalCacheItem GetCacheItem()
		{
			return GetCacheItem(HttpContext.Current.Session, (string)null);
		}

		public GlobalCacheItem GetCacheItem(HttpSessionState session)
		{
			return GetCacheItem(session, (string)null);
		}

		public GlobalCacheItem GetCacheItem(string userName)
		{
			return GetCacheItem(HttpContext.Current.Session, userName);
		}
	
		/// <summary>
		/// A new session item also enters userCache, but only when no entry for that name exists,
		/// so a user's first session shares its object with the user map. A name filled in later on
		/// an existing session item is not added there.
		/// </summary>
		public GlobalCacheItem GetCacheItem(string sessionId, string userNamePar)
		{
			GlobalCacheItem item;
			lock (syncRoot)
			{
				if (!string.IsNullOrEmpty(sessionId))
				{
					if (sessionCache.ContainsKey(sessionId))
					{
						item = sessionCache[sessionId];
						if (String.IsNullOrEmpty(item.UserName))
							item.UserName = Utils.GetUserNameNoCache();
						item.UpdateLastUsed();
						return item;
					}
					else
					{
						item = new GlobalCacheItem();
						item.UserName = Utils.GetUserNameNoCache();
						sessionCache[sessionId] = item;
						if (!String.IsNullOrEmpty(item.UserName) && !userCache.ContainsKey(item.UserName))
						{
							userCache[item.UserName] = item;
						}
						return item;
					}
				}
				else
				{
					// An explicit name wins over the current user; with neither, null is returned.
					string userName = string.IsNullOrEmpty(userNamePar) ? Utils.GetUserNameNoCache() : userNamePar;
					if (string.IsNullOrEmpty(userName)) return null;
					
					if (userCache.ContainsKey(userName))
					{
						item = userCache[userName];
						item.UpdateLastUsed();
						return item;
					}
					else
					{
						item = new GlobalCacheItem();
						item.UserName = userName;
						userCache[userName] = item;
						return item;
					}
				}
			}
		}
	
		
		public GlobalCacheItem GetCacheItem(HttpSessionState session, string userNamePar)
		{			
			lock (syncRoot)
			{
				if (session != null)
				{
					string sessionId = session.SessionID;
					GlobalCacheItem item;
					if (sessionCache.ContainsKey(sessionId))
					{
						item = sessionCache[sessionId];
						if (String.IsNullOrEmpty(item.UserName))
							item.UserName = Utils.GetUserNameNoCache();
						item.UpdateLastUsed();
						return item;
					}
					else
					{
						item = new GlobalCacheItem();
						item.UserName = Utils.GetUserNameNoCache();
						sessionCache[sessionId] = item;
						if (!String.IsNullOrEmpty(item.UserName) && !userCache.ContainsKey(item.UserName))
						{
							userCache[item.UserName] = item;
						}
						return item;
					}
				}
				else
				{
					string userName = string.IsNullOrEmpty(userNamePar) ? Utils.GetUserNameNoCache() : userNamePar;
					if (string.IsNullOrEmpty(userName)) return null;
					
					if (userCache.ContainsKey(userName))
					{
						GlobalCacheItem userItem = userCache[userName];
						userItem.UpdateLastUsed();
						return userItem;
					}
					else
					{
						GlobalCacheItem userItem = new GlobalCacheItem();
						userItem.UserName = userName;
						userCache[userName] = userItem;
						return userItem;
					}
				}
			}
		}
		
		public void OnSessionEnd(HttpSessionState session)
		{
			if (session == null) return;
			string sessionId = session.SessionID;
			if (string.IsNullOrEmpty(sessionId)) return;
			lock (syncRoot)
			{
				sessionCache.Remove(sessionId);
			}
		}
		
		/// <summary>
		/// Timer callback that runs on a pool thread, so it goes through the singleton and its
		/// lock.
		/// </summary>
		private static void OnCleanOld(Object source, ElapsedEventArgs e)
		{
			Instance.CleanOld();
		}

		private void CleanOld()
		{
			// Expired names are collected under the lock, emailed outside it so slow sends do not
			// block lookups, then removed under the lock again.
			List<string> removeList = new List<string>();
			lock (syncRoot)
			{
				foreach (var item in userCache)
				{
					if (item.Value.IsExpired()) removeList.Add(item.Key);
				}
			}
			// Send Emails
			try
			{
				foreach (string userName in removeList)
				{
					// An exception from any send ends the remaining sends of this pass; the names
					// still go on to the removal step.
					EmailNotifs.Send(AccountUtils.GetUserIdentity(userName));
				}
			}
			catch { }
			
			lock (syncRoot)
			{
				string userName;
				foreach (var userNameString in removeList)
				{
					userName = userNameString;
					// A name is dropped only if it is still present and every processed-files
					// collection is empty. Others stay and are checked again on the next tick.
					if (userCache.ContainsKey(userName) && userCache[userName].EmailsWithProcessedFiles.Values.All(files => files.Count == 0)) userCache.Remove(userName);
				}
			}
		}
	}
}
