/*
 * Reads users and groups from an LDAP directory, using objectClass=Person with uid for users and
 * objectClass=groupOfNames with cn and member for groups, and checks a password by binding as the
 * user. Each query first resolves the container through ADAccountManager.ParseLdapContainer with
 * AccountUtils.CurrentUserAccountRealm, then opens a DirectoryEntry bound with the BindCredentials
 * and encryption. Name lookups go through GetUserSearchResult or GetGroupSearchResult; FindUser
 * and FindGroup return the matching path, which ValidateUser, GetUserGroups and GetGroupUserDNs
 * turn into a DN. The list methods copy the values out of the DN-keyed dictionary methods. The
 * class has no fields, and each call opens and disposes its own entries.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace HttpCommander
{
    /// <summary>
    /// Holds the account name and password that every search method binds with, as opposed to the
    /// user being looked up or validated.
    /// </summary>
    public class BindCredentials
    {
        public BindCredentials(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; set; }
        public string Password { get; set; }
    }

	public class EDAccountManager
	{
		/// <summary>
		/// Returns true only when a bind as userDN with the given password succeeds in reading
		/// objectClass from the resolved container.
		/// </summary>
		internal static bool ValidateUserDN(string userDN, string password, string ldapContainer)
		{
			// An empty password is refused before any bind, because an LDAP bind with a DN and no
			// password can succeed as an unauthenticated bind.
			if (string.IsNullOrEmpty(password))
			{
				return false;
			}

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);
			using (var entry = new DirectoryEntry(ldapContainer, userDN, password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				bool success;
				try
				{
					//this will fail if the user cannot be authenticated
					entry.RefreshCache(new[] { "objectClass" });
					success = true;
				}
				catch
				{
					success = false;
				}

				return success;
			}
		}

        /// <summary>
        /// Validates AD user by username and password. 
        /// </summary>
        /// <param name="creds">Credentials to AD</param>
        /// <param name="userName">Username to validate</param>
        /// <param name="password">Password to validate</param>
        /// <returns>Does the user exist and password is valid</returns>
        internal static bool ValidateUser(BindCredentials creds, string userName, string password, string ldapContainer)
        {
            // The user is located with the service credentials first; if no Person entry has this
            // uid, the user's own password is never tried.
            string userFullObjectPath = FindUser(creds, userName, ldapContainer);
            if (userFullObjectPath == null)
            {
                return false;
            }
            // The DN taken from the found entry's path is what gets bound with the user's
            // password.
            return ValidateUserDN(LdapPath.GetDNByADsPath(userFullObjectPath), password, ldapContainer);
        }

		/// <summary>
		/// Get UserAccount list
		/// </summary>
		/// <param name="creds">Credentials</param>
		/// <returns>List of user names</returns>
		internal static List<string> GetUsers(BindCredentials creds, string ldapContainer)
		{
			// Returns the uid values only; entries were already keyed by DN, so each DN
			// contributes at most one name.
			var list = GetUserDNs(creds, ldapContainer);
			var result = new List<string>();

			foreach (var item in list)
			{
				result.Add(item.Value);
			}

			return result;
		}
		
		internal static List<User> GetUsersObjects(BindCredentials creds, string ldapContainer)
		{
			// Same as GetUsers but yields User objects carrying uid identity and optional email.
			var list = GetUserObjectDNs(creds, ldapContainer);
			var result = new List<User>();

			foreach (var item in list)
			{
				result.Add(item.Value);
			}

			return result;
		}

		/// <summary>
		/// Get UserAccount list
		/// </summary>
		/// <param name="creds">Credentials</param>
		/// <returns>Dictionary key=dn, value=userAccount</returns>
		internal static Dictionary<string, string> GetUserDNs(BindCredentials creds, string ldapContainer)
		{
			// Searches every Person entry under the container, skips entries without uid and maps
			// each entry's DN to its first uid value; an entry with uid values "a" and "b" maps to
			// "a".
			var result = new Dictionary<string, string>();

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					searcher.Filter = "(objectClass=Person)";

					// The SearchResultCollection is disposed by this using, whose body is the
					// whole foreach.
					using (SearchResultCollection people = searcher.FindAll())
					foreach (SearchResult person in people)
					{
						if (!person.Properties.Contains("uid"))
							continue;
						var dn = LdapPath.GetDNByADsPath(person.Path);
						// Indexing rather than Add means a DN seen twice overwrites instead of
						// throwing.
						result[dn] = (string)person.Properties["uid"][0];
					};
				}
			}

			return result;
		}
		
		internal static Dictionary<string, User> GetUserObjectDNs(BindCredentials creds, string ldapContainer)
		{
			var result = new Dictionary<string, User>();

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					searcher.Filter = "(objectClass=Person)";

					using (SearchResultCollection people = searcher.FindAll())
					foreach (SearchResult person in people)
					{
						if (!person.Properties.Contains("uid"))
							continue;
						var dn = LdapPath.GetDNByADsPath(person.Path);
						string uid = (string)person.Properties["uid"][0];
						// The User identity comes from AccountUtils.GetUserIdentity applied to the
						// first uid value.
						User usr = new User(AccountUtils.GetUserIdentity(uid));
						// Email is set only when a mail attribute is present, and then from its
						// first value; otherwise it stays unset.
						if (person.Properties.Contains("mail") && person.Properties["mail"] != null)
						{
							usr.Email = (string)person.Properties["mail"][0];
						}
						result[dn] = usr;
					};
				}
			}

			return result;
		}

		/// <summary>
		/// Get list of groups.
		/// </summary>
		/// <param name="creds">Credentials</param>
		/// <returns>List of groups</returns>
		internal static List<string> GetGroups(BindCredentials creds, string ldapContainer)
		{
			// Returns only the group names, sized from the dictionary count.
			var dict = GetGroupDNs(creds, ldapContainer);
			var result = new List<string>(dict.Count);

			foreach (var item in dict)
			{
				result.Add(item.Value);
			}

			return result;
		}

		/// <summary>
		/// Get dictionary of Groups.
		/// </summary>
		/// <param name="creds">Credentials</param>
		/// <returns>Dictionary: key=DN, value=name</returns>
		internal static Dictionary<string, string> GetGroupDNs(BindCredentials creds, string ldapContainer)
		{
			var result = new Dictionary<string, string>();

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					searcher.Filter = "(objectClass=groupOfNames)";
					// Only cn is requested, yet the name below is read from the parsed DN at index
					// [0, 1], not from the loaded attribute.
					searcher.PropertiesToLoad.Add("cn");

					using (SearchResultCollection people = searcher.FindAll())
					foreach (SearchResult person in people)
					{
						var dn = LdapPath.GetDNByADsPath(person.Path);
						var names = LdapPath.ParseDN(dn);
						var name = names[0, 1];

						result[dn] = name;
					};
				}
			}

			return result;
		}

        /// <summary>
        /// Get user groups.
        /// </summary>
        /// <param name="creds">Credentials</param>
        /// <param name="userName">Username</param>
        /// <returns>Dictionary with key = DistingushedName and value = group name</returns>
		public static Dictionary<string, string> GetUserGroups(BindCredentials creds, string userName, string ldapContainer)
        {
			var result = new Dictionary<string, string>();

            // The user is resolved by uid first, so the member match uses the user's full DN
            // rather than the name passed in.
            string userFullObjectPath = FindUser(creds, userName, ldapContainer);
            string userDN = LdapPath.GetDNByADsPath(userFullObjectPath);

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);		
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
                using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					// Matches groups whose member attribute equals the user's DN; the DN goes
					// through LdapPath.EscapeFilter before it is placed in the filter.
					searcher.Filter = string.Format("(&(objectClass=groupOfNames)(member={0}))", LdapPath.EscapeFilter(userDN));

                    using (SearchResultCollection groups = searcher.FindAll())
                    foreach (SearchResult group in groups)
					{
                        var dn = LdapPath.GetDNByADsPath(group.Path);
						var names = LdapPath.ParseDN(dn);
						var name = names[0, 1];

						// Keyed by group DN, so the name at [0, 1] of the parsed DN can repeat
						// across groups without collision.
						result[dn] = name;
					};
				}
			}

			return result;
        }
		
		public static List<string> GetGroupUsers(BindCredentials creds, string groupName, string ldapContainer)
		{
			// Returns member names only, in the dictionary's enumeration order.
			var dict = GetGroupUserDNs(creds, groupName, ldapContainer);
			List<string> result = new List<string>(dict.Count);

			foreach(var item in dict)
			{
				result.Add(item.Value);
			}
			
			return result;
		}
		
		public static Dictionary<string, string> GetGroupUserDNs(BindCredentials creds, string groupName, string ldapContainer)
		{
			var result = new Dictionary<string, string>();

            // The group is found by cn under the container, and its DN is then used to open the
            // group entry directly.
            string groupFullObjectPath = FindGroup(creds, groupName, ldapContainer);
            string groupDN = LdapPath.GetDNByADsPath(groupFullObjectPath);

			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);		
			// Unlike the other queries, this binds to the group entry itself, built from the
			// container, a slash and the group DN, and reads its member attribute without a
			// search.
			using (DirectoryEntry group = new DirectoryEntry(ldapContainer + "/" + groupDN, creds.User, creds.Password,
				AuthenticationTypes.Encryption))
			{
				// Members are taken as stored, with no objectClass check, so non-Person members
				// are listed too; an empty member attribute gives an empty dictionary.
				foreach (string uDN in group.Properties["member"])
				{
					string[,] names = LdapPath.ParseDN(uDN); 
					string name = names[0, 1];
					result[uDN] = name;
				}
			}
			
			return result;
		}
		
		internal static string GetHomeFolder(string userName, string ldapContainer)
		{
			// Returns null for any input; neither argument is read.
			return null;
		}
		
		/// <summary>
		/// Finds user by username
		/// </summary>
		/// <param name="creds">Credentials to AD</param>
		/// <param name="userName">Username to find</param>
		/// <returns>User LDAP object path or null, if error / not found</returns>
        internal static string FindUser(BindCredentials creds, string userName, string ldapContainer)
        {
            // Returns the path of the single Person entry found by uid, or null when none matches.
            SearchResult user = GetUserSearchResult(creds, userName, ldapContainer);
            if (user == null)
            {
                return null;
            }
            else
            {
                return user.Path;
            }
        }

		internal static string FindGroup(BindCredentials creds, string groupName, string ldapContainer)
		{
			// Returns the path of the groupOfNames entry found by cn, or null when none matches.
			SearchResult group = GetGroupSearchResult(creds, groupName, ldapContainer);
			if (group == null)
			{
				return null;
			}
			else
			{
				return group.Path;
			}
		}

		internal static SearchResult GetGroupSearchResult(BindCredentials creds, string groupName, string ldapContainer)
		{
			// Passing null leaves the searcher's default property set in place.
			return GetGroupSearchResult(creds, groupName, ldapContainer, null);
		}

		internal static SearchResult GetGroupSearchResult(BindCredentials creds, string groupName, string ldapContainer, string[] propertiesToLoad)
		{
			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					if (propertiesToLoad != null)
					{
						searcher.PropertiesToLoad.AddRange(propertiesToLoad);
					}

                    // FindOne returns only the first match, so when several groups share a cn only
                    // one of them is used.
                    searcher.Filter = string.Format("(&(objectClass=groupOfNames)(cn={0}))", LdapPath.EscapeFilter(groupName));

					return searcher.FindOne();
				}
			}
		}


		internal static SearchResult GetUserSearchResult(BindCredentials creds, string userName, string ldapContainer)
		{
			// Passing null leaves the searcher's default property set in place.
			return GetUserSearchResult(creds, userName, ldapContainer, null);
		}
		
		internal static SearchResult GetUserSearchResult(BindCredentials creds, string userName, string ldapContainer, string[] propertiesToLoad)
		{
			ldapContainer = ADAccountManager.ParseLdapContainer(AccountUtils.CurrentUserAccountRealm, ldapContainer);		
			using (var root = new DirectoryEntry(ldapContainer, creds.User, creds.Password,
				System.DirectoryServices.AuthenticationTypes.Encryption))
			{
				using (DirectorySearcher searcher = new DirectorySearcher(root))
				{
					if (propertiesToLoad != null)
					{
						searcher.PropertiesToLoad.AddRange(propertiesToLoad);
					}

                    // Users are identified by uid, not by cn or any other naming attribute; with
                    // duplicate uids FindOne picks the first result.
                    searcher.Filter = string.Format("(&(objectClass=Person)(uid={0}))", LdapPath.EscapeFilter(userName));

					return searcher.FindOne();
				}
			}
		}
	}
}
