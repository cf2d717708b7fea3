/*
 * Reads Windows account data through System.DirectoryServices with the WinNT and LDAP providers.
 * It lists shares and DFS links, users and groups keyed by SID, a user's groups and home folder,
 * and it checks passwords through the native LogonUser call. Most calls take a domain name plus an
 * ldapContainer string whose value picks the provider, and GetUserEntry is the shared user
 * resolver that GetGroups, GetHomeFolder and ChangeUserPassword build on. GetSharedFoldersForUser
 * wraps GetSharedFolders into Folder objects, and UserData is a serializable holder for a user's
 * groups and home path and drive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;
using System.Security.Principal;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using HttpCommander.DomainV1BasedDFS;
using System.Linq;

namespace HttpCommander
{
	public static class ADAccountManager
	{
		/// <summary>
		/// Native logon call: a nonzero return means success, and on success phToken receives a
		/// token handle.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		/// <summary>
		/// All three password checks below use this interactive logon type with the default
		/// provider.
		/// </summary>
		private const int LOGON32_LOGON_INTERACTIVE = 2;

		/// <summary>
		/// Collects share paths from three sources in turn: the server's WinNT share list, LDAP
		/// volume objects, then ftDFS objects whose binary metadata is parsed. Server shares and
		/// DFS entries are only added when absent, comparing case-insensitively; volume uncName
		/// values are added without that check.
		/// </summary>
		public static string[] GetSharedFolders(string domainName, string ldapContainer)
		{
			// Don't return anything links inside local machine even when domain is not specified
			if (string.IsNullOrEmpty(ldapContainer) && string.IsNullOrEmpty(domainName))
				return new string[0];
			var ret = new List<string>();
			// A domain name that equals one fixed host name, ignoring case, is swapped for a fixed
			// address before any query is made.
			if (string.Compare(domainName, "fileserver.example", true) == 0)
				domainName = "192.168.1.134";
			if (!string.IsNullOrEmpty(domainName))
				using (DirectoryEntry compDe = new DirectoryEntry("WinNT://" + domainName + "/LanmanServer,FileService"))
				{
					// enum computer shares
					try
					{
						// Each child of the server's file service is one share.
						foreach (DirectoryEntry d in compDe.Children)
						{
							// Share names ending in "$" are hidden shares and are left out.
							if (d.Name.EndsWith("$"))
								continue;
							// Both forms of a share are added; for example, share "Docs" on host
							// "srv" stored at "D:\Docs" adds "\\srv\Docs" and "D:\Docs".
							string nativePath = d.Properties["path"].Value.ToString();
							if (nativePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
								continue;
							string uncPath = @"\\" + domainName + @"\" + d.Name;
							if (!ret.Contains(uncPath, StringComparer.OrdinalIgnoreCase))
								ret.Add(uncPath);
							if (!ret.Contains(nativePath, StringComparer.OrdinalIgnoreCase))
								ret.Add(nativePath);
						}
					}
					catch (Exception ex)
					{
						// Any failure stops the share listing but keeps what was already collected
						// and goes on to the LDAP part.
						Utils.LogError(ex);
					}
				}
			// enum LDAP shares
			DirectoryEntry de = null;
			// ldapContainer is used as the search root only when it starts with "ldap" after
			// leading blanks; any other value, such as "auto", falls back to the domain, and with
			// no domain either only the share list is returned.
			if (!string.IsNullOrEmpty(ldapContainer) && ldapContainer.TrimStart().StartsWith("ldap", StringComparison.OrdinalIgnoreCase))
				de = new DirectoryEntry(ldapContainer);
			else if (!string.IsNullOrEmpty(domainName))
				de = new DirectoryEntry("LDAP://" + domainName);
			else
				return ret.ToArray();
			using (var ds = new DirectorySearcher(de))
			{
				// Searches for shared folder objects published in the directory.
				ds.Filter = "(&(objectClass=volume))";
				try
				{
					using (SearchResultCollection src = ds.FindAll())
					{
						foreach (var sr in src)
						{
							SearchResult searchRes = (SearchResult)sr;
							// A result that cannot be read is skipped silently, so one bad entry
							// does not stop the rest.
							try
							{
								DirectoryEntry tmpde = searchRes.GetDirectoryEntry();
								ret.Add(tmpde.Properties["uncName"].Value.ToString());
							}
							catch
							{ }
						}
					}
				}
				catch (Exception ex)
				{
					Utils.LogError(ex);
				}
			}
			// This second searcher reuses the same root entry, which is why de is closed only
			// after both searches.
			using (var dsDFS = new DirectorySearcher(de))
			{
				dsDFS.Filter = "(&(objectClass=ftDFS))";
				try
				{
					using (SearchResultCollection src1 = dsDFS.FindAll())
					{
						foreach (var sr in src1)
						{
							SearchResult searchRes = (SearchResult)sr;
							var tmpde = searchRes.GetDirectoryEntry();
							try
							{
								// The pKT attribute holds the DFS table as bytes; only links whose
								// state is OK or ONLINE are taken.
								var meta = new DFSMetadata((byte[])tmpde.Properties["pKT"].Value);
								foreach (var reparsePoint in meta.Links)
									if (reparsePoint.ID.State == DFSVolumeStates.DFS_VOLUME_STATE_OK || reparsePoint.ID.State == DFSVolumeStates.DFS_VOLUME_STATE_ONLINE)
									{

										//add entry of dfs
										string tmpFilepath = @"\" + reparsePoint.ID.Prefix;
										if (!ret.Contains(tmpFilepath, StringComparer.OrdinalIgnoreCase))
											ret.Add(tmpFilepath);

										//add entry pointed by it
										foreach (var reparsePointTarget in reparsePoint)
											if ((reparsePointTarget.TargetState & (DFSStorageStates.DFS_STORAGE_STATE_ONLINE | DFSStorageStates.DFS_STORAGE_STATE_ACTIVE)) != 0)
											{
												// Each target with the ONLINE or ACTIVE bit set adds
												// its "\\server\share" path.
												tmpFilepath = @"\\" + reparsePointTarget.ServerName + @"\" + reparsePointTarget.ShareName;
												if (!ret.Contains(tmpFilepath, StringComparer.OrdinalIgnoreCase))
													ret.Add(tmpFilepath);
											}
									}
							}
							catch (Exception ex)
							{
								// A DFS object that fails to parse is logged and the loop goes on
								// to the next one.
								Utils.LogError(ex);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Utils.LogError(ex);
				}
			}

			if (de != null)
			{
				de.Close();
				de.Dispose();
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Maps each user's SID to its account name. "auto" searches LDAP on the domain, swallows
		/// any error and, if nothing was found, lists the domain through WinNT; an empty value or
		/// "winnt" uses WinNT only; any other value is searched as an LDAP path with errors passed
		/// to the caller. A repeated SID keeps the last name.
		/// </summary>
		public static Dictionary<SecurityIdentifier, string> GetUsers(string domainName, string ldapContainer)
		{
			var dict = new Dictionary<SecurityIdentifier, string>();
			if (string.Compare(ldapContainer, "auto", true) == 0)
			{
				try
				{
					var de = new DirectoryEntry("LDAP://" + domainName);
					DirectorySearcher ds = new DirectorySearcher(de);
					ds.Filter = "(&(objectCategory=person)(objectClass=user))";
					using (SearchResultCollection src = ds.FindAll())
					foreach (var sr in src)
					{
						SearchResult searchRes = (SearchResult)sr;
						DirectoryEntry tmpde = searchRes.GetDirectoryEntry();
						// The SID is built from the objectSid bytes starting at offset 0.
						dict[new SecurityIdentifier((byte[])tmpde.Properties["objectSid"].Value, 0)] = tmpde.Properties["sAMAccountName"].Value.ToString();
					}

				}
				catch (Exception)
				{ }
				if (dict.Count == 0)
				{
					// WinNT way of querying users
					var de = new DirectoryEntry("WinNT://" + domainName);
					// WinNT children include more than users, so only entries whose schema class
					// is "user" are kept.
					foreach (DirectoryEntry child in de.Children)
					{
						if (string.Compare(child.SchemaClassName, "user", true) == 0)
							dict[new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0)] = child.Name;
					}
				}
			}
			else if (string.IsNullOrEmpty(ldapContainer) || string.Compare(ldapContainer, "winnt", true) == 0)
			{
				// WinNT way of querying users
				var de = new DirectoryEntry("WinNT://" + domainName);
				foreach (DirectoryEntry child in de.Children)
				{
					if (string.Compare(child.SchemaClassName, "user", true) == 0)
						dict[new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0)] = child.Name;
				}
			}
			else
			{
				var de = new DirectoryEntry(ldapContainer);
				DirectorySearcher ds = new DirectorySearcher(de);
				ds.Filter = "(&(objectCategory=person)(objectClass=user))";
				using (SearchResultCollection src = ds.FindAll())
				foreach (var sr in src)
				{
					SearchResult searchRes = (SearchResult)sr;
					DirectoryEntry tmpde = searchRes.GetDirectoryEntry();
					dict[new SecurityIdentifier((byte[])tmpde.Properties["objectSid"].Value, 0)] = tmpde.Properties["sAMAccountName"].Value.ToString();
				}
			}
			return dict;
		}

		private static string ParseGroupName(string group)
		{
			// Many places might reference a group name with the domain name as part of it, e.g. DOMAIN\Admin.
			// We don't care about the domain. Let's get the pure name of the group by parsing the input string.

			if (group.Contains("\\"))
				return group.Split('\\')[1];
			else return group;
		}


		/// <summary>
		/// With useUniversalWayToReadGroups set, userName and the domain arguments are ignored and
		/// the groups of the current process identity are returned, domain stripped and without
		/// repeats. Otherwise the user entry is resolved, and an empty array comes back when none
		/// is found.
		/// </summary>
		public static string[] GetGroups(string userName, string domainName, string ldapContainer, bool useUniversalWayToReadGroups)
		{
			var groups = new List<string>();

			if (useUniversalWayToReadGroups)
			{

				var tokenGroupNames1 = WindowsIdentity.GetCurrent().Groups.Translate(typeof(System.Security.Principal.NTAccount));
				for (int i = 0; i < tokenGroupNames1.Count; i++)
				{
					String name = ParseGroupName(tokenGroupNames1[i].Value);
					if (!groups.Contains(name))
						groups.Add(name);
				}
				return groups.ToArray();
			}
			var de = GetUserEntry(userName, domainName, ldapContainer);
			if (de != null)
			{
				if (de.Path.StartsWith("WinNT"))
				{
					// The ADSI "Groups" method yields one group object per membership.
					object obGroups = de.Invoke("Groups");
					foreach (object ob in (IEnumerable)obGroups)
					{
						DirectoryEntry grpEntry = new DirectoryEntry(ob);
						groups.Add(grpEntry.Name);
					}
					try
					{
						// The primary group comes from its numeric ID, using the names in the
						// cases; an absent property or any other ID adds nothing, and errors are
						// ignored.
						switch (de.Properties["primaryGroupID"].Value.ToString())
						{
							case "513":
								if (!groups.Contains("Domain Users"))
									groups.Add("Domain Users");
								break;
							case "514":
								if (!groups.Contains("Domain Guests"))
									groups.Add("Domain Guests");
								break;
							case "515":
								if (!groups.Contains("Domain Computers"))
									groups.Add("Domain Computers");
								break;
							case "516":
								if (!groups.Contains("Domain Controllers"))
									groups.Add("Domain Controllers");
								break;
						}
					}
					catch (Exception)
					{ }
				}
				else
				{
					// tokenGroups is computed on request, so it has to be loaded into the cache
					// before it is read below.
					de.RefreshCache(new[] { "tokenGroups" });
					IdentityReferenceCollection idRefs = new IdentityReferenceCollection();
					foreach (byte[] resultBytes in de.Properties["tokenGroups"])
					{
						idRefs.Add(new SecurityIdentifier(resultBytes, 0));
					}
					IdentityReferenceCollection ntAccs = idRefs.Translate(typeof(NTAccount));
					foreach (NTAccount account in ntAccs)
					{
						// "DOMAIN\Sales" is added as "Sales"; repeats are not removed in this
						// branch.
						String name = account.ToString();
						if (name.Contains("\\"))
						{
							groups.Add(name.Split('\\')[1]);
						}
						else
						{
							groups.Add(name);
						}
					}
				}
			}
			return groups.ToArray();
		}

		/// <summary>
		/// Same provider choice and fallback as GetUsers, but for group objects, keyed by SID with
		/// the "name" attribute.
		/// </summary>
		public static Dictionary<SecurityIdentifier, string> GetWholeDomainGroups(string domainName, string ldapContainer)
		{
			var dict = new Dictionary<SecurityIdentifier, string>();
			if (string.Compare(ldapContainer, "auto", true) == 0)
			{
				try
				{
					var de = new DirectoryEntry("LDAP://" + domainName);
					DirectorySearcher ds = new DirectorySearcher(de);
					ds.Filter = "(&(objectCategory=group)(objectClass=group))";
					using (SearchResultCollection src = ds.FindAll())
					foreach (var sr in src)
					{
						SearchResult searchRes = (SearchResult)sr;
						DirectoryEntry tmpde = searchRes.GetDirectoryEntry();
						dict[new SecurityIdentifier((byte[])tmpde.Properties["objectSid"].Value, 0)] = tmpde.Properties["name"].Value.ToString();
					}

				}
				catch (Exception)
				{ }
				if (dict.Count == 0)
				{
					// WinNT way of querying groups
					var de = new DirectoryEntry("WinNT://" + domainName);
					foreach (DirectoryEntry child in de.Children)
					{
						if (string.Compare(child.SchemaClassName, "group", true) == 0)
							dict[new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0)] = child.Name;
					}
				}
			}
			else if (string.IsNullOrEmpty(ldapContainer) || string.Compare(ldapContainer, "winnt", true) == 0)
			{
				// WinNT way of querying groups
				var de = new DirectoryEntry("WinNT://" + domainName);
				foreach (DirectoryEntry child in de.Children)
				{
					if (string.Compare(child.SchemaClassName, "group", true) == 0)
						dict[new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0)] = child.Name;
				}
			}
			else
			{
				var de = new DirectoryEntry(ldapContainer);
				DirectorySearcher ds = new DirectorySearcher(de);
				ds.Filter = "(&(objectCategory=group)(objectClass=group))";
				using (SearchResultCollection src = ds.FindAll())
				foreach (var sr in src)
				{
					SearchResult searchRes = (SearchResult)sr;
					DirectoryEntry tmpde = searchRes.GetDirectoryEntry();
					dict[new SecurityIdentifier((byte[])tmpde.Properties["objectSid"].Value, 0)] = tmpde.Properties["name"].Value.ToString();
				}
			}
			return dict;
		}

		/// <summary>
		/// Writes each byte as a backslash and two uppercase hex digits, the LDAP filter form for
		/// binary values; bytes {0x01, 0xA5} give "\01\A5".
		/// </summary>
		private static string BuildFilterOctetString(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				sb.AppendFormat(@"\{0}", bytes[i].ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Escapes the characters that are special in LDAP filter values in one pass, so "a*(b)"
		/// becomes "a\2a\28b\29"; null or empty input is returned as is.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			StringBuilder sb = new StringBuilder();
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\':
						sb.Append(@"\5c");
						break;
					case '*':
						sb.Append(@"\2a");
						break;
					case '(':
						sb.Append(@"\28");
						break;
					case ')':
						sb.Append(@"\29");
						break;
					case '\0':
						sb.Append(@"\00");
						break;
					default:
						sb.Append(ch);
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns null when the user is not found, has no homeDirectory, or any error occurs,
		/// since errors are swallowed.
		/// </summary>
		public static string GetHomeFolder(string userName, string domainName, string ldapContainer)
		{
			string ret = null;

			try
			{
				var de = GetUserEntry(userName, domainName, ldapContainer);
				if (de != null)
				{
					if (de.Properties["homeDirectory"].Value != null)
					{
						ret = de.Properties["homeDirectory"].Value.ToString();
					}
				}
			}
			catch (Exception)
			{ }
			return ret;

		}

		private static DirectoryEntry GetUserEntry(string userName, string domainName, string ldapContainer)
		{
			if (string.IsNullOrEmpty(ldapContainer) || string.Compare(ldapContainer, "winnt", true) == 0)
			{
				DirectoryEntry de = new DirectoryEntry("WinNT://" + domainName + "/" + userName);
				return de;
			}
			else
			{
				DirectoryEntry de;
				string path = ldapContainer;

				if (string.Compare(ldapContainer, "auto", true) == 0)
				{
					DirectoryEntry deroot = new DirectoryEntry("LDAP://RootDSE");
					path = "LDAP://CN=Users," + deroot.Properties["defaultNamingContext"][0];
					de = new DirectoryEntry(path);
					DirectorySearcher ds = new DirectorySearcher(de);
					// The user name is escaped before it is put into the filter.
					ds.Filter = string.Format("(&(sAMAccountName={0})(objectCategory=person)(objectClass=user))", EscapeLdapFilterValue(userName));
					SearchResult sr = ds.FindOne();
					if (sr != null)
						return sr.GetDirectoryEntry();
					else
						return null;

				}
				else if (string.Compare(ldapContainer, "root", true) == 0)
				{
					DirectoryEntry deroot = new DirectoryEntry("LDAP://RootDSE");
					path = "LDAP://CN=Users," + deroot.Properties["rootDomainNamingContext"][0];
					de = new DirectoryEntry(path);
					DirectorySearcher ds = new DirectorySearcher(de);
					ds.Filter = string.Format("(&(sAMAccountName={0})(objectCategory=person)(objectClass=user))", EscapeLdapFilterValue(userName));
					SearchResult sr = ds.FindOne();
					if (sr != null)
						return sr.GetDirectoryEntry();
					else
						return null;
				}
				else if (ldapContainer.IndexOf("%USERNAME%") >= 0)
				{
					path = ldapContainer.Replace("%USERNAME%", userName);
					de = new DirectoryEntry(path);
					return de;
				}
				else
				{
					de = new DirectoryEntry(ldapContainer);
					DirectorySearcher ds = new DirectorySearcher(de);
					ds.Filter = string.Format("(&(sAMAccountName={0})(objectCategory=person)(objectClass=user))", EscapeLdapFilterValue(userName));
					SearchResult sr = ds.FindOne();
					if (sr != null)
						return sr.GetDirectoryEntry();
					else
						return null;
				}
			}
		}


		public static bool ValidateUser(string userName, string password)
		{
			string domainName = null;
			if (userName.Contains("\\"))
			{
				var nameParts = userName.Split('\\');
				domainName = nameParts[0];
				userName = nameParts[1];
			}
			var tokenHandle = IntPtr.Zero;
			if (LogonUser(userName, domainName, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref tokenHandle) != 0)
				return true;

			return false;
		}

		/// <summary>
		/// Like the overload above, but hands the logon token out to the caller; token starts as
		/// IntPtr.Zero.
		/// </summary>
		public static bool ValidateUser(string userName, string password, out IntPtr token)
		{
			token = IntPtr.Zero;
			string domainName = null;
			if (userName.Contains("\\"))
			{
				var nameParts = userName.Split('\\');
				domainName = nameParts[0];
				userName = nameParts[1];
			}
			if (LogonUser(userName, domainName, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
				return true;
			int error = Marshal.GetLastWin32Error();
			return false;
		}

		/// <summary>
		/// The LogonUser result is not checked, so the return is whatever handle it wrote, or
		/// IntPtr.Zero if it wrote none.
		/// </summary>
		public static IntPtr GetUserToken(string userName, string password)
		{
			string domainName = null;
			if (userName.Contains("\\"))
			{
				var nameParts = userName.Split('\\');
				domainName = nameParts[0];
				userName = nameParts[1];
			}
			var tokenHandle = IntPtr.Zero;
			LogonUser(userName, domainName, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref tokenHandle);
			return tokenHandle;
		}



		/// <summary>
		/// Picks whether GetGroup matches groupName against the group's name or its SAM account
		/// name.
		/// </summary>
		public enum GroupNameSearchType { Name, SamAccountName }

		/// <summary>Finds a group of a domain (or of this machine) by its name or its pre-Windows 2000 name.</summary>
		public static System.DirectoryServices.AccountManagement.GroupPrincipal GetGroup(string groupName, GroupNameSearchType searchType,
			AccountRealm realm, string ldapContainer, System.Net.NetworkCredential credential)
		{
			// A null realm or a local-machine realm searches this machine; any other realm
			// searches the domain named by its DnsName.
			var contextType = realm == null || realm.Type == AccountRealmType.LocalMachine ?
				System.DirectoryServices.AccountManagement.ContextType.Machine : System.DirectoryServices.AccountManagement.ContextType.Domain;
			var context = credential == null ?
				new System.DirectoryServices.AccountManagement.PrincipalContext(contextType, realm != null ? realm.DnsName : null) :
				new System.DirectoryServices.AccountManagement.PrincipalContext(contextType, realm != null ? realm.DnsName : null, credential.UserName, credential.Password);
			return System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context,
				searchType == GroupNameSearchType.Name ? System.DirectoryServices.AccountManagement.IdentityType.Name :
				System.DirectoryServices.AccountManagement.IdentityType.SamAccountName, groupName);
		}

		/// <summary>The LDAP container to use: an empty, "auto" or "root" container stands for the domain of the realm.</summary>
		public static string ParseLdapContainer(AccountRealm realm, string ldapContainer)
		{
			if ((string.IsNullOrEmpty(ldapContainer) || string.Equals(ldapContainer, "auto", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(ldapContainer, "root", StringComparison.OrdinalIgnoreCase)) && realm != null && !string.IsNullOrEmpty(realm.DnsName))
				return "LDAP://" + realm.DnsName;
			return ldapContainer;
		}

		/// <summary>The shared folders of the domain as root folders of the user.</summary>
		public static List<Folder> GetSharedFoldersForUser(string userName, string domainName, string ldapContainer, bool useUniversalWayToReadGroups)
		{
			var folders = new List<Folder>();
			foreach (string share in GetSharedFolders(domainName, ldapContainer))
			{
				// The folder name is the last path segment after trailing backslashes are trimmed:
				// "\\srv\Docs\" gives "Docs", and a path without a backslash is used whole.
				var folder = new Folder(share.TrimEnd('\\').Substring(share.TrimEnd('\\').LastIndexOf('\\') + 1), share);
				// Each folder gets a single permission entry for userName.
				folder.UserPermissions.Add(new Permission(userName));
				folders.Add(folder);
			}
			return folders;
		}

		/// <summary>
		/// Returns false only when the user entry is not found; errors thrown by the ADSI
		/// ChangePassword call reach the caller.
		/// </summary>
		public static bool ChangeUserPassword(string userName, string domainName, string ldapContainer, string oldPassword, string newPassword)
		{
			var entry = GetUserEntry(userName, domainName, ldapContainer);
			if (entry == null)
				return false;
			entry.Invoke("ChangePassword", new[] { oldPassword, newPassword });
			return true;
		}
	}
	/// <summary>
	/// Marked for both binary and data-contract serialization; the constructor stores the three
	/// values as given.
	/// </summary>
	[Serializable()]
	[DataContract]
	public class UserData
	{
		[DataMember]
		public string[] Groups;
		[DataMember]
		public string HomePath;
		[DataMember]
		public string HomeDrive;

		public UserData(string[] groups, string homePath, string homeDrive)
		{
			Groups = groups;
			HomePath = homePath;
			HomeDrive = homeDrive;
		}
	}
}
