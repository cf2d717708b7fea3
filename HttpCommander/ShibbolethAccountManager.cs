/*
 * Keeps an in-process list of users and groups, filled by the Shibboleth authentication module as
 * requests arrive, and answers lookup and membership queries from it. One shared instance is
 * exposed through Instance, and every read and write goes through the inherited accounts store.
 * Users and groups can only be added. Password checks, deletion, renaming, updates and password
 * changes throw NotSupportedException. Group members are stored as user names and are matched
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    public class ShibbolethAccountManager : CommonAccountManager, IAccountManager
    {
        /// <summary>
        /// Created once when the type initializes. The private constructor leaves Instance as the
        /// only way to reach the object.
        /// </summary>
        private static readonly ShibbolethAccountManager instance = new ShibbolethAccountManager();

        private ShibbolethAccountManager()
        {
        }

        public static ShibbolethAccountManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns the first stored group that AccountUtils judges equal, or null when the identity
        /// or the group list is null. The cast selects the group overload of Equals.
        /// </summary>
        Group GetGroup(GenericGroupIdentity identity)
        {
            if (identity == null || accounts.Groups == null)
                return null;

            return accounts.Groups.Find(group => AccountUtils.Equals(group.Identity, (IGroupIdentity)identity));
        }

        User GetUser(GenericUserIdentity identity)
        {
            if (identity == null || accounts.Users == null)
                return null;

            return accounts.Users.Find(x => AccountUtils.Equals(x.Identity, (IUserIdentity)identity));
        }

        /// <summary>
        /// Scans every group and collects the identities of those whose member names include the
        /// user's name, ignoring case. When the user or the group list is null it returns an empty
        /// list, never null.
        /// </summary>
        IEnumerable<IGroupIdentity> GetUserGroupIdentities(IUserIdentity userIdentity)
        {
            var userGroupIdentities = new List<IGroupIdentity>();

            if (userIdentity == null || accounts.Groups == null)
                return userGroupIdentities;

            foreach (var group in accounts.Groups)
            {
                if (group.Users != null && group.Users.Contains(userIdentity.Name, StringComparer.OrdinalIgnoreCase))
                {
                    userGroupIdentities.Add(group.Identity);
                }
            }

            return userGroupIdentities;
        }

        /// <summary>
        /// The cast requires AccountUtils to return a GenericUserIdentity; any other type throws
        /// InvalidCastException.
        /// </summary>
        public IEnumerable<IGroupIdentity> GetUserGroupIdentities(System.Security.Principal.IIdentity identity)
        {
            if (identity == null)
                return new List<IGroupIdentity>();

            var userIdentity = (GenericUserIdentity)AccountUtils.GetUserIdentity(identity);
            return GetUserGroupIdentities((IUserIdentity)userIdentity);
        }

        public IEnumerable<IGroupIdentity> GetUserGroupIdentities(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return new List<IGroupIdentity>();

            var userIdentity = (GenericUserIdentity)AccountUtils.GetUserIdentity(userName);
            return GetUserGroupIdentities((IUserIdentity)userIdentity);
        }

        /// <summary>
        /// Sorts the stored list in place and returns that same list, so callers see the manager's
        /// own data. Returns null if no user has ever been added.
        /// </summary>
        public List<User> GetUsers()
        {
            if (accounts.Users != null)
                accounts.Users.Sort();

            return accounts.Users;
        }

        /// <summary>
        /// Same in-place sort as GetUsers: the returned list is the stored one, or null when no
        /// group exists.
        /// </summary>
        public List<Group> GetGroups()
        {
            if (accounts.Groups != null)
                accounts.Groups.Sort();

            return accounts.Groups;
        }

        public User GetUser(System.Security.Principal.IIdentity identity)
        {
            return GetUser((GenericUserIdentity)AccountUtils.GetUserIdentity(identity));
        }

        public ValidateUserResult ValidateUser(IUserIdentity identity, string password)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Existence means identity equality through GetUser. The cast throws for a non-null
        /// identity that is not a GenericUserIdentity.
        /// </summary>
        public bool ExistsUser(IUserIdentity identity)
        {
            var user = GetUser((GenericUserIdentity)identity);
            return user != null;
        }

        public bool EmailUserPassword(IUserIdentity identity)
        {
            throw new NotSupportedException();
        }

        public ValidateUserResult ValidateUserHash(IUserIdentity identity, string passwordHash)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Null or blank identities are ignored, and a user already stored is left untouched, so a
        /// later call carrying a new email does not update it.
        /// </summary>
        public void AddUser(User user)
        {
            if (user == null || user.Identity == null || user.Identity.Blank)
                return;

            if (!ExistsUser(user.Identity))
            {
                if (accounts.Users == null)
                    accounts.Users = new List<User>();

                accounts.Users.Add(user);
            }
        }

        public void AddUserWithDefaultGroups(User user)
        {
            throw new NotSupportedException();
        }

        public void DeleteUser(IUserIdentity identity)
        {
            throw new NotSupportedException();
        }

        public void UpdateUser(User user, bool preservePassword)
        {
            throw new NotSupportedException();
        }

        public void RenameUser(IUserIdentity oldIdentity, IUserIdentity newIdentity)
        {
            throw new NotSupportedException();
        }

        public void ChangePassword(IUserIdentity identity, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public void SetPassword(IUserIdentity identity, string password)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A group that already exists absorbs the incoming member names through AddMember;
        /// otherwise the caller's object itself is stored.
        /// </summary>
        public void AddGroup(Group group)
        {
            if (group == null || group.Identity == null || group.Identity.Blank)
                return;

            var existsGroup = GetGroup((GenericGroupIdentity)group.Identity);
            if (existsGroup != null)
            {
                // An incoming group with null Users gets an empty list so the merge loop can run.
                if (group.Users == null)
                    group.Users = new List<string>();

                foreach (var userIdentity in group.Users)
                {
                    existsGroup.AddMember(userIdentity);
                }
            }
            else
            {
                if (accounts.Groups == null)
                    accounts.Groups = new List<Group>();

                accounts.Groups.Add(group);
            }
        }

        public void DeleteGroup(IGroupIdentity identity)
        {
            throw new NotSupportedException();
        }

        public void UpdateGroup(Group group)
        {
            throw new NotSupportedException();
        }

        public void RenameGroup(IGroupIdentity oldIdentity, IGroupIdentity newIdentity)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns an empty collection when bulk mail is disabled. Otherwise a new single-user
        /// entry named after the group is built for each group member that resolves to a stored
        /// user with an email. A group with three such members therefore leads to three Add calls.
        /// An exception while adding a member is swallowed, skipping only that member.
        /// </summary>
        public GroupWithUsersBulkMailingCollection GetMailingList()
        {
            var retVal = new GroupWithUsersBulkMailingCollection();
            if (Utils.UserSettings.UI.BulkMailSendSettings.Value != BulkMailListView.Disabled && accounts.Groups != null)
            {
                foreach (var gr in accounts.Groups)
                {
                    if (gr != null && gr.Users != null)
                    {
                        foreach (var u in gr.Users)
                        {
                            var user = this.GetUser((GenericUserIdentity)AccountUtils.GetUserIdentity(u));
                            if (user != null && !String.IsNullOrEmpty(user.Email) && gr.Identity != null && !String.IsNullOrEmpty(gr.Identity.Name))
                            {
                                var group = new GroupWithUsersBulkMailing(gr.Identity.Name, null);
                                try
                                {
                                    group.AddUser(new UserBulkMailing(user.Identity.Name, user.Email));
                                    retVal.Add(group);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return retVal;
        }
    }
}
