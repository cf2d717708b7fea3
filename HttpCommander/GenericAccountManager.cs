/*
 * Looks up users and groups in an in-memory Accounts store and checks credentials against it,
 * recording each checked attempt with the LoginAttempts singleton. Group membership is resolved by
 * user name, ignoring case, from each group's Users list. The IIdentity and string overloads
 * convert their input to an IUserIdentity through AccountUtils, then use the shared protected
 * lookup. User lookups cast the identity to GenericUserIdentity and match with
 * AccountUtils.Equals. Every member reads the protected accounts field, which starts as a new
 * Accounts instance.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace HttpCommander
{
    /// <summary>
    /// Represent account manager class.
    /// </summary>
    public abstract class GenericAccountManager {
        /// <summary>
        /// Returns a new array holding the Identity of every non-null group whose Users list
        /// contains the user's name, ignoring case. A null user or a null group list gives an empty
        /// array.
        /// </summary>
        protected virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(IUserIdentity userIdentity)
        {
            if (userIdentity == null || this.accounts.Groups == null)
            {
                return new IGroupIdentity[0];
            }
            return this.accounts.Groups.Where(x => x != null && x.Users != null && x.Users.Contains(userIdentity.Name, StringComparer.OrdinalIgnoreCase)).Select(x => x.Identity).ToArray();
        }
        
        /// <summary>
        /// Returns the store's own list rather than a copy, so changes made by the caller affect
        /// later lookups.
        /// </summary>
        public virtual List<User> GetUsers()
        {
            return this.accounts.Users;
        }

        /// <summary>
        /// Like GetUsers, returns the store's group list itself.
        /// </summary>
        public virtual List<Group> GetGroups()
        {
            return this.accounts.Groups;
        }

        /// <summary>
        /// A null identity returns an empty result at once; otherwise AccountUtils converts it
        /// before the shared lookup.
        /// </summary>
        public virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(IIdentity identity)
        {
            if (identity == null)
            {
                return new IGroupIdentity[0];
            }
            IUserIdentity userIdentity = AccountUtils.GetUserIdentity(identity);
            return this.GetUserGroupIdentities(userIdentity);
        }

        /// <summary>
        /// A null or empty name gives an empty array without calling AccountUtils.
        /// </summary>
        public virtual IEnumerable<IGroupIdentity> GetUserGroupIdentities(string userName)
        {
            if(String.IsNullOrEmpty(userName)) {
                return new IGroupIdentity[0];
            }
            IUserIdentity userIdentity = AccountUtils.GetUserIdentity(userName);
            return this.GetUserGroupIdentities(userIdentity);
        }
        
        /// <summary>
        /// The cast throws InvalidCastException if AccountUtils returns another IUserIdentity
        /// implementation; a null result passes through, and GetUser then returns null.
        /// </summary>
        public virtual User GetUser(IIdentity identity)
        {
            return this.GetUser((GenericUserIdentity)AccountUtils.GetUserIdentity(identity));
        }

        /// <summary>
        /// True when GetUser finds a match; it uses the same cast as GetUser.
        /// </summary>
        public virtual bool ExistsUser(IUserIdentity identity)
        {
            User user = this.GetUser((GenericUserIdentity)identity);
            return user != null;
        }

        /// <summary>
        /// A blocked name is rejected before the password is checked, and no attempt is recorded.
        /// An unknown user and a wrong password both record an unsuccessful attempt and return
        /// Failure, so the result does not tell them apart.
        /// </summary>
        public virtual ValidateUserResult ValidateUser(IUserIdentity identity, string password)
        {
            GenericUserIdentity userIdentity = (GenericUserIdentity)identity;
            if (LoginAttempts.Instance.IsUserBlocked(userIdentity.Name))
            {
                return ValidateUserResult.Blocked;
            }
            User user = this.GetUser(userIdentity);
            // Short-circuit evaluation keeps TestPassword from running when no user was found.
            bool result = user != null && user.TestPassword(password);
            if (result)
            {
                LoginAttempts.Instance.SuccessfulAttempt(userIdentity.Name);
            }
            else
            {
                LoginAttempts.Instance.UnsuccessfulAttempt(userIdentity.Name);
            }
            return result ? ValidateUserResult.Success : ValidateUserResult.Failure;
        }

        /// <summary>
        /// Same flow as ValidateUser, but checks a password hash with User.TestPasswordHash; it
        /// shares the same attempt counters.
        /// </summary>
        public virtual ValidateUserResult ValidateUserHash(IUserIdentity identity, string passwordHash)
        {
            GenericUserIdentity userIdentity = (GenericUserIdentity)identity;
            if (LoginAttempts.Instance.IsUserBlocked(userIdentity.Name))
            {
                return ValidateUserResult.Blocked;
            }
            User user = this.GetUser(userIdentity);
            bool result = user != null && user.TestPasswordHash(passwordHash);
            if (result)
            {
                LoginAttempts.Instance.SuccessfulAttempt(userIdentity.Name);
            }
            else
            {
                LoginAttempts.Instance.UnsuccessfulAttempt(userIdentity.Name);
            }
            return result ? ValidateUserResult.Success : ValidateUserResult.Failure;
        }

        /// <summary>
        /// The old password must pass before the new one is set; otherwise ApplicationException is
        /// thrown and the password stays unchanged. No login attempt is recorded here.
        /// </summary>
        public virtual void ChangePassword(IUserIdentity identity, string oldPassword, string newPassword)
        {
            GenericUserIdentity userIdentity = (GenericUserIdentity)identity;
            User user = this.GetUser(userIdentity);
            if (!user.TestPassword(oldPassword))
            {
                throw new ApplicationException("Invalid password.");
            }
            user.SetPassword(newPassword);
        }

        /// <summary>
        /// Builds one mailing entry per user-group pair, so a user in two groups appears twice,
        /// each time under a new GroupWithUsersBulkMailing named after its group. Returns an empty
        /// collection when bulk mailing is disabled in user settings or there is no group list.
        /// </summary>
        public virtual GroupWithUsersBulkMailingCollection GetMailingList()
        {
            GroupWithUsersBulkMailingCollection result = new GroupWithUsersBulkMailingCollection();
            if (Utils.UserSettings.UI.BulkMailSendSettings.Value == BulkMailListView.Disabled || this.accounts.Groups == null)
            {
                return result;
            }
            User user;
            GroupWithUsersBulkMailing mailingGroup;
            foreach (Group group in this.accounts.Groups)
            {
                if (group == null || group.Users == null)
                {
                    continue;
                }
                // Each member name is converted to an identity through AccountUtils, then cast for
                // GetUser.
                foreach (IUserIdentity userIdentity in group.Users.Select(name => AccountUtils.GetUserIdentity(name)))
                {
                    user = this.GetUser((GenericUserIdentity)userIdentity);
                    // Skips unknown users, users without an email, and groups without an identity
                    // name.
                    if (user == null || String.IsNullOrEmpty(user.Email) || group.Identity == null || String.IsNullOrEmpty(group.Identity.Name))
                    {
                        continue;
                    }
                    mailingGroup = new GroupWithUsersBulkMailing(group.Identity.Name, null);
                    // Any exception while adding drops only this user-group entry, and the loop
                    // continues.
                    try
                    {
                        mailingGroup.AddUser(new UserBulkMailing(user.Identity.Name, user.Email));
                        result.Add(mailingGroup);
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Linear search with AccountUtils.Equals that returns the first match. Returns null when
        /// the identity or user list is null, or when nothing matches.
        /// </summary>
        public virtual User GetUser(GenericUserIdentity identity)
        {
            if(identity == null || this.accounts.Users == null)
            {
                return null;
            }
            return this.accounts.Users.Find(x => AccountUtils.Equals(x.Identity, identity));
        }

        /// <summary>
        /// Same lookup as GetUser, applied to groups.
        /// </summary>
        public virtual Group GetGroup(GenericGroupIdentity identity)
        {
            if (identity == null || this.accounts.Groups == null)
            {
                return null;
            }
            return this.accounts.Groups.Find(x => AccountUtils.Equals(x.Identity, identity));
        }

        /// <summary>
        /// Accounts.
        /// </summary>
        protected Accounts accounts = new Accounts();
    }
}
