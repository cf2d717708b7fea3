/*
 * Implements a read-only account manager on top of EDAccountManager. The constructor reads the
 * container path and bind account from settings and at once loads all users, groups and
 * memberships into the inherited accounts store. Password checks go to the directory on every
 * call, after the login-attempt blocker has been consulted. Each method that would change users,
 * groups or passwords throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace HttpCommander
{
	public class EDirectoryAccountManager : CommonAccountManager, IAccountManager
	{
		string ldapContainer;
		BindCredentials creds;

		public EDirectoryAccountManager()
		{
            // The container path is read from the ActiveDirectory settings group, while the bind
            // DN and password come from the NovellEDirectory group.
            this.ldapContainer = HCSettings.Instance.ActiveDirectory.LDAPContainer.Value;
            this.creds = new BindCredentials(
                HCSettings.Instance.NovellEDirectory.EDirectoryBindUserDN.Value,
                HCSettings.Instance.NovellEDirectory.EDirectoryBindUserPassword.Value);

			LoadEDirectoryData();
		}

		private void LoadEDirectoryData()
		{
			try
			{
				// When bulk mail lists are disabled, only uid strings are fetched. Otherwise full
				// User objects with e-mail addresses are loaded.
				if (Utils.UserSettings.UI.BulkMailSendSettings.Value == BulkMailListView.Disabled)
				{
					List<string> users;

					users = EDAccountManager.GetUsers(creds, ldapContainer);
					if (users != null)
					{
						accounts.Users = users.Select(x => new User(AccountUtils.GetUserIdentity(x))).ToList();
					}
				}
				else
				{
					accounts.Users = EDAccountManager.GetUsersObjects(creds, ldapContainer);
				}

				if (accounts.Users == null)
				{
					accounts.Users = new List<User>();
				}

				accounts.Users.Sort();

				List<string> groups = EDAccountManager.GetGroups(creds, ldapContainer);
				if (groups != null)
				{
                    accounts.Groups = groups.Select(x => new Group(AccountUtils.GetGroupIdentity(x))).ToList();
				}

				if (accounts.Groups == null)
				{
					accounts.Groups = new List<Group>();
				}

                // Membership is filled with extra directory work per group: a search for the
                // group, then a bind to the group entry.
                foreach (var group in accounts.Groups)
                {
                    var users = EDAccountManager.GetGroupUsers(creds, group.Identity.Name, ldapContainer);
                    foreach (var user in users)
                    {
                        group.AddMember(AccountUtils.GetUserIdentity(user));
                    }
                }
				accounts.Groups.Sort();
			}
			catch (Exception e)
			{
				ErrorLog.Add(e);
			}
		}
		
		public override ValidateUserResult ValidateUser(IUserIdentity identity, String password)
		{
			var idn = (GenericUserIdentity)identity;

			// A blocked account is refused before the directory is contacted at all.
			if (LoginAttempts.Instance.IsUserBlocked(idn.Name))
			{
				return ValidateUserResult.Blocked;
			}
			
			try
			{
				return EDAccountManager.ValidateUser(creds, idn.Name, password, ldapContainer) ? ValidateUserResult.Success : ValidateUserResult.Failure;
			}
			catch (Exception e)
			{
				ErrorLog.Add(e);
			}

			return ValidateUserResult.Failure;
		}

		public bool EmailUserPassword(IUserIdentity identity)
		{
			throw new System.NotSupportedException();
		}
		
		public override ValidateUserResult ValidateUserHash(IUserIdentity identity, String passwordHash)
		{
			throw new NotSupportedException();
		}
		
		#region User management
		public void AddUser(User user)
		{
			throw new NotSupportedException();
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

		#endregion

		public override void ChangePassword(IUserIdentity identity, String oldPassword, String newPassword)
		{
			throw new NotSupportedException();
		}

		#region Group management
		public void SetPassword(IUserIdentity identity, String password)
		{
			throw new NotSupportedException();
		}

		public void AddGroup(Group group)
		{
			throw new NotSupportedException();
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

		#endregion
	}
}
