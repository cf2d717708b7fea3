/*
 * Declares the account manager contract. It covers reading users, groups, group names, group
 * identities and home folders, and checking credentials by password or by password hash with a
 * three-way ValidateUserResult. It also covers e-mailing or setting passwords and adding,
 * updating, renaming and deleting users and groups.
 */
using System.Collections.Generic;

namespace HttpCommander
{
	/// <summary>
	/// Http Commander account management interface
	/// </summary>
	public interface IAccountManager
	{
		List<string> GetGroupsNames(string userName);
		IEnumerable<IGroupIdentity> GetUserGroupIdentities(System.Security.Principal.IIdentity identity);
        List<User> GetUsers();
        List<Group> GetGroups();
		string GetHomeFolder(string userName);
		User GetUser(string userName);
		ValidateUserResult ValidateUser(string name, string password);
		bool ExistsUser(string name);
        bool UserHasEmail(string name);
        bool EmailUserPassword(string name);
        ValidateUserResult ValidateUserHash(string name, string passwordHash);
		void AddUser(User user);
        void AddUserWithDefaultGroups(User user);
        void DeleteUser(string userName);
        void UpdateUser(User user, bool preservePassword);
        void RenameUser(string oldUserName, string newUserName);
        void ChangePassword(string userName, string oldPassword, string newPassword);
        void SetPassword(string userName, string password);
		void AddGroup(Group group);
        void DeleteGroup(string groupName);
        void UpdateGroup(Group group);
        void RenameGroup(string oldGroupName, string newGroupName);
	}
}
