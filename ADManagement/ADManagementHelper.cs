/*
 * Loads user and group accounts from a directory source over LDAP, the WinNT provider or WMI into
 * an ADAccounts object, links users with their groups, and saves or loads that object as XML.
 * GetAccounts picks the provider from the path prefix through GetSourcePath, binds with optional
 * credentials and runs the fill methods. For LDAP and WMI, groups are loaded before users, because
 * user-to-group linking looks groups up in the collection already built. Progress goes out through
 * four static events with a null sender, and one args object is mutated across each phase. An
 * error on a single account is swallowed and that account is skipped, while a failed phase raises
 * the end event with the exception and is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.Management;
using System.Security.Principal;

namespace ADManagement
{
    /// <summary>
    /// Active Directory management core.
    /// </summary>
    public static class ADManagementHelper
    {
        /// <summary>
        /// Provider kinds that GetSourcePath derives from the path prefix. GetAccounts switches on
        /// them, and its LDAP branch also handles any path without a recognized prefix.
        /// </summary>
        internal enum ADSearchProviders
        {
            LDAP,
            WinNT,
            WMI
        }

        /// <summary>
        /// SaveAccountsToFile and LoadAccountsFromFile both take this lock, so within this process
        /// a save and a load never touch accounts files at the same time.
        /// </summary>
        static object lockAccountsFile = new object();

        /// <summary>
        /// Gets or sets the size of one page which is requested by the AD Management at once.
        /// </summary>
        public static int PageSize = 512;

        /// <summary>
        /// Gets or sets the profile of search requests when the application iterates through accounts.
        /// </summary>
        public static bool Asynchronous = true;

        /// <summary>
        /// Occurs when loading of accounts starts.
        /// </summary>
        public static event ADAccountsStartLoadEventHandler ADAccountsStartLoad;

        /// <summary>
        /// Raises the start event with a null sender, because the helper is static. When no handler
        /// is attached, nothing happens. The other three raisers follow the same pattern.
        /// </summary>
        private static void OnADAccountsStartLoad(ADAccountsStartLoadEventArgs e)
        {
            if (ADAccountsStartLoad != null)
            {
                ADAccountsStartLoad(null, e);
            }
        }

        /// <summary>
        /// Occurs while accounts are being loaded.
        /// </summary>
        public static event ADAccountsProcessLoadEventHandler ADAccountsProcessLoad;

        /// <summary>
        /// During one phase this is raised repeatedly with the same args instance. Handlers
        /// therefore see its counters grow rather than receiving a new object each time.
        /// </summary>
        private static void OnADAccountsProcessLoad(ADAccountsProcessLoadEventArgs e)
        {
            if (ADAccountsProcessLoad != null)
            {
                ADAccountsProcessLoad(null, e);
            }
        }

        /// <summary>
        /// Occurs when loading of accounts ends.
        /// </summary>
        public static event ADAccountsEndLoadEventHandler ADAccountsEndLoad;

        private static void OnADAccountsEndLoad(ADAccountsEndLoadEventArgs e)
        {
            if (ADAccountsEndLoad != null)
            {
                ADAccountsEndLoad(null, e);
            }
        }

        /// <summary>
        /// Occurs while users are being matched with their groups.
        /// </summary>
        public static event ADAccountsCoordinateEventHandler ADAccountsCoordinate;

        /// <summary>
        /// Only the WMI path raises this event. It fires once with ViewedAccounts at -1 as a start
        /// signal, then once after each membership row.
        /// </summary>
        private static void OnADAccountsCoordinate(ADAccountsCoordinateEventArgs e)
        {
            if (ADAccountsCoordinate != null)
            {
                ADAccountsCoordinate(null, e);
            }
        }

        private static string GetSourcePath(string ldap, out ADSearchProviders provider)
        {
            provider = ADSearchProviders.LDAP;
            string result = ldap;

            if (String.IsNullOrEmpty(result))
            {
                result = "LDAP://" + Environment.MachineName;
            }
            else
            {
                result = result.TrimStart();
                if (result.StartsWith("WMI://", StringComparison.OrdinalIgnoreCase))
                {
                    result = @"\\" + result.Substring(6) + @"\root\cimv2";
                    provider = ADSearchProviders.WMI;
                }
                else
                    if (result.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
                {
                    provider = ADSearchProviders.WinNT;
                    result = "WinNT://" + result.Substring(8);
                }
                else
                    if (result.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                {
                    result = "LDAP://" + result.Substring(7);
                }
                else
                {
                    result = "LDAP://" + result;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the root entry for the normalized path. Credentials are set only when user holds
        /// non-whitespace text; otherwise the entry binds as the current process identity. The
        /// password is assigned only when it is not null.
        /// </summary>
        private static DirectoryEntry GetDERoot(string ldap, string user, string password)
        {
            DirectoryEntry result = new DirectoryEntry(ldap);

            if (!String.IsNullOrEmpty(user) && user.Trim().Length > 0)
            {
                result.Username = user;
                if (password != null)
                    result.Password = password;
            }

            return result;
        }

        /// <summary>
        /// Builds the group names of one account read through DirectoryEntry. As a side effect, it
        /// adds userName to the Users list of each matching group already present in accounts.
        /// Paths starting with "WinNT" take the local branch, which uses the ADSI Groups method.
        /// Any other path takes the domain branch, which uses memberOf, primaryGroupID and
        /// tokenGroups. The user and password arguments are applied only to group entries bound in
        /// the domain branch.
        /// </summary>
        private static List<string> GetGroups(DirectoryEntry userEntry, string domainSid, string userName, ref ADAccounts accounts, string user, string password)
        {
            List<string> result = new List<string>();

            if (userEntry == null)
            {
                return result;
            }

            if (userEntry.Path.StartsWith("WinNT", StringComparison.OrdinalIgnoreCase))
            {
                //local user
                try
                {
                    // Invoke("Groups") calls the ADSI method on the WinNT user object. Its result
                    // is enumerated as a collection of native group objects, and each one is
                    // wrapped in a DirectoryEntry that is disposed after use.
                    object members = userEntry.Invoke("Groups", null);
                    foreach (object member in (IEnumerable)members)
                    {
                        using (DirectoryEntry group = new DirectoryEntry(member))
                        {
                            try
                            {
                                // The group's SID links it to an ADGroup loaded earlier. The
                                // Contains check keeps the name from being added twice when that
                                // group's own Members listing in FillAccountsFromWinNT already
                                // recorded the user.
                                SecurityIdentifier sid = new SecurityIdentifier((byte[])group.Properties["objectSid"][0], 0);
                                ADGroup g = accounts.FindGroupBySid(sid.Value);
                                if (g != null)
                                {
                                    if (!g.Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        g.Users.Add(userName);
                                    }
                                }
                                // The group name goes into the result whether or not the group was
                                // found in accounts. A group whose SID or name can't be read is
                                // skipped by the empty catch, and the loop continues.
                                result.Add((string)group.Properties["name"][0]);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Handles the primary group separately from the Groups enumeration. Its SID is
                    // rebuilt from the domain SID plus the relative ID in primaryGroupID: domain
                    // SID "S-1-5-21-1-2-3" with primaryGroupID 513 gives "S-1-5-21-1-2-3-513". A
                    // null domainSid skips this step.
                    if (!String.IsNullOrEmpty(domainSid) && userEntry.Properties.Contains("primaryGroupID"))
                    {
                        try
                        {
                            SecurityIdentifier sid = new SecurityIdentifier(domainSid + "-" + userEntry.Properties["primaryGroupID"][0].ToString());
                            ADGroup g = accounts.FindGroupBySid(sid.Value);
                            // gn starts as the SID string. It is replaced by the loaded group's
                            // name when a group matches.
                            string gn = sid.Value;
                            if (g != null)
                            {
                                if (!g.Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                                {
                                    g.Users.Add(userName);
                                }
                                gn = g.Name;
                            }
                            else
                            {
                                //well-known primary groups
                                switch ((int)userEntry.Properties["primaryGroupID"][0])
                                {
                                    // When no loaded group matches, this fixed table maps
                                    // well-known relative IDs to group names. Any other ID returns
                                    // at once with the names gathered so far, so nothing is added
                                    // for the primary group.
                                    case 512:
                                        gn = "Domain Admins";
                                        break;
                                    case 513:
                                        gn = "Domain Users";
                                        break;
                                    case 514:
                                        gn = "Domain Guests";
                                        break;
                                    case 515:
                                        gn = "Domain Computers";
                                        break;
                                    case 516:
                                        gn = "Domain Controllers";
                                        break;
                                    case 517:
                                        gn = "Cert Publishers";
                                        break;
                                    case 518:
                                        gn = "Schema Admins";
                                        break;
                                    case 519:
                                        gn = "Enterprise Admins";
                                        break;
                                    case 520:
                                        gn = "Group Policy Creator Owners";
                                        break;
                                    case 553:
                                        gn = "RAS and IAS Servers";
                                        break;
                                    default:
                                        return result;
                                }
                            }
                            result.Add(gn);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
            else
            {
                //domain user
                List<SecurityIdentifier> sids = new List<SecurityIdentifier>();

                try
                {
                    string domainMemberPath = userEntry.Path;
                    int index = domainMemberPath.IndexOf('/', 8);
                    if (index >= 0)
                    {
                        domainMemberPath = domainMemberPath.Remove(index);
                    }

                    // memberOf is reloaded from the directory rather than taken from whatever the
                    // entry already cached.
                    userEntry.RefreshCache(new string[] { "memberOf" });
                    foreach (string memberPath in userEntry.Properties["memberOf"])
                    {
                        // A group already in accounts is matched by distinguished name, and its
                        // name and SID are recorded. The SID list later lets the tokenGroups pass
                        // skip groups found here.
                        ADGroup g = accounts.FindGroupByDN(memberPath);
                        if (g != null)
                        {
                            g.Users.Add(userName);
                            result.Add(g.Name);
                            sids.Add(g.ObjectSid);
                        }
                        else
                        {
                            // A group missing from accounts is bound directly under the server
                            // prefix with the same credentials, so its SID and name can be read.
                            // The SID is then looked up in accounts as a second way to match.
                            using (DirectoryEntry group = new DirectoryEntry(domainMemberPath + "/" + memberPath))
                            {
                                if (!String.IsNullOrEmpty(user))
                                {
                                    group.Username = user;
                                    if (password != null)
                                    {
                                        group.Password = password;
                                    }
                                }
                                // If binding or reading this group fails, the exception leaves the
                                // foreach for the outer catch, so the remaining memberOf values
                                // are not processed.
                                group.RefreshCache();

                                SecurityIdentifier sid = new SecurityIdentifier((byte[])group.Properties["objectSid"][0], 0);
                                ADGroup g2 = accounts.FindGroupBySid(sid.Value);
                                if (g2 != null && !g2.Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                                {
                                    g2.Users.Add(userName);
                                }

                                result.Add((string)group.Properties["name"][0]);
                                sids.Add(sid);
                            }
                        }
                    }
                }
                catch
                {
                }

                //primaryGroupID
                try
                {
                    // primaryGroupID is refreshed explicitly before use. Any failure in this block
                    // is swallowed, and the tokenGroups pass still runs.
                    userEntry.RefreshCache(new string[] { "primaryGroupID" });
                    if (!String.IsNullOrEmpty(domainSid) && userEntry.Properties.Contains("primaryGroupID"))
                    {
                        try
                        {
                            // The primary group SID is rebuilt as in the local branch. When no
                            // loaded group matches, the SID is translated to an account name,
                            // cutting the prefix before '\' or the suffix from '@'. For example,
                            // "CORP\Domain Users" gives "Domain Users" and "grp@corp" gives "grp".
                            // If translation fails, the SID string itself is kept as the name.
                            SecurityIdentifier sid = new SecurityIdentifier(domainSid + "-" + userEntry.Properties["primaryGroupID"][0].ToString());
                            string gn = sid.Value;
                            ADGroup ag = accounts.FindGroupBySid(sid.Value);
                            if (ag != null)
                            {
                                ag.Users.Add(userName);
                                gn = ag.Name;
                            }
                            else
                            {
                                try
                                {
                                    gn = sid.Translate(typeof(NTAccount)).ToString();
                                    if (gn.Contains('\\'))
                                    {
                                        gn = gn.Split('\\')[1];
                                    }
                                    else
                                        if (gn.Contains('@'))
                                        {
                                            gn = gn.Split('@')[0];
                                        }
                                }
                                catch
                                {
                                }
                            }
                            result.Add(gn);
                            // Recording this SID lets the tokenGroups pass below skip the primary
                            // group.
                            sids.Add(sid);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                //tokenGroups
                userEntry.RefreshCache(new string[] { "tokenGroups" });
                // The refresh above requests tokenGroups explicitly, because it is a constructed
                // attribute. It lists the SIDs of the account's groups, including nested ones.
                // Unlike the earlier steps, a failure of that refresh is not caught here and
                // propagates to the caller.
                foreach (byte[] tokenGroup in userEntry.Properties["tokenGroups"])
                {
                    try
                    {
                        SecurityIdentifier sid = new SecurityIdentifier(tokenGroup, 0);
                        // SIDs already recorded from memberOf or the primary group are skipped, so
                        // each group appears once. SecurityIdentifier equality compares SID
                        // values, so List.Contains matches equal SIDs from different instances.
                        if (!sids.Contains(sid))
                        {
                            string name = sid.Value;
                            ADGroup g = accounts.FindGroupBySid(sid.Value);
                            if (g != null)
                            {
                                g.Users.Add(userName);
                                name = g.Name;
                            }
                            else
                            {
                                try
                                { 
                                    // An unmatched SID is translated as above, but here the '\'
                                    // and '@' cuts are tried one after the other. If translation
                                    // fails, the raw SID string is added.
                                    name = sid.Translate(typeof(NTAccount)).ToString();
                                    if (name.Contains('\\'))
                                    {
                                        name = name.Split('\\')[1];
                                    }
                                    if (name.Contains('@'))
                                    {
                                        name = name.Split('@')[0];
                                    }
                                }
                                catch
                                {
                                }
                            }
                            result.Add(name);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves groups for a user read by DirectorySearcher. Unlike the DirectoryEntry
        /// overload, it returns only groups already present in accounts and adds userName to each
        /// one's Users list; unknown groups are ignored. It depends on FillGroups having filled
        /// accounts.ADGroups beforehand.
        /// </summary>
        private static List<string> GetGroups(SearchResult user, string userName, ref ADAccounts accounts)
        {
            List<string> result = new List<string>();

            if (user == null)
            {
                return result;
            }

            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();

            //memberOf
            if (user.Properties.Contains("memberOf"))
            {
                // memberOf comes from the search result, which holds it because FillUsers requests
                // it. Matched SIDs are kept so tokenGroups does not add the same group again.
                foreach (string memberPath in user.Properties["memberOf"])
                {
                    ADGroup g = accounts.FindGroupByDN(memberPath);
                    if (g != null)
                    {
                        g.Users.Add(userName);
                        result.Add(g.Name);
                        sids.Add(g.ObjectSid);
                    }
                }
            }

            try
            {
                // A separate entry is bound to read tokenGroups, because that constructed
                // attribute is not returned by a subtree search. Any failure to bind or refresh is
                // swallowed, leaving only the memberOf groups.
                using (DirectoryEntry userEntry = user.GetDirectoryEntry())
                {
                    //tokenGroups
                    userEntry.RefreshCache(new string[] { "tokenGroups" });
                    if (userEntry.Properties.Contains("tokenGroups"))
                    {
                        foreach (byte[] tokenGroup in userEntry.Properties["tokenGroups"])
                        {
                            try
                            {
                                SecurityIdentifier sid = new SecurityIdentifier(tokenGroup, 0);
                                if (!sids.Contains(sid))
                                {
                                    ADGroup g = accounts.FindGroupBySid(sid.Value);
                                    if (g != null)
                                    {
                                        g.Users.Add(userName);
                                        result.Add(g.Name);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Searches the subtree under deRoot for user objects and turns each result into an ADUser
        /// with its groups. It replaces accounts.ADUsers with a new list, so users already held by
        /// that object are dropped. It needs accounts.ADGroups filled first, because group
        /// resolution looks groups up there.
        /// </summary>
        private static void FillUsers(DirectoryEntry deRoot, ref ADAccounts accounts)
        {
            OnADAccountsStartLoad(new ADAccountsStartLoadEventArgs(ADAccountsLoadingInfo.UsersOnly, deRoot.Path, deRoot.Username));

            if (accounts == null)
            {
                accounts = new ADAccounts();
            }
            accounts.ADUsers = new System.Collections.Generic.List<ADUser>();

            // The filter pairs objectCategory=person with objectClass=user, which selects user
            // accounts and leaves out computer objects. Only the listed attributes are loaded, and
            // GetGroups needs memberOf among them.
            using (DirectorySearcher userSearcher = new DirectorySearcher(deRoot, "(&(objectCategory=person)(objectClass=user))", new string[] { "objectSid", "sAMAccountName", "mail", "description", "homeDirectory", "memberOf" }))
            {
                // A PageSize above zero makes the searcher page through results, so result sets
                // larger than the server's per-query limit are still read in full.
                userSearcher.PageSize = PageSize;
                userSearcher.Asynchronous = Asynchronous;
                ADAccountsProcessLoadEventArgs e = null;

                using (SearchResultCollection users = userSearcher.FindAll())
                foreach (SearchResult user in users)
                {
                    // The progress args are created and announced only on the first result, so an
                    // empty search raises no progress event. That one object is then updated after
                    // every user.
                    if (e == null)
                    {
                        e = new ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo.UsersOnly);
                        OnADAccountsProcessLoad(e);
                    }

                    try
                    {
                        // objectSid and sAMAccountName are required. A result lacking either
                        // throws on the index or cast and is skipped by the empty catch, as is any
                        // user whose group resolution throws. mail, description and homeDirectory
                        // are optional.
                        ADUser adUser = new ADUser((byte[])user.Properties["objectSid"][0], (string)user.Properties["sAMAccountName"][0]);
                        if (user.Properties.Contains("mail"))
                            adUser.Email = (string)user.Properties["mail"][0];
                        if (user.Properties.Contains("description"))
                            adUser.CustomField = (string)user.Properties["description"][0];
                        if (user.Properties.Contains("homeDirectory"))
                            adUser.HomeFolder = (string)user.Properties["homeDirectory"][0];
                        adUser.Groups = GetGroups(user, adUser.Name, ref accounts);
                        accounts.ADUsers.Add(adUser);
                        e.UsersLoaded++;
                        OnADAccountsProcessLoad(e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the sAMAccountName of each direct member whose schema class is "user". Each
        /// member DN is bound on the group's server with the given credentials. Members that can't
        /// be bound or read are skipped, and nested groups and other object classes are left out. A
        /// null entry gives an empty list.
        /// </summary>
        private static List<string> GetUsers(DirectoryEntry groupEntry, string user, string password)
        {
            List<string> result = new List<string>();
            if (groupEntry == null)
            {
                return result;
            }

            try
            {
                //member
                if (groupEntry.Properties.Contains("member"))
                {
                    // Trims the group path back to its server prefix, the same way as in
                    // GetGroups.
                    string domainMemberPath = groupEntry.Path;
                    int index = domainMemberPath.IndexOf('/', 8);
                    if (index >= 0)
                    {
                        domainMemberPath = domainMemberPath.Remove(index);
                    }

                    foreach (object member in groupEntry.Properties["member"])
                    {
                        try
                        {
                            using (DirectoryEntry userEntry = new DirectoryEntry(domainMemberPath + "/" + (string)member))
                            {
                                if (!String.IsNullOrEmpty(user))
                                {
                                    userEntry.Username = user;
                                    if (password != null)
                                    {
                                        userEntry.Password = password;
                                    }
                                }
                                if (String.Compare(userEntry.SchemaClassName, "user", true) == 0)
                                    result.Add((string)userEntry.Properties["sAMAccountName"][0]);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Reads Win32_UserAccount through an existing scope into a new accounts.ADUsers list,
        /// connecting first if the scope is not yet connected. A null scope returns without
        /// touching accounts.
        /// </summary>
        private static void FillUsersUsingWMI(ManagementScope scope, ref ADAccounts accounts)
        {
            if (scope == null)
                return;

            if (accounts == null)
            {
                accounts = new ADAccounts();
            }
            accounts.ADUsers = new System.Collections.Generic.List<ADUser>();

            if (!scope.IsConnected)
                scope.Connect();

            using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_UserAccount")))
            {
                // ReturnImmediately and BlockSize take the same static settings that the LDAP
                // searchers use as Asynchronous and PageSize.
                moSearcher.Options.ReturnImmediately = ADManagementHelper.Asynchronous;
                moSearcher.Options.BlockSize = ADManagementHelper.PageSize;

                using (ManagementObjectCollection moCollection = moSearcher.Get())
                {
                    // Unlike the LDAP loaders, this raises the progress event once before
                    // enumeration, even when no users come back.
                    ADAccountsProcessLoadEventArgs e = new ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo.UsersOnly);
                    OnADAccountsProcessLoad(e);

                    foreach (ManagementObject mo in moCollection)
                    {
                        try
                        {
                            // WMI gives the SID as a string, so the string-taking ADUser
                            // constructor is used. The WMI object path is stored as
                            // DistinguishedName because FillAccountsUsingWMI looks users up by
                            // that string with FindUserByDN.
                            ADUser adUser = new ADUser((string)mo["SID"], (string)mo["Name"]);
                            adUser.CustomField = (string)mo["Description"];
                            adUser.DistinguishedName = mo.Path.ToString();
                            accounts.ADUsers.Add(adUser);
                            e.UsersLoaded++;
                            OnADAccountsProcessLoad(e);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads Win32_Group into a new accounts.ADGroups list, the group counterpart of
        /// FillUsersUsingWMI. The object path is stored as DistinguishedName so membership rows can
        /// find the group with FindGroupByDN.
        /// </summary>
        private static void FillGroupsUsingWMI(ManagementScope scope, ref ADAccounts accounts)
        {
            if (scope == null)
                return;

            if (accounts == null)
            {
                accounts = new ADAccounts();
            }
            accounts.ADGroups = new System.Collections.Generic.List<ADGroup>();

            if (!scope.IsConnected)
                scope.Connect();

            using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_Group")))
            {
                moSearcher.Options.ReturnImmediately = ADManagementHelper.Asynchronous;
                moSearcher.Options.BlockSize = ADManagementHelper.PageSize;

                using (ManagementObjectCollection moCollection = moSearcher.Get())
                {
                    ADAccountsProcessLoadEventArgs e = new ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo.GroupsOnly);
                    OnADAccountsProcessLoad(e);

                    foreach (ManagementObject mo in moCollection)
                    {
                        try
                        {
                            ADGroup adGroup = new ADGroup((string)mo["SID"], (string)mo["Name"]);
                            adGroup.CustomField = (string)mo["Description"];
                            adGroup.DistinguishedName = mo.Path.ToString();
                            accounts.ADGroups.Add(adGroup);
                            e.GroupsLoaded++;
                            OnADAccountsProcessLoad(e);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads groups, then users, then memberships over WMI from the namespace path built by
        /// GetSourcePath. Credentials go into ConnectionOptions only when user holds non-whitespace
        /// text. The scope is connected once here and reused by both fill methods, which skip
        /// Connect when it is already connected. A blank path returns without raising any event.
        /// </summary>
        private static void FillAccountsUsingWMI(string cimv2path, ref ADAccounts accounts, string user, string password)
        {
            if (String.IsNullOrEmpty(cimv2path) || cimv2path.Trim().Length == 0)
                return;

            OnADAccountsStartLoad(new ADAccountsStartLoadEventArgs(cimv2path, user));

            ManagementScope scope = null;
            if (!String.IsNullOrEmpty(user) && user.Trim().Length > 0)
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Username = user;
                options.Password = password;

                scope = new ManagementScope(cimv2path, options);
            }
            else
                scope = new ManagementScope(cimv2path);
            // Connection failures propagate to GetAccounts, which raises the end event with the
            // exception and rethrows.
            scope.Connect();

            // Both collections must be complete before the Win32_GroupUser pass, because every row
            // is resolved against them.
            FillGroupsUsingWMI(scope, ref accounts);
            FillUsersUsingWMI(scope, ref accounts);

            using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_GroupUser")))
            {
                moSearcher.Options.ReturnImmediately = ADManagementHelper.Asynchronous;
                moSearcher.Options.BlockSize = ADManagementHelper.PageSize;

                using (ManagementObjectCollection moCollection = moSearcher.Get())
                {
                    ADAccountsCoordinateEventArgs e = new ADAccountsCoordinateEventArgs();
                    // A ViewedAccounts value of -1 tells handlers that the coordination phase is
                    // starting. It is reset to 0 before rows are counted.
                    e.ViewedAccounts = -1;
                    OnADAccountsCoordinate(e);
                    e.ViewedAccounts = 0;

                    foreach (ManagementObject mo in moCollection)
                    {
                        try
                        {
                            // Each Win32_GroupUser row pairs a group reference (GroupComponent)
                            // with a member reference (PartComponent). A row read without error
                            // always counts as viewed. It counts as coordinated only when both
                            // references resolve, and then the link is written on both the group
                            // and the user.
                            ADGroup g = accounts.FindGroupByDN(mo["GroupComponent"].ToString());
                            if (g != null)
                            {
                                ADUser u = accounts.FindUserByDN(mo["PartComponent"].ToString());
                                if (u != null)
                                {
                                    g.Users.Add(u.Name);
                                    u.Groups.Add(g.Name);
                                    e.CoordinatedAccounts++;
                                }
                            }
                            e.ViewedAccounts++;
                            OnADAccountsCoordinate(e);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private static void FillAccountsFromWinNT(DirectoryEntry deRoot, ref ADAccounts accounts)
        {
            OnADAccountsStartLoad(new ADAccountsStartLoadEventArgs(deRoot.Path, deRoot.Username));

            if (accounts == null)
            {
                accounts = new ADAccounts();
            }

            ADAccountsProcessLoadEventArgs e = null;

            foreach (DirectoryEntry account in deRoot.Children)
            {
                // As in FillUsers, progress is announced on the first child only. One args object
                // then counts both groups and users.
                if (e == null)
                {
                    e = new ADAccountsProcessLoadEventArgs();
                    OnADAccountsProcessLoad(e);
                }

                if (String.Compare(account.SchemaClassName, "group", true) == 0)
                {
                    //group
                    try
                    {
                        // The group's SID and name are read, and members come from the ADSI
                        // Members method, keeping only user-class members by name. A failure
                        // anywhere in this block drops the whole group.
                        ADGroup gr = new ADGroup((byte[])account.Properties["objectSid"][0], account.Name);
                        if (account.Properties.Contains("description"))
                            gr.CustomField = (string)account.Properties["description"][0];

                        object members = account.Invoke("Members", null);
                        foreach (object member in (IEnumerable)members)
                        {
                            using (DirectoryEntry userEntry = new DirectoryEntry(member))
                            {
                                if (String.Compare(userEntry.SchemaClassName, "user", true) == 0)
                                    gr.Users.Add(userEntry.Name);
                            }
                        }

                        accounts.ADGroups.Add(gr);
                        e.GroupsLoaded++;
                        OnADAccountsProcessLoad(e);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (String.Compare(account.SchemaClassName, "user", true) == 0)
                    {
                        //user
                        try
                        {
                            ADUser u = new ADUser((byte[])account.Properties["objectSid"][0], account.Name);
                            if (account.Properties.Contains("description"))
                                u.CustomField = (string)account.Properties["description"][0];
                            if (account.Properties.Contains("homeDirectory"))
                                u.HomeFolder = (string)account.Properties["homeDirectory"][0];
                            // The domain SID comes from the user's own SID: "S-1-5-21-1-2-3-1001"
                            // gives "S-1-5-21-1-2-3". When the SID has no account domain,
                            // AccountDomainSid is null and reading Value throws. That leaves
                            // domainSid null, and GetGroups then skips the primary-group step.
                            string domainSid = null;
                            try
                            {
                                domainSid = u.ObjectSid.AccountDomainSid.Value;
                            }
                            catch
                            {
                            }
                            // A group enumerated after this user is not yet in accounts, so it is
                            // not linked by SID here. Its own Members pass still records the user,
                            // and the name check in GetGroups prevents doubles.
                            u.Groups = GetGroups(account, domainSid, u.Name, ref accounts, null, null);
                            accounts.ADUsers.Add(u);
                            e.UsersLoaded++;
                            OnADAccountsProcessLoad(e);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches the subtree for group objects into a new accounts.ADGroups list, replacing any
        /// earlier one. distinguishedName is read because GetGroups matches memberOf values against
        /// it.
        /// </summary>
        private static void FillGroups(DirectoryEntry deRoot, ref ADAccounts accounts)
        {
            OnADAccountsStartLoad(new ADAccountsStartLoadEventArgs(ADAccountsLoadingInfo.GroupsOnly, deRoot.Path, deRoot.Username));

            if (accounts == null)
            {
                accounts = new ADAccounts();
            }
            accounts.ADGroups = new System.Collections.Generic.List<ADGroup>();

            using (DirectorySearcher groupSearcher = new DirectorySearcher(deRoot, "(&(objectCategory=group)(objectClass=group))", new string[] { "objectSid", "name", "mail", "description", "distinguishedName" }))
            {
                groupSearcher.PageSize = PageSize;
                groupSearcher.Asynchronous = Asynchronous;
                ADAccountsProcessLoadEventArgs e = null;

                using (SearchResultCollection groups = groupSearcher.FindAll())
                foreach (SearchResult group in groups)
                {
                    if (e == null)
                    {
                        e = new ADAccountsProcessLoadEventArgs(ADAccountsLoadingInfo.GroupsOnly);
                        OnADAccountsProcessLoad(e);
                    }

                    try
                    {
                        // objectSid, name and distinguishedName are required, and a result lacking
                        // any of them is skipped by the empty catch. mail and description are
                        // optional.
                        ADGroup adGroup = new ADGroup((byte[])group.Properties["objectSid"][0], (string)group.Properties["name"][0]);
                        if (group.Properties.Contains("mail"))
                            adGroup.Email = (string)group.Properties["mail"][0];
                        if (group.Properties.Contains("description"))
                            adGroup.CustomField = (string)group.Properties["description"][0];
                        adGroup.DistinguishedName = (string)group.Properties["distinguishedName"][0];
                        accounts.ADGroups.Add(adGroup);
                        e.GroupsLoaded++;
                        OnADAccountsProcessLoad(e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves all ADAccounts from the particular Active Directory domain.
        /// </summary>
        /// <param name="ldap">Specifies AD path.</param>
        /// <param name="user">Specifies user name.</param>
        /// <param name="password">Specifies password.</param>
        /// <returns>
        /// Returns ADAccounts instance which consists of all accounts from the specified domain.
        /// </returns>
        public static ADAccounts GetAccounts(string ldap, string user, string password)
        {
            // Each call fills a new ADAccounts, so no results carry over between calls.
            ADAccounts accounts = new ADAccounts();

            ADSearchProviders provider = ADSearchProviders.LDAP;
            // The initial provider value is always overwritten by GetSourcePath's out parameter.
            string sourcePath = GetSourcePath(ldap, out provider);

            switch (provider)
            {
                case ADSearchProviders.WMI:
                    try
                    {
                        // The WMI path raises one end event holding both counts. On failure it
                        // raises the end event with the exception, then throws a plain Exception
                        // carrying the original message and the original's InnerException.
                        FillAccountsUsingWMI(sourcePath, ref accounts, user, password);
                        OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(accounts.ADUsers.Count, accounts.ADGroups.Count, sourcePath, user));
                    }
                    catch (Exception ex)
                    {
                        OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ex, sourcePath, user));
                        throw new Exception(ex.Message, ex.InnerException);
                    }
                    break;

                case ADSearchProviders.WinNT:
                    using (DirectoryEntry deRoot = GetDERoot(sourcePath, user, password))
                    {
                        try
                        {
                            // The WinNT path reports one combined end event, like WMI. The root
                            // entry is disposed when the branch ends.
                            FillAccountsFromWinNT(deRoot, ref accounts);
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(accounts.ADUsers.Count, accounts.ADGroups.Count, sourcePath, user));
                        }
                        catch (Exception ex)
                        {
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ex, sourcePath, user));
                            throw new Exception(ex.Message, ex.InnerException);
                        }
                    }
                    break;

                default: //LDAP
                    using (DirectoryEntry deRoot = GetDERoot(sourcePath, user, password))
                    {
                        try
                        {
                            // Groups are loaded first, because FillUsers resolves memberships
                            // against groups already loaded, by DN and SID. Each phase raises its
                            // own end event. If the groups phase throws, the users phase is never
                            // attempted.
                            FillGroups(deRoot, ref accounts);
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo.GroupsOnly, accounts.ADGroups.Count, sourcePath, user));
                        }
                        catch (Exception ex)
                        {
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo.GroupsOnly, ex, sourcePath, user));
                            throw new Exception(ex.Message, ex.InnerException);
                        }

                        try
                        {
                            FillUsers(deRoot, ref accounts);
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo.UsersOnly, accounts.ADUsers.Count, sourcePath, user));
                        }
                        catch (Exception ex)
                        {
                            OnADAccountsEndLoad(new ADAccountsEndLoadEventArgs(ADAccountsLoadingInfo.UsersOnly, ex, sourcePath, user));
                            throw new Exception(ex.Message, ex.InnerException);
                        }
                    }
                    break;
            }

            return accounts;
        }
        
        /// <summary>
        /// Retrieves all ADAccounts from the particular Active Directory domain.
        /// </summary>
        /// <param name="ldap">Specifies AD path.</param>
        /// <returns>
        /// Returns ADAccounts instance which consists of all accounts from the specified domain.
        /// </returns>
        public static ADAccounts GetAccounts(string ldap)
        {
            // Null credentials make every bind use the current process identity.
            return GetAccounts(ldap, null, null);
        }

        /// <summary>
        /// Retrieves all ADAccounts from local Active Directory domain.
        /// </summary>
        /// <returns>
        /// Returns ADAccounts instance which consists of all accounts from local AD domain.
        /// </returns>
        public static ADAccounts GetAccounts()
        {
            // A null path makes GetSourcePath choose LDAP on this machine's name.
            return GetAccounts(null);
        }

        /// <summary>
        /// Saves ADAccounts object into the disk in XML format.
        /// </summary>
        /// <param name="accounts">Specifies ADAccounts object.</param>
        /// <param name="filePath">Specifies path to xml file.</param>
        /// <param name="needSorting">Specifies whether the accounts need to be sorted before saving.</param>
        public static void SaveAccountsToFile(ADAccounts accounts, string filePath, bool needSorting)
        {
            lock (lockAccountsFile)
            {
                XmlSerializer reader = new XmlSerializer(typeof(ADAccounts));
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from writing
                // xsi and xsd namespace declarations on the root element.
                namespaces.Add(String.Empty, String.Empty);

                if (needSorting)
                {
                    // Sort reorders the caller's own lists in place with the element types'
                    // default comparison, so the new order is still visible after the call. Null
                    // or empty lists are left untouched.
                    if (accounts.ADUsers != null && accounts.ADUsers.Count > 0)
                        accounts.ADUsers.Sort();
                    if (accounts.ADGroups != null && accounts.ADGroups.Count > 0)
                        accounts.ADGroups.Sort();
                }

                // FileMode.Create overwrites an existing file or creates a new one. The stream is
                // closed when serialization ends, even if it throws.
                using(FileStream filestream = new FileStream(filePath, System.IO.FileMode.Create))
                {
                    reader.Serialize(filestream, accounts, namespaces);
                }
            }
        }
        
        /// <summary>
        /// Saves ADAccounts object into the disk in XML format.
        /// </summary>
        /// <param name="accounts">Specifies ADAccounts object.</param>
        /// <param name="filePath">Specifies path to xml file.</param>
        public static void SaveAccountsToFile(ADAccounts accounts, string filePath)
        {
            SaveAccountsToFile(accounts, filePath, false);
        }

        /// <summary>
        /// Loads ADAccounts object from XML file.
        /// </summary>
        /// <param name="filePath">Specifies path to xml file.</param>
        /// <returns>
        /// Returns ADAccounts object.
        /// </returns>
        public static ADAccounts LoadAccountsFromFile(string filePath)
        {
            // Returns null when the file does not exist. The existence check runs before the lock
            // is taken. Deserialization errors propagate to the caller.
            ADAccounts result = null;

            if (System.IO.File.Exists(filePath))
            {
                lock (lockAccountsFile)
                {
                    XmlSerializer reader = new XmlSerializer(typeof(ADAccounts));
                    using (XmlTextReader filestream = new XmlTextReader(filePath))
                    {
                        // A null XmlResolver stops the reader from resolving external resources,
                        // such as a DTD referenced by the file.
                        filestream.XmlResolver = null;
                        result = (ADAccounts)reader.Deserialize(filestream);
                    }
                }
            }

            return result;
        }
    }
}
