/*
 * Builds the lazy-loaded folder tree for an Ext.Direct client: Load returns a JSON array of child
 * nodes for a requested path. For "root" it first registers the current user and checks the
 * license's user limit, then lists the assigned top-level folders. For any other path it maps the
 * virtual path to a physical directory and lists its sorted, visible subfolders. Exceptions in the
 * listing are turned into an error node appended to the array instead of propagating.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Ext.Direct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using HttpCommander;

namespace HttpCommander
{
    [DirectAction("Tree")]
    public class TreeHandler : DirectHandler, IRequiresSessionState
    {
        public override string ProviderName
        {
            get { return "HttpCommander.Remote.TreeHandler"; }
        }

        public override string Namespace
        {
            get { return "HttpCommander"; }
        }

        [DirectMethod()]
        public JArray Load(string id, string path)
        {
            JArray treeNodesArray = new JArray();
            
            if (path == "root")
            {
                int licensedUsers = 0;
                // Stays true when no license info is found, which skips the user-limit check
                // entirely.
                bool fExcludeUserLicenseValidation = true;
                // Any exception in the license check is swallowed, so a failing lookup lets the
                // tree load normally.
                try
                {
                    UniqueUsers.CheckAndAddName(Utils.CurrentUserName);
                    LicenseInfo li = Utils.GetLicenseInfo();
                    if (li != null)
                    {
                        licensedUsers = li.UserCount;
                        fExcludeUserLicenseValidation = false;
                    }

                    // A count of -1 disables the limit; with a limit of 5, the sixth distinct user
                    // gets only the error node and no folders.
                    if (!fExcludeUserLicenseValidation && licensedUsers != -1 && UniqueUsers.GetCount() > licensedUsers)
                    {
                        treeNodesArray.Add(new JObject(
                                new JProperty("id", Guid.NewGuid().ToString()),
                                new JProperty("icon", "Images/error.png"),
                                new JProperty("text", "Error"),
                                new JProperty("error", string.Format("The product license allows simultaneous work no more than {0} users. Contact with site administrator.", licensedUsers))
                            ));
                        return treeNodesArray;
                    }
                }
                catch (Exception) { }      
            }
                        
            try
            {
                if (path == "root")
                {
                    // Folder names become node ids and the first segment of child paths, which is
                    // split at the first '/', so these characters would break later lookups.
                    char[] invalidChars = new char[] { '/', '\\', ':', '&' };
                    foreach (Folder folder in Utils.AssignedFolders) 
                    {
                        // Throwing here ends the loop; the catch below appends an error node after
                        // any folders already added.
                        if (folder.Name.IndexOfAny(invalidChars) >= 0)
                            throw new Exception("You are using prohibited characters like :, \\, / at the folder name!");

                        Permission permission = Utils.GetCurrentPermission(folder.Location);
                        JObject treeNode = new JObject(
                                new JProperty("id", folder.Name),
                                new JProperty("icon", "Images/folderftp.png"),
                                new JProperty("text", folder.Name),
                                new JProperty("path", folder.Name),
                                new JProperty("permissions", JsonConvert.SerializeObject(permission))
                            );
                        if (!string.IsNullOrEmpty(folder.Description))
                        {
                            string tlpText = HttpUtility.HtmlEncode(folder.Description);
                            // Encoding comes first so the description can't inject markup; then
                            // each \n, \n\r, \r\n or lone \r becomes a <br> line break for the
                            // tooltip.
                            tlpText = System.Text.RegularExpressions.Regex.Replace(tlpText, @"\n\r?|\r\n?", "<br>");
                            treeNode.Add(new JProperty("qtip", tlpText));
                        }
                        treeNodesArray.Add(treeNode);
                    }

                }
                else 
                {
                    string fullPath = Utils.GetFullPath(path);
                    // For "Docs/Reports/2020" the base folder is "Docs"; for "Docs" it is the
                    // whole path.
                    string baseFolder = path.Contains('/') ? path.Substring(0, path.IndexOf('/')) : path;
                    
                    string baseFolderPath = Utils.GetFolderPath(baseFolder);
                    // A missing directory yields an empty array, not an error node.
                    if (!Directory.Exists(fullPath)) return treeNodesArray;
                    
                    // A bare drive like "C:" gets a trailing backslash so it names the drive root
                    // rather than that drive's current directory.
                    DirectoryInfo folder = new DirectoryInfo(fullPath.EndsWith(":") ? fullPath + "\\" : fullPath);

                    Permission permission = Utils.GetCurrentPermission(fullPath);
                    // Without ListFolders permission the result is an empty array.
                    if (permission.ListFolders)
                    {
                        System.Collections.Generic.IComparer<FileSystemInfo> comparer = new NameComparerAsc();

                        DirectoryInfo[] subFolders = folder.GetDirectories();
                        Array.Sort(subFolders, comparer);
                        foreach (DirectoryInfo subFolder in subFolders)
                        {
                            // A subfolder is skipped if any of its attributes overlaps the
                            // configured hide mask.
                            if (Utils.UserSettings.IsHideFileWithAttributes && (subFolder.Attributes & Utils.UserSettings.HideFilesWithAttributes) != 0)
                            {
                            }
                            else
                            {
                                // Ids are fresh GUIDs on every load, and each child carries the
                                // parent's permissions. The path replaces the physical base folder
                                // path with the assigned folder name, trims slashes and uses '/',
                                // so for instance "D:\Share\Reports" under "Docs" becomes
                                // "Docs/Reports".
                                treeNodesArray.Add(new JObject(
                                        new JProperty("id", Guid.NewGuid().ToString()),
                                        new JProperty("text", subFolder.Name),
                                        new JProperty("path", Utils.ReplaceString(subFolder.FullName, baseFolderPath, baseFolder, true).Trim(new char[] { '/', '\\' }).Replace("\\", "/")),
                                        new JProperty("permissions", JsonConvert.SerializeObject(permission))
                                    ));
                            }
                        }
                    }

                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Utils.LogError(ex);
                // The localized access-denied text is formatted with the requested virtual path.
                treeNodesArray.Add(new JObject(
                        new JProperty("id", Guid.NewGuid().ToString()),
                        new JProperty("icon", "Images/error.png"),
                        new JProperty("text", "Error"),
                        new JProperty("error", string.Format(Utils.LocalizationsManager.GetString("CommonGridAccessDenied"), path))
                    ));
            }
            catch (Exception ex)
            {
                Utils.LogError(ex);
                treeNodesArray.Add(new JObject(
                        new JProperty("id", Guid.NewGuid().ToString()),
                        new JProperty("icon", "Images/error.png"),
                        new JProperty("text", "Error"),
                        new JProperty("error", ex.Message)
                    ));
            }
            return treeNodesArray;
        }
    }
}
