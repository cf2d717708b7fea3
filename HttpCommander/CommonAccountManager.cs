/*
 * Answers user and group lookups and password checks from the lists held in the accounts field.
 * Public methods keyed by name turn the name into a user identity through
 * AccountUtils.GetUserIdentity and pass it to the identity-keyed virtual overloads. Those
 * overloads end in GetUser or the private validation helpers. User and group lookups try an exact
 * identity match first and a weak match second. Local password checks consult LoginAttempts before
 * comparing and report the outcome to it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace HttpCommander
{
    public abstract class CommonAccountManager
    {
        /// <summary>
        /// The only data source for every lookup; either list may be null, which lookups treat as
        /// empty. GetUsers and GetGroups return these same list instances, so changes callers make
        /// to them are seen by every later lookup.
        /// </summary>
        protected Accounts accounts = new Accounts();

        protected CommonAccountManager()
        {
        }

        // This method is protected due to performance tuning issue (to avoid getting Users for each identity).
        protected virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(IUserIdentity userIdentity)
        {
            // An empty array rather than null lets callers enumerate the result without a null
            // check.
            if (userIdentity == null || accounts.Groups == null)
                return new IGroupIdentity[] { };

            // A group is included when any of its member identities weakly equals the user.
            // ToArray runs the query once, so it is not run again on each enumeration.
            return (from x in accounts.Groups
                    where x.Users.Any(idn => AccountUtils.EqualsWeak(idn, userIdentity))
                    select x.Identity).ToArray();
        }

        #region The members of IAccountManager keyed by names (the stores of directories are read-only)

        public List<string> GetGroupsNames(string userName)
        {
            // A null or empty name gives an empty list, because the string overload returns before
            // any lookup.
            return GetUserGroupIdentities(userName).Select(g => g.Name).ToList();
        }

        public string GetHomeFolder(string userName)
        {
            return null;
        }

        public User GetUser(string userName)
        {
            return GetUser(AccountUtils.GetUserIdentity(userName));
        }

        public ValidateUserResult ValidateUser(string name, string password)
        {
            return ValidateUser(AccountUtils.GetUserIdentity(name), password);
        }

        public bool ExistsUser(string name)
        {
            return ExistsUser(AccountUtils.GetUserIdentity(name));
        }

        public bool UserHasEmail(string name)
        {
            User user = GetUser(name);
            // An unknown name and a user whose Email is null or empty both give false.
            return user != null && !string.IsNullOrEmpty(user.Email);
        }

        public ValidateUserResult ValidateUserHash(string name, string passwordHash)
        {
            return ValidateUserHash(AccountUtils.GetUserIdentity(name), passwordHash);
        }

        public void ChangePassword(string userName, string oldPassword, string newPassword)
        {
            ChangePassword(AccountUtils.GetUserIdentity(userName), oldPassword, newPassword);
        }

        /// <summary>
        /// Each of these members throws NotSupportedException whatever arguments it gets.
        /// </summary>
        public bool EmailUserPassword(string name) { throw new NotSupportedException(); }
        public void DeleteUser(string userName) { throw new NotSupportedException(); }
        public void RenameUser(string oldUserName, string newUserName) { throw new NotSupportedException(); }
        public void SetPassword(string userName, string password) { throw new NotSupportedException(); }
        public void DeleteGroup(string groupName) { throw new NotSupportedException(); }
        public void RenameGroup(string oldGroupName, string newGroupName) { throw new NotSupportedException(); }

        #endregion

        public virtual List<User> GetUsers()
        {
            return accounts.Users;
        }

        public virtual List<Group> GetGroups()
        {
            return accounts.Groups;
        }

        public virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(IIdentity identity)
        {
            if (identity == null)
                return new IGroupIdentity[] { };

            IUserIdentity userIdentity = AccountUtils.GetUserIdentity(identity);
            return GetUserGroupIdentities(userIdentity);
        }

        public virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return new IGroupIdentity[] { };

            IUserIdentity userIdentity = AccountUtils.GetUserIdentity(userName);
            return GetUserGroupIdentities(userIdentity);
        }

        public virtual User GetUser(IIdentity identity)
        {
            return GetUser(AccountUtils.GetUserIdentity(identity));
        }

        public virtual bool ExistsUser(IUserIdentity identity)
        {
            User user = GetUser(identity);
            return user != null;
        }

        public virtual ValidateUserResult ValidateUser(IUserIdentity identity, string password)
        {
            // Generic identities are checked only against the stored password. Windows identities
            // must first exist in the store. When the stored user has neither Password nor
            // PasswordHash, the check goes to WindowsAccountManager; otherwise it uses the stored
            // password. Any other identity type reaches the final throw.
            if (identity is GenericUserIdentity)
            {
                return ValidateUserLocalAccounts(identity, password);
            }
            else if (identity is WindowsUserIdentity)
            {
                User user = GetUser(identity);
                // This early Failure, and the WindowsAccountManager path below, never touch
                // LoginAttempts. Blocking and attempt counting happen only inside
                // ValidateUserLocalAccounts.
                if (user == null)
                    return ValidateUserResult.Failure;

                if (user.Password == null && user.PasswordHash == null)
                {
                    return WindowsAccountManager.ValidateUserStatic(identity, password);
                }
                else
                {
                    return ValidateUserLocalAccounts(identity, password);
                }
            }

            throw new NotSupportedException();
        }

        public virtual ValidateUserResult ValidateUserHash(IUserIdentity identity, string passwordHash)
        {
            // Both identity kinds are checked only against the stored hash, so a Windows user with
            // no hash in the store fails here.
            if (identity is GenericUserIdentity)
            {
                return ValidateUserHashLocalAccounts(identity, passwordHash);
            }
            else if (identity is WindowsUserIdentity)
            {
                return ValidateUserHashLocalAccounts(identity, passwordHash);
            }

            throw new NotSupportedException();
        }

        public virtual void ChangePassword(IUserIdentity identity, string oldPassword, string newPassword)
        {
            // The steps run in this order: the user must exist, then the old password must match,
            // and only then is the new one set. This path does not check or update LoginAttempts,
            // so a wrong old password is not counted as a failed attempt.
            User user = GetUser(identity);
            if (user == null)
                throw new ApplicationException("User is not found.");

            if (!user.TestPassword(oldPassword))
                throw new ApplicationException("Invalid password.");

            user.SetPassword(newPassword);
        }

        public virtual GroupWithUsersBulkMailingCollection GetMailingList()
        {
            GroupWithUsersBulkMailingCollection resultMailingCollection = new GroupWithUsersBulkMailingCollection();
            // The result is empty when bulk mail is set to Disabled or there is no group list.
            // Each member with an email in a named group gets its own GroupWithUsersBulkMailing
            // entry holding just that user. For example, a group with three mailable members adds
            // three entries. An exception from AddUser or Add skips only that member.
            if (Utils.UserSettings.UI.BulkMailSendSettings.Value != BulkMailListView.Disabled && accounts.Groups != null)
            {
                foreach (Group group in accounts.Groups)
                {
                    if (group != null && group.Users != null)
                    {
                        // Each member entry is converted through AccountUtils.GetUserIdentity and
                        // then resolved with GetUser, so members missing from the user list are
                        // skipped.
                        foreach (IUserIdentity userIdentity in group.Users.Select(name => AccountUtils.GetUserIdentity(name)))
                        {
                            User foundUser = GetUser(userIdentity);
                            if (foundUser != null && !String.IsNullOrEmpty(foundUser.Email) && group.Identity != null && !String.IsNullOrEmpty(group.Identity.Name))
                            {
                                GroupWithUsersBulkMailing groupWithUserMailing = new GroupWithUsersBulkMailing(group.Identity.Name, null);
                                try
                                {
                                    groupWithUserMailing.AddUser(new UserBulkMailing(foundUser.Identity.Name, foundUser.Email));
                                    resultMailingCollection.Add(groupWithUserMailing);
                                }
                                catch //suppress exceptions
                                {
                                }
                            }
                        }
                    }
                }
            }

            return resultMailingCollection;
        }

        public virtual User GetUser(IUserIdentity identity)
        {
            if (identity == null || accounts.Users == null)
                return null;

            // The exact pass runs first, so an exact match wins even when an earlier user in the
            // list would match weakly. Only when no exact match exists does the first weak match
            // in list order count.
            User result = accounts.Users.Find(delegate(User x) { return AccountUtils.Equals(x.Identity, identity); });
            if (result != null)
                return result;
            return accounts.Users.Find(delegate(User x) { return AccountUtils.EqualsWeak(x.Identity, identity); });
        }

        public Group GetGroup(IGroupIdentity identity)
        {
            if (identity == null || accounts.Groups == null)
                return null;

            // This uses the same two-pass order as GetUser: the exact identity match first, then
            // the first weak match in list order.
            Group result = accounts.Groups.Find(delegate(Group x) { return AccountUtils.Equals(x.Identity, identity); });
            if (result != null)
                return result;
            return accounts.Groups.Find(delegate(Group x) { return AccountUtils.EqualsWeak(x.Identity, identity); });
        }

        private ValidateUserResult ValidateUserLocalAccounts(IUserIdentity identity, string password)
        {
            // The blocked check comes before the lookup. A blocked name gets Blocked even with the
            // right password, and that attempt is neither counted nor clears the block.
            if (LoginAttempts.Instance.IsUserBlocked(identity.Name))
                return ValidateUserResult.Blocked;

            User user = GetUser(identity);
            bool result = user != null && user.TestPassword(password);
            // An unknown user and a wrong password both count as an unsuccessful attempt. Attempts
            // are keyed by identity.Name, so a name missing from the store can still build up
            // attempts.
            if (result)
                LoginAttempts.Instance.SuccessfulAttempt(identity.Name);
            else
                LoginAttempts.Instance.UnsuccessfulAttempt(identity.Name);

            if (!result)
                return ValidateUserResult.Failure;
            else
                return ValidateUserResult.Success;
        }

        private ValidateUserResult ValidateUserHashLocalAccounts(IUserIdentity identity, string passwordHash)
        {
            // This follows the same order as ValidateUserLocalAccounts: the block check, then the
            // lookup, then the attempt is recorded. Only the comparison differs, using
            // TestPasswordHash instead of TestPassword.
            if (LoginAttempts.Instance.IsUserBlocked(identity.Name))
                return ValidateUserResult.Blocked;

            User user = GetUser(identity);
            bool result = user != null && user.TestPasswordHash(passwordHash);
            if (result)
                LoginAttempts.Instance.SuccessfulAttempt(identity.Name);
            else
                LoginAttempts.Instance.UnsuccessfulAttempt(identity.Name);

            if (!result)
                return ValidateUserResult.Failure;
            else
                return ValidateUserResult.Success;
        }
    }
}
