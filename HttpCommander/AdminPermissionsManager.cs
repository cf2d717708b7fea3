/*
 * Loads, keeps and saves the AdminPermissions stored in AdminPerms.xml under the configured data
 * folder, and evaluates it for the current user. Permissions loads the file on first use and falls
 * back to an empty instance. Each changing method edits that instance and then rewrites the whole
 * file with SaveToXml, and file access runs inside Token.ExecuteAsProcessIdentity.
 * CalculateFolders and CalculatePermissions match the current user identity directly and the
 * current group identities by intersection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace HttpCommander
{
    public sealed class AdminPermissionsManager
    {
        /// <summary>
        /// Set together by init; after a failed init both are null again, so the next call retries.
        /// </summary>
        private XmlSerializer serializer;
        private string dataFile;
        /// <summary>
        /// Null until Permissions first loads or creates it.
        /// </summary>
        private AdminPermissions adminPerms;

        /// <summary>
        /// Resolves the data file path and creates the serializer once, returning true when both
        /// are ready. On failure it logs, clears both fields and returns false, so loading and
        /// saving are skipped instead of throwing.
        /// </summary>
        private bool init()
        {
            if (dataFile == null || serializer == null)
            {
                try
                {
                    dataFile = Path.Combine(Utils.UserSettings.Main.DataFolderPath.MappedPath, "AdminPerms.xml");
                    serializer = XmlSerializerFactory.Create(typeof(AdminPermissions), "AdminPermissions");
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorLog.Add(ex);
                    dataFile = null;
                    serializer = null;
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        public AdminPermissionsManager()
        {
            this.init();
        }

        /// <summary>
        /// Leaves adminPerms as it was when the file does not exist; read errors are logged and
        /// rethrown to the caller of Permissions.
        /// </summary>
        private void LoadFromXml()
        {
            if (!init())
            {
                return;
            }

            try
            {
                Token.ExecuteAsProcessIdentity(delegate()
                {
                    if (File.Exists(this.dataFile))
                    {
                        using (var reader = new XmlTextReader(this.dataFile))
                        {
                            // A null XmlResolver keeps the reader from resolving external entities
                            // or DTD references named in the file.
                            reader.XmlResolver = null;
                            adminPerms = (AdminPermissions)serializer.Deserialize(reader);
                        }
                    }
                    return;
                });
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
                throw;
            }
        }

        /// <summary>
        /// Serializes into memory first and only then opens the file, so a serialization error
        /// leaves the existing file untouched. Errors are logged, not rethrown.
        /// </summary>
        public void SaveToXml()
        {
            if (!init())
            {
                return;
            }

            try
            {
                using (var memStream = new MemoryStream())
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add(String.Empty, String.Empty);

                    this.serializer.Serialize(memStream, adminPerms, ns);
                    Token.ExecuteAsProcessIdentity(delegate()
                    {
                        // FileMode.Create truncates an existing file before the new content is
                        // written.
                        using (var fileStream = new FileStream(this.dataFile, FileMode.Create))
                        {
                            // GetBuffer returns the whole internal array, which can be longer than
                            // the data, so only Length bytes are written.
                            fileStream.Write(memStream.GetBuffer(), 0, (int)memStream.Length);
                        }
                        return;
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }
        }

        /// <summary>
        /// The first access loads from disk. If nothing was loaded, because the file is missing or
        /// init failed, a new empty AdminPermissions is used and is written by the next save.
        /// </summary>
        public AdminPermissions Permissions
        {
            get
            {
                if (this.adminPerms == null)
                {
                    LoadFromXml();
                }

                if (this.adminPerms == null)
                {
                    this.adminPerms = new AdminPermissions();
                }

                return this.adminPerms;
            }
        }

        public Dictionary<AdminPrivileges, AdminAccounts> GetAdminPrivileges()
        {
            return Permissions.GetPrivileges();
        }

        public List<AdminFolder> GetAdminFolders()
        {
            return Permissions.GetFolders();
        }

        /// <summary>
        /// Saves only when something was actually removed.
        /// </summary>
        public bool DeleteFolder(string path)
        {
            bool deleted = Permissions.DeleteFolder(path);
            if (deleted)
            {
                SaveToXml();
            }
            return deleted;
        }

        internal void UpdateAdminPrivilege(AdminPrivileges admPriv, AdminAccounts accs)
        {
            Permissions.AddPerms(admPriv, accs);
            SaveToXml();
        }

        /// <summary>
        /// A duplicate folder throws before anything is saved.
        /// </summary>
        internal void AddFolder(AdminFolder folder)
        {
            Permissions.AddFolder(folder);
            SaveToXml();
        }

        internal void UpdateFolder(string path, AdminFolder folder)
        {
            Permissions.UpdateFolder(path, folder);
            SaveToXml();
        }

        /// <summary>
        /// Lists the paths of folders where the current user is listed directly or shares at least
        /// one group identity. Paths are de-duplicated case-insensitively, keeping the first
        /// spelling. Any exception is logged and the paths gathered so far are returned.
        /// </summary>
        public List<String> CalculateFolders()
        {
            List<string> folders = new List<string>();
            try
            {
                var user = AccountUtils.CurrentHCUserIdentity;
                var groupIds = Utils.CurrentGroupIdentities;
                var fdrs = GetAdminFolders();
                foreach (var fdr in fdrs)
                {
                    if (fdr == null || String.IsNullOrEmpty(fdr.FolderPath))
                    {
                        continue;
                    }

                    var users = fdr.Users;
                    // A direct user match adds the folder and skips the group check for it.
                    if (users != null && users.Count > 0 && users.Any(u => u.Identity.Equals(user)))
                    {
                        if (!folders.Contains(fdr.FolderPath, StringComparer.OrdinalIgnoreCase))
                        {
                            folders.Add(fdr.FolderPath);
                        }

                        continue;
                    }

                    var grps = fdr.Groups;
                    if (grps != null && grps.Count > 0)
                    {
                        if (grps.Select(g => g.Identity).Intersect(groupIds).Count() > 0)
                        {
                            if (!folders.Contains(fdr.FolderPath, StringComparer.OrdinalIgnoreCase))
                            {
                                folders.Add(fdr.FolderPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }

            return folders;
        }

        /// <summary>
        /// Starts with every privilege false, then sets true each privilege whose accounts list the
        /// user or share a group; an exception leaves the remaining entries false. E.g. a user in
        /// one group that holds only one privilege gets a map with that single entry true.
        /// </summary>
        public Dictionary<AdminPrivileges, bool> CalculatePermissions()
        {
            Dictionary<AdminPrivileges, bool> result = new Dictionary<AdminPrivileges, bool>();
            var ePrivType = typeof(AdminPrivileges);
            foreach (AdminPrivileges priv in Enum.GetValues(ePrivType))
            {
                result[priv] = false;
            }

            try
            {
                var user = AccountUtils.CurrentHCUserIdentity;
                var groupIds = Utils.CurrentGroupIdentities;

                var privs = GetAdminPrivileges();
                foreach (var kv in privs)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }

                    var users = kv.Value.Users;
                    if (users != null && users.Count > 0 && users.Exists(u => u.Identity.Equals(user)))
                    {
                        result[kv.Key] = true;
                        continue;
                    }

                    var grps = kv.Value.Groups;
                    if (grps != null && grps.Count > 0)
                    {
                        if (grps.Select(g => g.Identity).Intersect(groupIds).Count() > 0)
                        {
                            result[kv.Key] = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }

            return result;
        }
    }
}
