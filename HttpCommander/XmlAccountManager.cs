/*
 * Stores user and group accounts in one XML file and keeps the whole Accounts object in memory.
 * The constructor loads the file once. Each change (add, update, rename, delete, password change)
 * edits the in-memory lists and then rewrites the whole file through SaveToXml. User names are
 * compared with User.EqualUserNames, and group names and membership lists are compared without
 * regard to case. Login checks go through the shared LoginAttempts instance, which can block a
 * name before its password is tested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Net.Mail;
using System.Configuration;
using System.Net.Configuration;

namespace HttpCommander
{
    public class XmlAccountManager : IAccountManager
    {
        /// <summary>
        /// Stays as an empty Accounts object when the data file does not exist yet.
        /// </summary>
        Accounts accounts = new Accounts();
        XmlSerializer serializer;
        /// <summary>
        /// A null value turns SaveToXml into a no-op; LoadFromXml sets it to null after a failed
        /// load.
        /// </summary>
        private string dataFile;
        public XmlAccountManager(string dataFilePath)
        {
            dataFile = dataFilePath;
            try
            {
                // XmlSerializer compiles a temporary assembly, which is why access errors here are
                // rethrown with a hint about folder write permissions.
                serializer = new XmlSerializer(typeof(Accounts));
            }
            catch(UnauthorizedAccessException w)
            {
                UnauthorizedAccessException newE = new UnauthorizedAccessException("Comment from GalriTor: In most cases this error occures if you don't set WRITE permissions to C:\\Windows\\Temp folder. See Manual\\ntfs.html. Exception:" + w.Message);
                throw newE;
            }
            
            LoadFromXml();
        }

        void LoadFromXml()
        {
            try
            {
                // When the file is missing, dataFile is kept, so the first save creates the file.
                if (File.Exists(dataFile))
                {
                    using (XmlTextReader t = new XmlTextReader(dataFile))
                    {
                        // With no resolver, the reader does not fetch external resources that the
                        // XML refers to.
                        t.XmlResolver = null;
                        accounts = (Accounts)serializer.Deserialize(t);
                    }
                    // Each loaded user goes through NormalizePassword, the same step AddUser and
                    // UpdateUser apply before storing a user.
                    for (int i = 0; i < accounts.Users.Count; i++)
                        accounts.Users[i].NormalizePassword();
                }
            }
            catch(Exception ex)
            {
                Utils.LogError(ex);
                // Disabling saves means a file that failed to load is never overwritten with the
                // empty in-memory accounts.
                dataFile = null;
            }
        }
        
        public void SaveToXml()
        {
            if (dataFile == null) return;
            using (MemoryStream ms = new MemoryStream())
            {
	            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
	            // Mapping the empty prefix to the empty namespace stops the serializer from
	            // writing the default xsi and xsd namespace declarations.
	            ns.Add(string.Empty, string.Empty);
                serializer.Serialize(ms, accounts, ns);
                // Each save replaces the whole file with the full serialized account list.
                File.WriteAllText(dataFile, System.Text.Encoding.UTF8.GetString(ms.ToArray()), System.Text.Encoding.UTF8);
            }
        }

        #region IAccountManager Members
        /// <summary>
        /// Find user by sepcified name
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public User GetUser(string userName)
        {
            // Returns the first matching user, or null if no user matches.
            return accounts.Users.Find((user => User.EqualUserNames(user.Name, userName)));
        }
        /// <summary>
        /// Find group by sepcified name
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public Group GetGroup(string groupName)
        {
            return accounts.Groups.Find(group => group.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// returns all users
        /// </summary>
        /// <returns></returns>
        public List<User> GetUsers()
        {
            // Returns the live list, so changes made by callers affect memory at once but reach
            // the file only at the next save.
            return accounts.Users;
        }

        /// <summary>
        /// returns all groups
        /// </summary>
        /// <returns></returns>
        public List<Group> GetGroups()
        {
            return accounts.Groups;
        }

        /// <summary>
        /// Returns a list of groups this specific user belongs to
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public List<Group> GetGroups(string userName)
        {
            List<Group> ret = new List<Group>();
            foreach(Group group in accounts.Groups)
            {
                // Group membership is a list of user names, checked without regard to case.
                if (group.Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                    ret.Add(group);
            }
            return ret;
        }

        public List<string> GetGroupsNames(string userName)
        {
            List<string> ret = new List<string>();
            foreach (Group group in accounts.Groups)
            {
                if (group.Users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                    ret.Add(group.Name);
            }
            return ret;
        }

        public IEnumerable<IGroupIdentity> GetUserGroupIdentities(System.Security.Principal.IIdentity identity)
        {
            return GetGroupsNames(identity.Name).Select(name => AccountUtils.GetGroupIdentity(name));
        }

        /// <summary>
        /// check if user name and password pair is correct
        /// </summary>
        /// <param name="name"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public ValidateUserResult ValidateUser(string name, string password)
        {
	        // A blocked name returns before any password check, and that attempt is not counted.
	        if (LoginAttempts.Instance.IsUserBlocked(name))
		        return ValidateUserResult.Blocked;

            User u = GetUser(name);

            // An unknown name also counts as an unsuccessful attempt for that name.
            var result = (u != null) && u.TestPassword(password);

	        if (result)
		        LoginAttempts.Instance.SuccessfulAttempt(name);
	        else
				LoginAttempts.Instance.UnsuccessfulAttempt(name);

	        return result ? ValidateUserResult.Success : ValidateUserResult.Failure;
        }
        public bool ExistsUser(string name)
        {
            User u = GetUser(name);
            return (u != null);
        }

        public bool UserHasEmail(string name)
        {
            User u = GetUser(name);
            if (u == null)
                return false;

            return !String.IsNullOrEmpty(u.Email);
        }

        /// <summary>
        /// Returns false if the user, the email address, the SMTP settings section or its From
        /// address is missing. The new password is set and saved before the mail is sent, so if
        /// sending fails the stored password has still changed and the method returns false.
        /// </summary>
        public bool EmailUserPassword(string name)
        {
            try
            {
                User u = GetUser(name);
                if (u == null)
                    return false;
                if (String.IsNullOrEmpty(u.Email))
                    return false;

                SmtpSection s = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (s == null)
                    return false;
                string sender = s.From;

                if (String.IsNullOrEmpty(sender))
                    return false;

                string newPass = RandomPassword.Generate();

                SetPassword(name, newPass);

                MailAddress senderAddr = new MailAddress(sender);
                MailAddress receiverAddr = new MailAddress(u.Email);
                MailMessage message = new MailMessage(senderAddr, receiverAddr);
                message.IsBodyHtml = false;
                message.Subject = Utils.LocalizationsManager.GetString("ServerEmailMsgPasswordRecoverSubject");
                // The localized body format takes the user name as {0} and the new password as
                // {1}.
                message.Body = String.Format(Utils.LocalizationsManager.GetString("ServerEmailMsgPasswordRecoverBody"), u.Name, newPass);
                SmtpClient client = new SmtpClient();
                client.Send(message);
            }
            catch(Exception w) 
            {
                Utils.LogError(w);   
                return false;
            }
            return true;
        }

		/// <summary>
		/// Works like ValidateUser, including the blocking and attempt counting, but checks a
		/// password hash with TestPasswordHash.
		/// </summary>
		public ValidateUserResult ValidateUserHash(string name, string passwordHash)
		{
			if (LoginAttempts.Instance.IsUserBlocked(name))
				return ValidateUserResult.Blocked;

			User u = GetUser(name);

			var result = (u != null) && u.TestPasswordHash(passwordHash);

			if (result)
				LoginAttempts.Instance.SuccessfulAttempt(name);
			else
				LoginAttempts.Instance.UnsuccessfulAttempt(name);

			return result ? ValidateUserResult.Success : ValidateUserResult.Failure;
			
		}


        /// <summary>
        /// Returns user home folder. Always null for this storage
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public string GetHomeFolder(string userName)
        {
            return null;
        }

        /// <summary>
        /// Add user to storage
        /// </summary>
        /// <param name="user"></param>
        public void AddUser(User user)
        {
            // Names are not checked for duplicates here; with a duplicate, GetUser would return
            // the earlier entry.
            user.NormalizePassword();
            accounts.Users.Add(user);
            SaveToXml();
        }

        /// <summary>
        /// Add user to default groups
        /// </summary>
        /// <param name="user"></param>
        public void AddUserWithDefaultGroups(User user)
        {
            user.NormalizePassword();
            accounts.Users.Add(user);
            // Names of default groups that do not exist are skipped without an error.
            foreach (String group in Utils.UserSettings.DefaultGroups)
            {
                Group g = GetGroup(group);
                if (g != null)
                    g.AddMember(user.Name);
            }
            SaveToXml();
        }

        /// <summary>
        /// Delete user from storage
        /// </summary>
        /// <param name="userName"></param>
        public void DeleteUser(string userName)
        {
            // If the user is missing, a localized exception is thrown before anything is saved.
            // Otherwise the user is removed from the user list and from each group's member list.
            User user = accounts.Users.Find(u => User.EqualUserNames(u.Name, userName));
            if (user != null)
            {
                accounts.Users.Remove(user);
                foreach (Group group in accounts.Groups)
                {
                    if (group.Users.Contains(user.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        group.Users.RemoveAll(name => User.EqualUserNames(name, userName)); // remove from groups
                    }
                }
            }
            else
                throw new Exception(Utils.LocalizationsManager.GetString("AdminUsersUserNotFound"));
            SaveToXml();
        }

        /// <summary>
        /// Updahte user in storage
        /// </summary>
        /// <param name="user"></param>
        public void UpdateUser(User user, bool preservePassword)
        {
            // The passed user must match a stored entry under User's equality for IndexOf to find
            // it.
            int idx = accounts.Users.IndexOf(user);
            // Keeps the stored Password and PasswordHash. DigestHash is recomputed only when a
            // plain password is present, because it is derived from the name and the password.
            if (preservePassword)
            {
                user.Password = accounts.Users[idx].Password;

                if(user.Password != null)
                    user.DigestHash = Utils.CalculateDigestHash(user.Name, user.Password);

                user.PasswordHash = accounts.Users[idx].PasswordHash;
            }
            user.NormalizePassword();
            accounts.Users[idx] = user;
            SaveToXml();
        }

        /// <summary>
        /// Rename user
        /// </summary>
        /// <param name="oldUserName"></param>
        /// <param name="newUserName"></param>
        public void RenameUser(string oldUserName, string newUserName)
        {
	        // Renames the user, replaces the old name in every group's member list, and saves even
	        // if no user matched.
	        for (int i = 0; i < accounts.Users.Count; i++)
		        if (User.EqualUserNames(accounts.Users[i].Name, oldUserName))
		        {
			        accounts.Users[i].Name = newUserName;
			        foreach (Group group in accounts.Groups)
				        group.Users = group.Users.Select(name => User.EqualUserNames(name, oldUserName) ? newUserName : name).ToList();
					// With plain-text passwords, the digest hash is rebuilt because it is derived
					// from the user name.
					if(!Utils.UserSettings.HashUserPasswords)
						accounts.Users[i].DigestHash = Utils.CalculateDigestHash(newUserName,accounts.Users[i].Password);
		        }
	        SaveToXml();
        }

        /// <summary>
        /// Change users password.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        public void ChangePassword(string userName, string oldPassword, string newPassword)
        {
            User u = GetUser(userName);
            // The user name must refer to an existing user. A wrong old password throws before
            // anything is changed.
            if (!u.TestPassword(oldPassword))
                throw new Exception("Invalid password.");
            u.SetPassword(newPassword);
            SaveToXml();
        }

		/// <summary>
		/// Set user password
		/// </summary>
		/// <param name="userName"></param>
		/// <param name="password"></param>
		public void SetPassword(string userName, string password)
		{
			// Updates every entry that matches the name, and saves even if none matched.
			for (int i = 0; i < accounts.Users.Count; i++)
				if (User.EqualUserNames(accounts.Users[i].Name, userName))
                    accounts.Users[i].SetPassword(password);
			SaveToXml();
		}

        /// <summary>
        /// Add authorization group
        /// </summary>
        /// <param name="group"></param>
        public void AddGroup(Group group)
        {
            // Adds the group without checking whether the name already exists.
            accounts.Groups.Add(group);
            SaveToXml();
        }

        /// <summary>
        /// Delete group from storage
        /// </summary>
        /// <param name="groupName"></param>
        public void DeleteGroup(string groupName)
        {
            Group group = accounts.Groups.Find(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
            if (group != null)
                accounts.Groups.Remove(group);
            else
                throw new Exception(Utils.LocalizationsManager.GetString("AdminGroupsGroupNotFound"));
            SaveToXml();
        }

        /// <summary>
        /// update group in storage
        /// </summary>
        /// <param name="group"></param>
        public void UpdateGroup(Group group)
        {
            // Puts the new group at the same index, so the group order in the file does not
            // change.
            int idx = accounts.Groups.IndexOf(group);
            accounts.Groups.RemoveAt(idx);
            accounts.Groups.Insert(idx, group);
            SaveToXml();
        }

        /// <summary>
        /// rename group
        /// </summary>
        /// <param name="oldGroupName"></param>
        /// <param name="newGroupName"></param>
        public void RenameGroup(string oldGroupName, string newGroupName)
        {
            // Renames every group whose name matches by Group.EqualGroupNames, and saves even if
            // none matched.
            for (int i = 0; i < accounts.Groups.Count; i++)
                if(Group.EqualGroupNames(accounts.Groups[i].Name, oldGroupName))
                    accounts.Groups[i].Name = newGroupName;
            
            SaveToXml();
        }

        #endregion
    }
}
