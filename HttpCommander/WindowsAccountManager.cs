/*
 * Answers account questions from Windows and Active Directory, with the source picked once in the
 * constructor from the readWindowsUsersGroupMembership app setting. In Current mode, calls go to
 * ADAccountManager for group names, home folder, password checks, user and group lists, shared
 * folders and password changes. Com mode uses a late-bound COM object for group names and the home
 * folder only. None, Service and unknown settings make those lookups return empty lists, null or
 * Failure. GetUsers and GetGroups fill SID-keyed caches on their first call, and the two DACL
 * methods read those caches to turn access rules into names with a short rights string.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using HttpCommander;
using System.Reflection;
using System.Configuration;

namespace HttpCommander
{

    public class WindowsAccountManager : IAccountManager
    {
        /// <summary>
        /// Optional LDAP container from app settings; when it is empty, COM lookups go by domain
        /// instead, and it is also passed to the ADAccountManager lookups.
        /// </summary>
        private string ldapContainer;
        ReadMembership readMembership;
        /// <summary>
        /// SID-keyed caches: null means not loaded yet. Once GetUsers or GetGroups has run they
        /// stay non-null, even when empty, and this class never reloads them.
        /// </summary>
        private Dictionary<SecurityIdentifier, User> sidUserList = null;
        private Dictionary<SecurityIdentifier, Group> sidGroupList = null;

        public WindowsAccountManager()
        {
            ldapContainer = ConfigurationManager.AppSettings["ldapContainer"];

            //readWindowsUsersGroupMembership
            string readW = ConfigurationManager.AppSettings["readWindowsUsersGroupMembership"];
            // The match ignores case, so "COM" and "com" both select Com; a missing, empty or
            // unknown value gives None. "service" selects Service, which no switch in this class
            // lists, so it returns the same results as None.
            if (readW != null && !String.IsNullOrEmpty(readW))
            {
                if (String.Compare(readW, "no", true) == 0 || String.Compare(readW, "none", true) == 0)
                {
                    readMembership = ReadMembership.None;
                }
                else if (String.Compare(readW, "service", true) == 0)
                {
                    readMembership = ReadMembership.Service;
                }
                else if (String.Compare(readW, "com", true) == 0)
                {
                    readMembership = ReadMembership.Com;
                }
                else if (String.Compare(readW, "current", true) == 0)
                {
                    readMembership = ReadMembership.Current;
                }
                else
                {
                    readMembership = ReadMembership.None;
                }
            }
            else
            {
                readMembership = ReadMembership.None;
            }
        }

        public IEnumerable<IGroupIdentity> GetUserGroupIdentities(IIdentity identity)
        {
            // Group names are fetched at once; the mapping to identities through AccountUtils runs
            // only as the caller enumerates the result.
            return GetGroupsNames(identity.Name).Select(name => AccountUtils.GetGroupIdentity(name));
        }

        public List<string> GetGroupsNames(string userName)
        {
            try
            {
                switch (readMembership)
                {
                    case ReadMembership.None:
                        return new List<string>();

                    // Creates the COM class by ProgID and calls ADGetInfo with the domain, or
                    // LDAPADGetInfo with the LDAP container when one is set. Both calls get the
                    // current user from Utils rather than the userName argument. The first
                    // argument is 6 here and 3 in GetHomeFolder.
                    case ReadMembership.Com:
                        Type myType = Type.GetTypeFromProgID("HTTPCommanderGroupsReader.MainClass");
                        object obj1 = Activator.CreateInstance(myType);
                        object[] prm = new object[] { 0, 0, 0 };
                        object retVal1;
                        if (String.IsNullOrEmpty(ldapContainer))
                        {
                            prm[0] = 6;
                            prm[1] = Utils.CurrentUserDomain;
                            prm[2] = Utils.CurrentUserName;
                            retVal1 = myType.InvokeMember("ADGetInfo", BindingFlags.InvokeMethod, null, obj1, prm);
                        }
                        else
                        {
                            prm[0] = 6;
                            prm[1] = ldapContainer;
                            prm[2] = Utils.CurrentUserName;
                            retVal1 = myType.InvokeMember("LDAPADGetInfo", BindingFlags.InvokeMethod, null, obj1, prm);
                        }
                        // The COM result must be an object array; null entries are dropped and the
                        // rest go through ToString, so {"Staff", null, "Admins"} gives ["Staff",
                        // "Admins"].
                        object[] values = (object[])retVal1;

                        List<string> res = new List<string>(values.Length);
                        for (int i = 0; i < values.Length; i++)
                        {
                            object value = values[i];
                            if (value != null)
                                res.Add(value.ToString());
                        }

                        return res;

                    case ReadMembership.Current:
                        // Asks ADAccountManager for userName's groups in the current user's domain
                        // and passes the UseUniversalWayToReadGroups setting through.
                        return new List<string>(ADAccountManager.GetGroups(userName, Utils.CurrentUserDomain, ldapContainer, Utils.UserSettings.UseUniversalWayToReadGroups));

                    default:
                        return new List<string>();
                }
            }
            catch (Exception ex)
            {
                // A missing ProgID, a COM failure or a wrong result type all end here, and the
                // caller gets an empty list instead of an exception.
                Utils.LogError(ex);
                return new List<string>();
            }
        }

        public string GetHomeFolder(string userName)
        {
            try
            {
                switch (readMembership)
                {
                    case ReadMembership.None:
                        return null;

                    case ReadMembership.Com:
                        Type myType = Type.GetTypeFromProgID("HTTPCommanderGroupsReader.MainClass");
                        object obj1 = Activator.CreateInstance(myType);
                        object[] prm = new object[] { 0, 0, 0 };

                        object retVal1;
                        if (String.IsNullOrEmpty(ldapContainer))
                        {
                            prm[0] = 3;
                            prm[1] = Utils.CurrentUserDomain;
                            prm[2] = Utils.CurrentUserName;
                            retVal1 = myType.InvokeMember("ADGetInfo", BindingFlags.InvokeMethod, null, obj1, prm);
                        }
                        else
                        {
                            prm[0] = 3;
                            prm[1] = ldapContainer;
                            prm[2] = Utils.CurrentUserName;
                            retVal1 = myType.InvokeMember("LDAPADGetInfo", BindingFlags.InvokeMethod, null, obj1, prm);
                        }
                        // The COM result is cast to string; a result of another type throws, is
                        // caught below and gives null.
                        return (string)retVal1;

                    case ReadMembership.Current:
                        return ADAccountManager.GetHomeFolder(userName, Utils.CurrentUserDomain, ldapContainer);

                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
                return null;
            }
        }

        public ValidateUserResult ValidateUser(string name, string password, out IntPtr token)
        {
            // Assigned first, so the out value is IntPtr.Zero on every path that does not reach
            // ADAccountManager.
            token = IntPtr.Zero;
            try
            {
                // Only Current mode can return Success; Com, like None, reports Failure.
                switch (readMembership)
                {
                    case ReadMembership.None:
                        return ValidateUserResult.Failure;

                    case ReadMembership.Com:
                        return ValidateUserResult.Failure;

                    case ReadMembership.Current:
                        return (ADAccountManager.ValidateUser(name, password, out token)) ? ValidateUserResult.Success : ValidateUserResult.Failure;

                    default:
                        return ValidateUserResult.Failure;
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
                return ValidateUserResult.Failure;
            }
        }

        /// <summary>Checks a Windows account's password with a logon of the account.</summary>
        public static ValidateUserResult ValidateUserStatic(IUserIdentity identity, string password)
        {
            // Unlike the instance overloads, this ignores the configured mode and catches nothing,
            // so errors from ADAccountManager reach the caller.
            return ADAccountManager.ValidateUser(identity.Name, password) ? ValidateUserResult.Success : ValidateUserResult.Failure;
        }

        public ValidateUserResult ValidateUser(string name, string password)
        {
            try
            {
                switch (readMembership)
                {
                    case ReadMembership.None:
                        return ValidateUserResult.Failure;

                    case ReadMembership.Com:
                        return ValidateUserResult.Failure;

                    case ReadMembership.Current:
                        return (ADAccountManager.ValidateUser(name, password)) ? ValidateUserResult.Success : ValidateUserResult.Failure;

                    default:
                        return ValidateUserResult.Failure;
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
                return ValidateUserResult.Failure;
            }
        }

        public HttpCommander.User GetUser(string userName)
        {
            throw new NotImplementedException();
        }

        public bool ExistsUser(string name)
        {
            throw new NotImplementedException();
        }

        public bool UserHasEmail(string name)
        {
            throw new NotImplementedException();
        }

        public bool EmailUserPassword(string name)
        {
            throw new NotImplementedException();
        }

        public ValidateUserResult ValidateUserHash(string name, string passwordHash)
        {
            // Always Failure, so login by password hash never succeeds through this manager.
            return ValidateUserResult.Failure;
        }

        public List<String> GetSharedFolders()
        {
            List<string> list = new List<string>();

            try
            {
                string[] folders = null;

                // Only Current fills folders; the other modes leave it null, and the empty list is
                // returned.
                switch (readMembership)
                {
                    case ReadMembership.None:
                        break;

                    case ReadMembership.Com:
                        break;

                    case ReadMembership.Current:
                        folders = ADAccountManager.GetSharedFolders(Utils.CurrentUserDomain, ldapContainer);
                        break;
                }
                
                if (folders != null)
                    list = new List<string>(folders);
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
            return list;
        }

        private static string GenerateACLString(FileSystemAccessRule rule)
        {
            // A Deny rule yields only minus signs, because each flag also requires Allow.
            bool allow = rule.AccessControlType == AccessControlType.Allow;

            StringBuilder sb = new StringBuilder();
            sb.Append("f");
            // Each flag is + only when the rule holds every bit of that right. An Allow rule with
            // Modify gives "f- m+ e+ l+ r+ w+", because Modify contains ReadAndExecute, ReadData,
            // Read and Write but not all of FullControl.
            sb.Append(((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl && allow) ? "+" : "-");
            sb.Append(" m");
            sb.Append(((rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify && allow) ? "+" : "-");
            sb.Append(" e");
            sb.Append(((rule.FileSystemRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute && allow) ? "+" : "-");
            sb.Append(" l");
            sb.Append(((rule.FileSystemRights & FileSystemRights.ReadData) == FileSystemRights.ReadData && allow) ? "+" : "-");
            sb.Append(" r");
            sb.Append(((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read && allow) ? "+" : "-");
            sb.Append(" w");
            sb.Append(((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write && allow) ? "+" : "-");
            return sb.ToString();
        }
        /// <summary>
        /// Maps account names to GenerateACLString results for a folder's explicit and inherited
        /// access rules. An empty folder, an unresolvable path or a missing directory gives an
        /// empty map, and an error partway through returns what was gathered so far.
        /// </summary>
        public Dictionary<string, string> GetGroupsFromDACL(string folder)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();

            if (String.IsNullOrEmpty(folder))
                return res;

            string resFolder = null;
            try
            {
                resFolder = Utils.GetResultantPath(folder).Trim();
            }
            catch
            {
                return res;
            }

            // A bare drive such as "C:" gets a backslash, because Windows reads "C:" as the
            // current directory on that drive, not its root.
            if (resFolder.EndsWith(":"))
            {
                resFolder = resFolder + @"\";
            }

            DirectoryInfo dirInfo = null;
            try
            {
                dirInfo = new DirectoryInfo(resFolder);

                if (dirInfo != null && dirInfo.Exists)
                {
                    // Loads the group cache once; after this sidGroupList is non-null but may be
                    // empty.
                    if (sidGroupList == null)
                        GetGroups();

                    DirectorySecurity dirSecurity = dirInfo.GetAccessControl(AccessControlSections.Access);


                    // With a filled cache, only SIDs of cached groups are reported, under their
                    // cached names. With an empty cache, the rules are translated to account names
                    // instead, and every named account, user or group, is reported.
                    if (sidGroupList != null && sidGroupList.Count > 0)
                    {
                        foreach (FileSystemAccessRule r in dirSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                        {
                            if (r.IdentityReference is SecurityIdentifier)
                            {
                                SecurityIdentifier sid = r.IdentityReference as SecurityIdentifier;
                                // A name that appears in several rules keeps the string of the
                                // last one enumerated.
                                if (sidGroupList.ContainsKey(sid))
                                    res[sidGroupList[sid].Name] = GenerateACLString(r);
                            }
                        }
                    }
                    else
                    {
                        foreach (FileSystemAccessRule r in dirSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                        {
                            if (r.IdentityReference is NTAccount)
                            {
                                string name = r.IdentityReference.ToString();
                                // Drops the domain prefix: "DOMAIN\Staff" becomes "Staff".
                                if (name.Contains(@"\"))
                                    name = name.Split(new char[] { '\\' })[1];

                                res[name] = GenerateACLString(r);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
            return res;

        }

        /// <summary>
        /// Works the same way as GetGroupsFromDACL but against the user cache, so its fallback
        /// branch also reports every named account.
        /// </summary>
        public Dictionary<string, string> GetUsersFromDACL(string folder)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();

            if (String.IsNullOrEmpty(folder))
                return res;

            string resFolder = null;
            try
            {
                resFolder = Utils.GetResultantPath(folder).Trim();
            }
            catch
            {
                return res;
            }
            if (resFolder.EndsWith(":"))
            {
                resFolder = resFolder + @"\";
            }

            DirectoryInfo dirInfo = null;
            try
            {
                dirInfo = new DirectoryInfo(resFolder);

                if (dirInfo != null && dirInfo.Exists)
                {
                    // Loads the user cache once; a cache that is still empty after loading sends
                    // the method to the NTAccount branch.
                    if (sidUserList == null)
                        GetUsers();

                    DirectorySecurity dirSecurity = dirInfo.GetAccessControl(AccessControlSections.Access);

                    if (sidUserList != null && sidUserList.Count > 0)
                    {
                        foreach (FileSystemAccessRule r in dirSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                        {
                            if (r.IdentityReference is SecurityIdentifier)
                            {
                                SecurityIdentifier sid = r.IdentityReference as SecurityIdentifier;
                                if (sidUserList.ContainsKey(sid))
                                    res[sidUserList[sid].Name] = GenerateACLString(r);
                            }
                        }
                    }
                    else
                    {
                        foreach (FileSystemAccessRule r in dirSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                        {
                            if (r.IdentityReference is NTAccount)
                            {
                                string name = r.IdentityReference.ToString();
                                if (name.Contains(@"\"))
                                    name = name.Split(new char[] { '\\' })[1];

                                res[name] = GenerateACLString(r);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
            return res;
        }

        /// <summary>
        /// The cache is created before the lookup, so a failed or empty lookup is kept as an empty
        /// list and later calls return it without asking the directory again.
        /// </summary>
        public List<HttpCommander.User> GetUsers()
        {
            if (sidUserList != null)
                return sidUserList.Values.ToList();

            sidUserList = new Dictionary<SecurityIdentifier, User>();

            try
            {
                Dictionary<SecurityIdentifier, string> list = null;

                switch (readMembership)
                {
                    case ReadMembership.None:
                        break;

                    case ReadMembership.Com:
                        break;

                    case ReadMembership.Current:
                        list = ADAccountManager.GetUsers(Utils.CurrentUserDomain, ldapContainer);
                        break;
                }
                
                if (list != null)
                {
                    // Each user gets only a name; with a null password the User constructor
                    // computes no digest and stores no hash.
                    foreach (SecurityIdentifier sid in list.Keys)
                        sidUserList[sid] = new User(list[sid], null);
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
            return sidUserList.Values.ToList();
        }

        public List<HttpCommander.Group> GetGroups()
        {
            if (sidGroupList != null)
                return sidGroupList.Values.ToList();

            // Uses the same caching as GetUsers: the cache is created first, filled once and never
            // retried.
            sidGroupList = new Dictionary<SecurityIdentifier, Group>();

            try
            {
                Dictionary<SecurityIdentifier, string> list = null;

                switch (readMembership)
                {
                    case ReadMembership.None:
                        break;

                    case ReadMembership.Com:
                        break;

                    case ReadMembership.Current:
                        // Reads the groups of the whole domain, not those of one user; each
                        // becomes a Group with no members.
                        list = ADAccountManager.GetWholeDomainGroups(Utils.CurrentUserDomain, ldapContainer);
                        break;
                }
                
                if (list != null)
                {
                    foreach (SecurityIdentifier sid in list.Keys)
                        sidGroupList[sid] = new Group(list[sid]);
                }
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
            }
            return sidGroupList.Values.ToList();
        }

        public void AddUser(HttpCommander.User user)
        {
            throw new NotImplementedException();
        }

        public void AddUserWithDefaultGroups(User user)
        {
            throw new NotImplementedException();
        }

        public void DeleteUser(string userName)
        {
            throw new NotImplementedException();
        }

        public void UpdateUser(HttpCommander.User user, bool preservePassword)
        {
            throw new NotImplementedException();
        }

        public void RenameUser(string oldUserName, string newUserName)
        {
            throw new NotImplementedException();
        }

        public void ChangePassword(string userName, string oldPassword, string newPassword)
        {
            // Only Current mode can change a password; the change goes through ADAccountManager
            // with the current user's domain and the LDAP container, together with the old
            // password.
            if (readMembership != ReadMembership.Current)
                throw new NotImplementedException();

            ADAccountManager.ChangeUserPassword(userName, Utils.CurrentUserDomain, ldapContainer, oldPassword, newPassword);
        }

        public void SetPassword(string userName, string password)
        {
            throw new NotImplementedException();
        }

        public void AddGroup(HttpCommander.Group group)
        {
            throw new NotImplementedException();
        }

        public void DeleteGroup(string groupName)
        {
            throw new NotImplementedException();
        }

        public void UpdateGroup(HttpCommander.Group group)
        {
            throw new NotImplementedException();
        }

        public void RenameGroup(string oldGroupName, string newGroupName)
        {
            throw new NotImplementedException();
        }
    }
}
