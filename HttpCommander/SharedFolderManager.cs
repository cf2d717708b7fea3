/*
 * Supplies a user's shared folders, read from Active Directory, through the folder-manager
 * interface. The LDAP container is read from settings when the instance is built. The
 * identity-based GetFolders queries the directory on its first call and caches the list. The
 * name-based overload converts its strings to identities and goes through that same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    /// <summary>
    /// Implements IFolderManager to support reading shared folders assigned in AD
    /// </summary>
    sealed class SharedFolderManager : IFolderManager
    {
        /// <summary>
        /// Holds the result of the first lookup; once set, later calls return this same list
        /// whatever identity they pass.
        /// </summary>
        private List<Folder> folders;
        private string ldapContainer;

        public SharedFolderManager()
        {
            // Read once here, so a later change to the LDAP container setting does not affect an
            // existing instance.
            ldapContainer = Utils.UserSettings.ActiveDirectory.LDAPContainer.Value;
        }

        public List<Folder> GetFolders()
        {
            return new List<Folder>();
        }

        public List<Folder> GetFolders(FolderSortField field, SortDirection direction)
        {
            return new List<Folder>();
        }

        /// <summary>
        /// Return folders registered for user
        /// </summary>
        public List<Folder> GetFolders(IUserIdentity userIdentity, IEnumerable<IGroupIdentity> groupIdentities)
        {
            // A cached list short-circuits any further directory query, including an empty one
            // left by a failed lookup.
            if (folders != null)
                return folders;

            try
            {
                //Get assigned folders from AD
                folders = ADAccountManager.GetSharedFoldersForUser(userIdentity.Name,
                                                                   AccountUtils.GetUserDomain(userIdentity),
                                                                   ldapContainer,
                                                                   Utils.UserSettings.ActiveDirectory.UseUniversalWayToReadGroups.Value);
            }
            catch (Exception ex)
            {
                // A failed directory read is logged and turned into an empty list, so callers get
                // no folders instead of an exception, and that empty result stays cached.
                folders = new List<Folder>();
                ErrorLog.Add(ex);
            }

            return folders;
        }

        public void DeleteFolder(string folderName)
        {
            throw new System.NotImplementedException();
        }

        public List<Folder> GetFolders(string userName, List<string> groups)
        {
            // Converts the user name and each group name to identity objects and delegates, so
            // this overload shares the same cache and error handling.
            return GetFolders(AccountUtils.GetUserIdentity(userName), groups.Select(g => AccountUtils.GetGroupIdentity(g)));
        }

        public void AddFolder(string data)
        {
            throw new System.NotImplementedException();
        }

        public void UpdateFolder(string data)
        {
            throw new System.NotImplementedException();
        }

        public void DeleteFolder(string folderName, string folderPath)
        {
            throw new System.NotImplementedException();
        }

        public void AddFolder(Folder folder)
        {
            throw new System.NotImplementedException();
        }

        public void UpdateFolder(Folder folder)
        {
            throw new System.NotImplementedException();
        }

        public void UpdateFolder(Folder folder, string oldPath)
        {
            throw new System.NotImplementedException();
        }

        public bool MoveFolder(Folder folder, int newIndex)
        {
            throw new System.NotImplementedException();
        }
    }
}
