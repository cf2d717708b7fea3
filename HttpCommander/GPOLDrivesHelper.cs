/*
 * Imports folder definitions from GpolManagement into the folder manager. A folder matching an
 * existing one is updated and any other folder is added; either its users and groups are copied
 * into permissions or its query is stored as the folder's filter. The parameterless LoadDrives
 * runs only under Windows authentication, with auto-load enabled, once the configured number of
 * days has passed since the last successful import, and it drops the cached assigned-folder list
 * when anything changed. The three-argument overload logs failures and records the time of success
 * that throttles the next automatic run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    public static class GPOLDrivesHelper
    {
        /// <summary>
        /// Holds the number of added and updated folders. Error holds the exception that stopped
        /// the import, and the counts still show the work done before it.
        /// </summary>
        public sealed class GPOLDrivesImportResult
        {
            public int Added = 0;
            public int Updated = 0;
            public Exception Error = null;
        }

        /// <summary>
        /// Kept only in memory. The MinValue start lets the first automatic call run at once.
        /// </summary>
        private static DateTime LastDateImport = DateTime.MinValue;

        public static void LoadDrives()
        {
            if (HCSettings.Instance.Runtime.HCAuth != HCAuthenticationMode.Windows)
            {
                return;
            }

            var settings = Utils.UserSettings.GPOLDrives;

            if (!settings.EnableAutoLoadGPOLDrives.Value)
            {
                return;
            }
            // Only whole days count. For example, a period of 1 with 23 hours since the last
            // import gives Days = 0, which is below 1, so the import is skipped. A period of 0
            // never skips.
            if ((DateTime.Now - LastDateImport).Days < settings.GPOLDrivesImportPeriod.Value)
            {
                return;
            }
            // An empty path setting forces the domain branch, and the mapped path is passed as the
            // source.
            var res = LoadDrives(string.IsNullOrEmpty(settings.PathToFileWithGPOLDrives.Value), settings.PathToFileWithGPOLDrives.MappedPath, settings.ImportGPOLDriveFiltersToPermission.Value);
            if (res.Added > 0 || res.Updated > 0)
            {
                var ca = GlobalCache.Instance.GetCacheItem();
                if (ca != null && ca.AssignedFolders != null)
                {
                    // The cached assigned-folder list is dropped only when folders were added or
                    // updated.
                    ca.AssignedFolders = null;
                }
            }
            
        }

        /// <summary>
        /// Chooses the source and then merges into ifm. A null ifm returns zero counts.
        /// </summary>
        public static GPOLDrivesImportResult LoadDrives(bool fromDC, string from, bool toPerms, IFolderManager ifm)
        {
            GPOLDrivesImportResult res = new GPOLDrivesImportResult();
            if (ifm == null)
            {
                return res;
            }
            try
            {
                List<GpolManagement.Folder> found = null;
                // from is trimmed only when it is non-empty. Whitespace alone becomes "" and
                // selects GetFolders(). With fromDC true, " srv " becomes "srv" and selects
                // GetFoldersFromComputer("srv"). With fromDC false, a non-blank from is read as a
                // file.
                if (string.IsNullOrEmpty(from) || (from = from.Trim()).Length == 0 || fromDC)
                {
                    if (string.IsNullOrEmpty(from))
                    {
                        found = GpolManagement.GpolManager.GetFolders();
                    }
                    else
                    {
                        found = GpolManagement.GpolManager.GetFoldersFromComputer(from);
                    }
                }
                else
                {
                    found = GpolManagement.GpolManager.GetFoldersFromFile(from);
                }
                if (found != null && found.Count > 0)
                {
                    var cur = ifm.GetFolders();
                    bool save = false;
                    foreach (var f in found)
                    {
                        var folder = new Folder(f.Name, f.Path);

                        int index = -1;
                        // The match comes from IndexOf on a new Folder built from the imported
                        // name and path, so it depends on Folder's equality.
                        if ((index = cur.IndexOf(folder)) >= 0)
                        {
                            // Updates work on the existing instance held by the manager.
                            folder = cur[index];
                            folder.Description = f.Description;

                            if (toPerms)
                            {
                                if (f.Users != null && f.Users.Count > 0)
                                {
                                    var users = f.Users.Select(x => AccountUtils.GetUserIdentity(x.Name, HCAuthenticationMode.Windows, x.Sid,false)).ToArray();
                                    // Removes the user permissions whose identity is not in the
                                    // imported list and then adds the missing ones. Permissions
                                    // for identities that stay are kept as they are. An empty
                                    // imported list leaves the folder's user permissions
                                    // untouched.
                                    folder.UserPermissions.RemoveAll(userPerm => { return !users.Contains(userPerm.Identity); });
                                    foreach (var u in users)
                                    {
                                        if (!folder.UserPermissions.Select(p => p.Identity).Contains(u))
                                        {
                                            folder.UserPermissions.Add(new UserPermissions(u));
                                        }
                                    }
                                }

                                if (f.Groups != null && f.Groups.Count > 0)
                                {
                                    var groups = f.Groups.Select(x => AccountUtils.GetGroupIdentity(x.Name, HCAuthenticationMode.Windows, x.Sid)).ToArray();
                                    folder.GroupPermissions.RemoveAll(groupPerm => { return !groups.Contains(groupPerm.Identity); });
                                    foreach (var g in groups)
                                    {
                                        if (!folder.GroupPermissions.Select(p => p.Identity).Contains(g))
                                        {
                                            folder.GroupPermissions.Add(new GroupPermissions(g));
                                        }
                                    }
                                }

                                // Permission mode drops any filter that was stored before.
                                folder.Filter = null;

                                if (folder.UserPermissions.Count == 0 && folder.GroupPermissions.Count == 0)
                                {
                                    // A folder with no permissions left gets a user permission
                                    // built from ^.+$, a pattern that matches any non-empty
                                    // string.
                                    folder.UserPermissions.Add(new UserPermissions(new System.Text.RegularExpressions.Regex("^.+$")));
                                }
                            }
                            else
                            {
                                // Filter mode only replaces the filter and leaves the existing
                                // permissions as they are.
                                cur[index].Filter = f.Query;
                            }
                            // Marks that the changes must be written by SaveToXml after the loop.
                            save = true;   
                            res.Updated++;
                        }
                        else
                        {
                            folder.Description = f.Description;

                            if (toPerms)
                            {
                                if (f.Users != null && f.Users.Count > 0)
                                {
                                    foreach (var u in f.Users)
                                    {
                                        // A new folder takes each imported user as a Windows
                                        // identity built from its name and SID.
                                        folder.UserPermissions.Add(new UserPermissions(AccountUtils.GetUserIdentity(u.Name, HCAuthenticationMode.Windows, u.Sid,false)));
                                    }
                                }

                                if (f.Groups != null && f.Groups.Count > 0)
                                {
                                    foreach (var g in f.Groups)
                                    {
                                        folder.GroupPermissions.Add(new GroupPermissions(AccountUtils.GetGroupIdentity(g.Name, HCAuthenticationMode.Windows, g.Sid)));
                                    }
                                }
                                if (folder.UserPermissions.Count == 0 && folder.GroupPermissions.Count == 0)
                                {
                                    folder.UserPermissions.Add(new UserPermissions(new System.Text.RegularExpressions.Regex("^.+$")));
                                }
                            }
                            else
                            {
                                folder.Filter = f.Query;
                                // A new folder in filter mode gets the ^.+$ user permission as
                                // well as the imported query.
                                folder.UserPermissions.Add(new UserPermissions(new System.Text.RegularExpressions.Regex("^.+$")));
                            }
                            ifm.AddFolder(folder);
                            res.Added++;
                            save = false;
                        }
                    }
                    // Only an XmlFolderManager is saved explicitly here.
                    if (save && ifm is XmlFolderManager)
                    {
                        (ifm as XmlFolderManager).SaveToXml();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so later folders are skipped. It is returned rather
                // than thrown.
                res.Error = ex;
            }
            return res;
        }


        /// <summary>
        /// Runs against the application's folder manager. On failure the error is logged and
        /// LastDateImport is not updated, so the next automatic call tries again right away.
        /// </summary>
        public static GPOLDrivesImportResult LoadDrives(bool fromDC, string from, bool toPerms)
        {
            GPOLDrivesImportResult res = LoadDrives(fromDC,from,toPerms,Utils.FoldersManager);
            if (res.Error != null)
            {
                ErrorLog.Add(res.Error);
            }
            else
            {
                LastDateImport = DateTime.Now;
            }
            return res;
            
        }
    }
}
