/*
 * Answers questions about the current web user for the rest of the application: names, domains and
 * account realms, admin rights, and identity objects matching the configured authentication mode.
 * User names come from two places: the session-keyed GlobalCache (CurrentUserName, GetUserName)
 * and HttpContext.User (CurrentUserIdentity, CurrentHCUserIdentity), and the two are not
 * cross-checked. The admin checks combine configured admin users and groups from
 * Utils.UserSettings.Runtime with the per-privilege map in Utils.AdminPermissions, and log any
 * exception to ErrorLog as a denial. The factory and XML helpers pick Windows or generic identity
 * classes from HCAuthenticationMode, so all identities built here follow the mode that is current
 * at call time.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace HttpCommander
{
	public class AccountUtils
	{
		public static string CurrentUserNameUserFriendly
		{
			get
			{
				// Comes from the session cache, so a request with no cached identity gets the
				// configured anonymous display name instead of null.
				string name = CurrentUserName;
				if (!string.IsNullOrEmpty(name))
				{
					return name;
				}

				return Utils.UserSettings.Main.AnonymousUserName.Value;
			}
		}

		public static string CurrentUserName
		{
			get
			{
				// Outside a request the session is null, and that null is passed through to
				// GetUserName.
				HttpSessionState session = HttpContext.Current != null ? HttpContext.Current.Session : null;
				return GetUserName(session);
			}
		}

		public static string GetUserName(HttpSessionState session)
		{
			// Reads the identity stored for this session in GlobalCache rather than the request
			// principal, so it shows who the application has recorded for the session.
			GlobalCacheItem gci = GlobalCache.Instance.GetCacheItem(session);
			if (gci == null || gci.UserIdentity == null)
			{
				return null;
			}

			return gci.UserIdentity.Name;
		}

		public static IUserIdentity GetUserIdentity(HttpSessionState session)
		{
			GlobalCacheItem gci = GlobalCache.Instance.GetCacheItem(session);
			if (gci == null || gci.UserIdentity == null)
			{
				return null;
			}

			return gci.UserIdentity;
		}

		/// <summary>
		/// Unlike the IIdentity overload, this does not check IsAuthenticated, so an
		/// unauthenticated principal yields its raw name, stripped of any domain part.
		/// </summary>
		public static string GetSimpleUserName(IPrincipal principal)
		{
			if (principal == null)
			{
				return null;
			}

			if (principal.Identity == null)
			{
				return null;
			}

			string name = principal.Identity.Name;
			return GetSimpleUserName(name);
		}

		public static string GetSimpleUserName(IIdentity identity)
		{
			if (identity == null)
			{
				return null;
			}

			// Unauthenticated identities map to the configured anonymous name instead of their
			// raw, often empty, name.
			if (!identity.IsAuthenticated)
			{
				return Utils.UserSettings.Main.AnonymousUserName.Value;
			}

			return GetSimpleUserName(identity.Name);
		}

		public static IIdentity CurrentUserIdentity
		{
			get
			{
				if (HttpContext.Current == null)
					return null;

				if (HttpContext.Current.User == null)
					return null;

				return HttpContext.Current.User.Identity;
			}
		}

		/// <summary>
		/// Converts the request's IIdentity with GetUserIdentity(IIdentity), so an unauthenticated
		/// request gives an anonymous identity and no request gives null.
		/// </summary>
		public static IUserIdentity CurrentHCUserIdentity
		{
			get
			{
				return GetUserIdentity(CurrentUserIdentity);
			}
		}

		public static string CurrentUserDomain
		{
			get
			{
				if (HttpContext.Current.User == null || HttpContext.Current.User.Identity == null)
					return null;

				return GetUserDomain(HttpContext.Current.User.Identity);
			}
		}

		public static AccountRealm CurrentUserAccountRealm
		{
			get
			{
				if (HttpContext.Current.User == null || HttpContext.Current.User.Identity == null)
					return null;
		
				return GetUserAccountRealm(HttpContext.Current.User.Identity);
			}
		}

		public static string GetUserDomain(IIdentity identityPar)
		{
			WindowsIdentity identity = identityPar as WindowsIdentity;
			if (identity == null || identity.User == null)
				return null;

			if (identity.User.AccountDomainSid == null)
				return Environment.MachineName;

			return GetDomainPartOfName(identityPar.Name);
		}

		/// <summary>
		/// Local accounts (no account-domain SID, or one equal to the machine SID) get
		/// AccountRealm.LocalMachine. For domain accounts the domain part of the name becomes the
		/// NetBIOS name and ResolveNamesUtils supplies the DNS name. If either is empty the result
		/// is null rather than a half-filled realm.
		/// </summary>
		public static AccountRealm GetUserAccountRealm(IIdentity identityPar)
		{
			WindowsIdentity identity = identityPar as WindowsIdentity;
			if (identity == null || identity.User == null)
				return null;

			if (identity.User.AccountDomainSid == null)
				return AccountRealm.LocalMachine;

			if (IsLocalAccount(identityPar))
				return AccountRealm.LocalMachine;

			string domain = GetDomainPartOfName(identityPar.Name);
			string dns = ResolveNamesUtils.GetDnsDomainName(domain);
			if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(dns))
				return null;

			return new AccountRealm { NetBiosName = domain, DnsName = dns, Type = AccountRealmType.Domain };
		}

		public static string GetUserDomain(WindowsUserIdentity identity)
		{
			if (identity == null)
				return null;

			// SIDs in the S-1-5-21- form belong to a machine or domain account authority. Any
			// other SID is a built-in or well-known identifier and counts as local to this
			// machine.
			if (identity.Sid != null)
			{
				if (!identity.Sid.ToString().StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
					return Environment.MachineName;
				return identity.Domain;
			}
			else
				return identity.Domain;
		}

		public static AccountRealm GetUserAccountRealm(WindowsUserIdentity identity)
		{
			if (identity == null)
				return null;

			if (identity.Sid != null)
			{
				if (!identity.Sid.ToString().StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
					return AccountRealm.LocalMachine;
				// The domain realm is resolved from the stored Domain string, not from the SID.
				return ResolveNamesUtils.GetAccountRealm(identity.Domain);
			}
			else
				return ResolveNamesUtils.GetAccountRealm(identity.Domain);
		}

		public static AccountRealm GetGroupAccountRealm(WindowsGroupIdentity identity)
		{
			// Follows the same SID-prefix rule as the user overload, applied to a group.
			if (identity == null)
				return null;

			if (identity.Sid != null)
			{
				if (!identity.Sid.ToString().StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
					return AccountRealm.LocalMachine;
				return ResolveNamesUtils.GetAccountRealm(identity.Domain);
			}
			else
				return ResolveNamesUtils.GetAccountRealm(identity.Domain);
		}

		/// <summary>
		/// Non-Windows identity types have no domain concept here and always give null.
		/// </summary>
		public static string GetUserDomain(IUserIdentity identity)
		{
			if (identity is WindowsUserIdentity)
			{
				return GetUserDomain((WindowsUserIdentity)identity);
			}

			return null;
		}

		/// <summary>
		/// Only accepts a WindowsIdentity with a user SID and throws ArgumentException otherwise,
		/// so callers such as GetUserAccountRealm check the type first. An account is local when it
		/// has no account-domain SID or that SID equals the machine SID.
		/// </summary>
		public static bool IsLocalAccount(IIdentity identityPar)
		{
			WindowsIdentity identity = identityPar as WindowsIdentity;
			if (identity == null || identity.User == null)
				throw new ArgumentException("Invalid identity");
			SecurityIdentifier domain = identity.User.AccountDomainSid;
			if (domain == null)
				return true;
			return domain == Token.GetMachineSid();
		}

		/// <summary>
		/// Name must be non-null. A backslash is checked before "@", so "DOM\bob@x" gives "DOM". A
		/// name with neither separator gives null.
		/// </summary>
		public static string GetDomainPartOfName(string name)
		{
			if (name.Contains(@"\"))
				return name.Split('\\')[0];
			if (name.Contains(@"@"))
				return name.Split('@')[1];
			return null;
		}

		/// <summary>
		/// Mirror of GetDomainPartOfName: "DOM\bob" and "bob@dom" both give "bob", and a plain name
		/// is returned unchanged.
		/// </summary>
		public static string GetSimpleUserName(string name)
		{
			if (name.Contains(@"\"))
				return name.Split('\\')[1];
			if (name.Contains(@"@"))
				return name.Split('@')[0];
			return name;
		}

		/// <summary>
		/// Parse user name like domain\user, user@domain and user
		/// </summary>
		/// <param name="name">User name</param>
		/// <param name="domain">User domain</param>
		/// <param name="user">User simple name</param>
		public static void ParseUserName(string name, out string domain, out string user)
		{
			domain = null;
			user = null;

			if (string.IsNullOrEmpty(name))
				return;

			// The separator must come after at least one character. "\bob" has index 0, fails this
			// test, and ends up as the whole user name with no domain.
			int n = name.IndexOf('\\');
			if (n > 0)
			{
				domain = name.Substring(0, n);
				user = name.Substring(n + 1);
				return;
			}

			n = name.IndexOf('@');
			if (n > 0)
			{
				user = name.Substring(0, n);
				domain = name.Substring(n + 1);
				return;
			}

			user = name;
		}

		/// <summary>
		/// Parse group name like domain\group, group@domain and group
		/// </summary>
		/// <param name="name">Group name</param>
		/// <param name="domain">Group domain</param>
		/// <param name="group">Group simple name</param>
		public static void ParseGroupName(string name, out string domain, out string group)
		{
			// Groups use the same three name forms and parsing rules as users.
			ParseUserName(name, out domain, out group);
		}

		public static string GetSimpleGroupName(string name)
		{
			if (name.Contains(@"\"))
				return name.Split('\\')[1];
			if (name.Contains(@"@"))
				return name.Split('@')[0];
			return name;
		}

		public static bool IsAdministrator
		{
			get
			{
				// First checks the configured admin user list for the request identity, then
				// intersects the configured admin groups with the user's groups using the
				// identities' own equality. The group lookup is skipped when no admin groups are
				// configured.
				if (Utils.UserSettings.Runtime.AdminUsers.Contains(CurrentHCUserIdentity))
				{
					return true;
				}

				if (Utils.UserSettings.Runtime.AdminGroups.Count > 0)
				{
					IEnumerable<IGroupIdentity> groups = Utils.AccountsManager.GetUserGroupIdentities(CurrentUserIdentity);
					if (groups != null && Utils.UserSettings.Runtime.AdminGroups.Intersect(groups).Any())
						return true;
				}

				return false;
			}
		}

		public static bool IsSubAdministrator
		{
			get
			{
				try
				{
					// Any enabled privilege other than ViewDiagnostics makes the user a
					// sub-administrator. Failing that, having any folders assigned for
					// administration does. Any exception is logged and counts as false.
					foreach (var i in Utils.AdminPermissions)
						if (i.Key != AdminPrivileges.ViewDiagnostics && i.Value) return true;
					return ExistsFoldersForAdministration;
				}
				catch (Exception ex)
				{
					ErrorLog.Add(ex);
				}
				return false;
			}
		}

		public static bool AllowViewDiagnostics
		{
			get
			{
				try
				{
					// When diagnostics are not restricted to admins, everyone may view them.
					// Otherwise a full admin or a holder of the ViewDiagnostics privilege may.
					if (!Utils.UserSettings.Main.ShowDiagnosticsASPXOnlyForAdmins.Value || IsAdministrator)
						return true;
					return IsAllowedAdministration(AdminPrivileges.ViewDiagnostics);
				}
				catch (Exception ex)
				{
					ErrorLog.Add(ex);
				}
				return false;
			}
		}

		public static bool ExistsFoldersForAdministration
		{
			get
			{
				try
				{
					return Utils.AdminFolders.Count > 0;
				}
				catch (Exception ex)
				{
					ErrorLog.Add(ex);
				}
				return false;
			}
		}

		public static bool AllowAdministration
		{
			get { return IsAdministrator || IsSubAdministrator; }
		}

		public static bool IsAllowedAdministration(AdminPrivileges privilege)
		{
			try
			{
				// Full administrators pass for every privilege. Any exception during the
				// permission lookup is logged and reported as not allowed.
				return IsAdministrator || Utils.AdminPermissions[privilege];
			}
			catch (Exception ex)
			{
				ErrorLog.Add(ex);
				return false;
			}
		}

		public static bool IsAllowedFoldersAdministration
		{
			get
			{
				// True with the ModifyFolders privilege, or if any admin folders exist, even
				// without that privilege.
				return IsAllowedAdministration(AdminPrivileges.ModifyFolders) || ExistsFoldersForAdministration;
			}
		}

		public static bool AllowRestartApplication
		{
			get
			{
				try
				{
					// Any one of the five Modify privileges is enough to allow a restart.
					// ViewDiagnostics alone is not.
					return IsAdministrator || Utils.AdminPermissions[AdminPrivileges.ModifySettings] ||
					Utils.AdminPermissions[AdminPrivileges.ModifyAccounts] || Utils.AdminPermissions[AdminPrivileges.ModifyFolders] ||
					Utils.AdminPermissions[AdminPrivileges.ModifyAnonymFolders] || Utils.AdminPermissions[AdminPrivileges.ModifyLocalizations];
				}
				catch (Exception ex)
				{
					ErrorLog.Add(ex);
				}
				return false;
			}
		}

		/// <summary>
		/// Built lazily by UnauthenticatedPrincipal and then kept.
		/// </summary>
		private static volatile IPrincipal unauthenticatedPrincipal;
		public static IPrincipal UnauthenticatedPrincipal
		{
			get
			{
				// Built on first read from the authentication mode current at that moment and
				// cached, so a later mode change does not rebuild it. Windows-based modes get the
				// anonymous Windows principal, and other modes get a generic principal with an
				// empty name and no roles.
				if (unauthenticatedPrincipal == null)
				{
					HCAuthenticationMode mode = HCSettings.Instance.Runtime.HCAuth;
					if (mode == HCAuthenticationMode.Windows ||
						mode == HCAuthenticationMode.FormsWithWindowsUsers)
					{
						WindowsIdentity identity = WindowsIdentity.GetAnonymous();
						unauthenticatedPrincipal = new WindowsPrincipal(identity);
					}
					else
					{
						var identity = new GenericIdentity(String.Empty);
						unauthenticatedPrincipal = new GenericPrincipal(identity, new String[0]);
					}
				}

				return unauthenticatedPrincipal;
			}
		}

		/// <summary>
		/// Creates the shared comparers before any static member can hand them out.
		/// </summary>
		static AccountUtils()
		{
			UserIdentityComparer = new UserIdentityEqualityComparer();
			GroupIdentityComparer = new GroupIdentityEqualityComparer();
		}

		public static IUserIdentity AnonymousUserIdentityInstance
		{
			get
			{
				if (anonymousUserIdentity == null)
				{
					// Uses the anonymous flag with the current authentication mode. The name and
					// SID are null because anonymous identities ignore them.
					anonymousUserIdentity = GetUserIdentity(null, null, true);
				}

				return anonymousUserIdentity;
			}
		}

		private static volatile IUserIdentity anonymousUserIdentity;

		/// <summary>
		/// Null-safe equality: null equals only null, and otherwise the identity's own Equals
		/// decides.
		/// </summary>
		public static bool Equals(IUserIdentity i1, IUserIdentity i2)
		{
			if (i1 == null)
			{
				return i2 == null;
			}

			return i1.Equals(i2);
		}

		public static bool Equals(IGroupIdentity i1, IGroupIdentity i2)
		{
			if (i1 == null)
			{
				return i2 == null;
			}

			return i1.Equals(i2);
		}

		public static bool EqualsWeak(IUserIdentity i1, IUserIdentity i2)
		{
			if (i1 == null)
			{
				return i2 == null;
			}

			return i1.EqualsWeak(i2);
		}

		/// <summary>
		/// Parses the name with GetUserIdentity(string), so the configured anonymous name matches
		/// an anonymous identity.
		/// </summary>
		public static bool EqualsWeak(string userName, IUserIdentity identity)
		{
			return EqualsWeak(GetUserIdentity(userName), identity);
		}

		public static bool EqualsWeak(IGroupIdentity i1, IGroupIdentity i2)
		{
			if (i1 == null)
			{
				return i2 == null;
			}

			return i1.EqualsWeak(i2);
		}

		/// <summary>
		/// Null sorts before any non-null identity. A non-null first argument leaves the null case
		/// to CompareTo.
		/// </summary>
		public static int Compare(IUserIdentity i1, IUserIdentity i2)
		{
			if (i1 == null)
			{
				if (i2 == null)
				{
					return 0;
				}

				return -1;
			}

			return i1.CompareTo(i2);
		}

		public static int Compare(IGroupIdentity i1, IGroupIdentity i2)
		{
			if (i1 == null)
			{
				if (i2 == null)
				{
					return 0;
				}

				return -1;
			}

			return i1.CompareTo(i2);
		}

		public static IUserIdentity GetUserIdentity(string name, HCAuthenticationMode authMode, SecurityIdentifier sid, bool anonymous)
		{
			return GetUserIdentity(name, authMode, sid, anonymous, DefaultDomain.Default);
		}

		/// <summary>
		/// Windows-based modes build a WindowsUserIdentity that keeps the SID and default domain.
		/// Forms, Novell eDirectory and Shibboleth build a GenericUserIdentity from the name alone
		/// and drop the SID. An anonymous request ignores the name in both families. Any other mode
		/// throws ApplicationException.
		/// </summary>
		public static IUserIdentity GetUserIdentity(string name, HCAuthenticationMode authMode, SecurityIdentifier sid, bool anonymous, DefaultDomain defaultDomain)
		{
			switch (authMode)
			{
				case HCAuthenticationMode.Windows:
				case HCAuthenticationMode.FormsWithWindowsUsers:
					if (anonymous)
					{
						return new WindowsUserIdentity(AnonymousUserIdentity.Anonymous);
					}
					return new WindowsUserIdentity(name, sid, defaultDomain);

				case HCAuthenticationMode.NovellEDirectory:
				case HCAuthenticationMode.Forms:
				case HCAuthenticationMode.Shibboleth:
					if (anonymous)
					{
						return new GenericUserIdentity(AnonymousUserIdentity.Anonymous);
					}
					return new GenericUserIdentity(name);

				default:
					throw new ApplicationException("Unknown authentication mode");
			}
		}

		public static IUserIdentity GetUserIdentity(string name, SecurityIdentifier sid, bool anonymous)
		{
			return GetUserIdentity(name, Utils.UserSettings.Runtime.HCAuth, sid, anonymous, DefaultDomain.Default);
		}

		public static IUserIdentity GetUserIdentity(string name)
		{
			// The anonymous flag comes from a case-insensitive match with the configured anonymous
			// name, e.g. "anonymous" matches a setting of "Anonymous".
			bool anonymous = String.Equals(name, Utils.UserSettings.Main.AnonymousUserName.Value, StringComparison.OrdinalIgnoreCase);
			return GetUserIdentity(name, Utils.UserSettings.Runtime.HCAuth, null, anonymous, DefaultDomain.Default);
		}

		public static IUserIdentity GetUserIdentity(IIdentity identity)
		{
			if (identity == null)
			{
				return null;
			}

			// Unauthenticated identities become anonymous identities, whatever their name.
			return GetUserIdentity(identity.Name, Utils.UserSettings.Runtime.HCAuth, null, !identity.IsAuthenticated, DefaultDomain.Default);
		}

		public static WindowsUserIdentity GetUserIdentity(ADManagement.ADUser user)
		{
			if (user == null)
			{
				return null;
			}

			return new WindowsUserIdentity(user.Name, user.ObjectSid);
		}

		public static IGroupIdentity GetGroupIdentity(string name, HCAuthenticationMode authMode, SecurityIdentifier sid)
		{
			return GetGroupIdentity(name, authMode, sid, DefaultDomain.Default);
		}

		/// <summary>
		/// Groups have no anonymous form. Otherwise this uses the same mode split as
		/// GetUserIdentity, and unknown modes throw.
		/// </summary>
		public static IGroupIdentity GetGroupIdentity(string name, HCAuthenticationMode authMode, SecurityIdentifier sid, DefaultDomain defaultDomain)
		{
			switch (authMode)
			{
				case HCAuthenticationMode.Windows:
				case HCAuthenticationMode.FormsWithWindowsUsers:
					return new WindowsGroupIdentity(name, sid, defaultDomain);

				case HCAuthenticationMode.NovellEDirectory:
				case HCAuthenticationMode.Forms:
				case HCAuthenticationMode.Shibboleth:
					return new GenericGroupIdentity(name);

				default:
					throw new ApplicationException("Unknown authentication mode");
			}
		}

		public static IGroupIdentity GetGroupIdentity(string name, SecurityIdentifier sid)
		{
			return GetGroupIdentity(name, Utils.UserSettings.Runtime.HCAuth, sid, DefaultDomain.Default);
		}

		public static IGroupIdentity GetGroupIdentity(string name)
		{
			return GetGroupIdentity(name, Utils.UserSettings.Runtime.HCAuth, null, DefaultDomain.Default);
		}

		public static IGroupIdentity GetGroupIdentity(IIdentity identity)
		{
			// Unlike the user overload, a null identity does not return null. It builds a group
			// identity with a null name.
			return GetGroupIdentity(identity == null ? null : identity.Name, Utils.UserSettings.Runtime.HCAuth, null, DefaultDomain.Default);
		}

		private class UserIdentityEqualityComparer : IEqualityComparer<IUserIdentity>
		{
			public bool Equals(IUserIdentity x, IUserIdentity y)
			{
				return AccountUtils.Equals(x, y);
			}

			/// <summary>
			/// Hashes follow the identity's own GetHashCode, paired with the null-safe Equals
			/// above. Null hashes to 0.
			/// </summary>
			public int GetHashCode(IUserIdentity obj)
			{
				if (obj == null)
					return 0;

				return obj.GetHashCode();
			}
		}

		private class GroupIdentityEqualityComparer : IEqualityComparer<IGroupIdentity>
		{
			public bool Equals(IGroupIdentity x, IGroupIdentity y)
			{
				return AccountUtils.Equals(x, y);
			}

			public int GetHashCode(IGroupIdentity obj)
			{
				if (obj == null)
					return 0;

				return obj.GetHashCode();
			}
		}

		public static IEqualityComparer<IUserIdentity> UserIdentityComparer { get; private set; }

		public static IEqualityComparer<IGroupIdentity> GroupIdentityComparer { get; private set; }

		/// <summary>
		/// A SID in the S-1-5-21- form counts as well-known only when its last part, the relative
		/// identifier, is below 1000. For example, a trailing "-500" gives true and "-1105" gives
		/// false. Any other SID form counts as well-known, and a null SID throws.
		/// </summary>
		public static bool IsWellKnownSid(SecurityIdentifier sid)
		{
			if (sid == null)
				throw new ArgumentNullException("sid");

			//http://support.microsoft.com/kb/243330/en-us
			//http://support.microsoft.com/kb/243330

			string s = sid.ToString();
			if (s.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
			{
				//Last is RID
				int n = s.LastIndexOf('-');
				int rid = int.Parse(s.Substring(n + 1));
				return rid < 1000;
			}

			return true;
		}
		public static string ApplyUserDefaultDomain(string userName)
		{
			return ApplyUserDefaultDomain(userName, DefaultDomain.Default);
		}

		/// <summary>
		/// Adds the default domain only to a bare name: with default "DOM", "bob" becomes
		/// "DOM\bob". Names already in "x\bob" or "bob@x" form, empty names, and an empty default
		/// are returned unchanged.
		/// </summary>
		public static string ApplyUserDefaultDomain(string userName, DefaultDomain defaultDomain)
		{
			string domain, user;
			ParseUserName(userName, out domain, out user);
			if (string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(defaultDomain.Value))
				return defaultDomain.Value + "\\" + user;
			return userName;
		}

		public static string ApplyGroupDefaultDomain(string groupName)
		{
			return ApplyGroupDefaultDomain(groupName, DefaultDomain.Default);
		}

		public static string ApplyGroupDefaultDomain(string groupName, DefaultDomain defaultDomain)
		{
			string domain, group;
			ParseGroupName(groupName, out domain, out group);
			if (string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(group) && !string.IsNullOrEmpty(defaultDomain.Value))
				return defaultDomain.Value + "\\" + group;
			return groupName;
		}
		public static IUserIdentity ReadXmlUserIdentity(System.Xml.XmlReader reader)
		{
			// Attributes must be read while the reader is still on the start element, before
			// ReadStartElement moves past it. SID text that does not parse is ignored, leaving the
			// SID null.
			string str = reader.GetAttribute("sid");
			SecurityIdentifier sid = null;
			if (!string.IsNullOrEmpty(str))
			{
				try
				{
					sid = new SecurityIdentifier(str);
				}
				catch (ArgumentException)
				{
				}
			}

			bool isAnonymousAttr = reader.GetAttribute("anonymous") == "true";
			string name = null;

			// An empty element gives a null name, yet an identity is still built. The final Skip
			// leaves the reader after the element in both branches.
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				name = reader.ReadContentAsString();
			}

			IUserIdentity identity = AccountUtils.GetUserIdentity(name, sid, isAnonymousAttr); 
			reader.Skip();

			return identity;
		}

		/// <summary>
		/// Writes into an element the caller has already opened, attributes first and then text,
		/// because XmlWriter does not accept attributes after content. An anonymous identity writes
		/// only the attribute and no name, and ReadXmlUserIdentity rebuilds it from that flag
		/// alone.
		/// </summary>
		public static void WriteXmlUserIdentity(System.Xml.XmlWriter writer, IUserIdentity identity)
		{
			if (identity == null)
				return;

			if (identity.Anonymous)
			{
				writer.WriteAttributeString("anonymous", "true");
				return;
			}

			WindowsUserIdentity winIdenity = identity as WindowsUserIdentity;

			if (winIdenity != null && winIdenity.Sid != null)
			{
				writer.WriteAttributeString("sid", winIdenity.Sid.ToString());
			}

			writer.WriteString(identity.Name);
		}

		/// <summary>
		/// Reads the same layout as the user reader, but an empty element yields null rather than
		/// an identity.
		/// </summary>
		public static IGroupIdentity ReadXmlGroupIdentity(System.Xml.XmlReader reader)
		{
			string str = reader.GetAttribute("sid");
			SecurityIdentifier sid = null;
			if (!string.IsNullOrEmpty(str))
			{
				try
				{
					sid = new SecurityIdentifier(str);
				}
				catch (ArgumentException)
				{
				}
			}

			IGroupIdentity identity = null;

			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement();
				string name = reader.ReadContentAsString();
				identity = AccountUtils.GetGroupIdentity(name, sid);
			}

			reader.Skip();

			return identity;
		}

		/// <summary>
		/// Groups have no anonymous flag. Only a Windows group with a SID writes the sid attribute
		/// before the name text.
		/// </summary>
		public static void WriteXmlGroupIdentity(System.Xml.XmlWriter writer, IGroupIdentity identity)
		{
			if (identity == null)
				return;

			WindowsGroupIdentity winIdenity = identity as WindowsGroupIdentity;
			if (winIdenity != null && winIdenity.Sid != null)
			{
				writer.WriteAttributeString("sid", winIdenity.Sid.ToString());
			}

			writer.WriteString(identity.Name);
		}
	}
}
