/*
 * Exposes administrative remote calls to an Ext.Direct browser client under the action name
 * "Admin": testing folder access, listing shares and allowed folders, maintaining shared folder
 * definitions, users and groups, setting passwords, and paging through the activity log. Every
 * method except ChangePasswordUser first checks Utils.IsAdministrator and returns null when it
 * fails. Mutating calls deserialize the incoming JObject into a model, and most refuse
 * demo-protected items while demo mode is on. They then delegate to Utils.FoldersManager or
 * Utils.AccountsManager and answer with a status of "success" or "error" plus a message. Listing
 * calls build a JArray, log any exception, and return whatever was collected before it.
 */
using Ext.Direct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Web.SessionState;

namespace HttpCommander
{
    /// <summary>
    /// Handler class whose public DirectMethod members are callable from the client; it implements
    /// IRequiresSessionState so ASP.NET gives each request access to the session state.
    /// </summary>
    [DirectAction("Admin")]
    public class AdminHandler : DirectHandler, IRequiresSessionState
    {
        /// <summary>
        /// Fixed provider name returned to the Ext.Direct base class.
        /// </summary>
        public override string ProviderName
        {
            get { return "HttpCommander.Remote.AdminHandler"; }
        }

        /// <summary>
        /// Fixed namespace string returned to the Ext.Direct base class.
        /// </summary>
        public override string Namespace
        {
            get { return "HttpCommander"; }
        }

        /// <summary>
        /// Checks whether the server can resolve and enumerate a configured path. It returns
        /// success=true only when the directory exists and can be listed, and error=true only when
        /// an exception was thrown. Both stay false when the path simply does not exist.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject TestAccess(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            bool success = false, error = false;
            string response = null;
            // The user-entered path is kept unchanged so the localized messages echo what the
            // administrator typed, not the resolved location.
            string path = (string)data["path"];
            try
            {
                string resultantPath = Utils.GetResultantPath(path);
                if (!string.IsNullOrEmpty(resultantPath))
                {
                    // A bare drive such as "C:" means the current directory on that drive, so a
                    // trailing backslash is appended to make it "C:\", the drive root.
                    resultantPath = resultantPath.TrimEnd();
                    if (resultantPath.EndsWith(":")) resultantPath += "\\";
                }
                if (System.IO.Directory.Exists(resultantPath))
                {
                    var d = new System.IO.DirectoryInfo(resultantPath);
                    // Listing the subdirectories forces a real read, so a permission problem
                    // throws and lands in the error branch. Directory.Exists alone would not
                    // report it.
                    var blank = d.GetDirectories();
                    success = true;
                    response = string.Format(Utils.LocalizationsManager.GetString("AdminTestAccessGoodResult"), path);
                }
                else
                    response = string.Format(Utils.LocalizationsManager.GetString("AdminTestAccessBadResult"), path);
            }
            catch (Exception exc)
            {
                error = true;
                // Both the original path and the exception message are formatted into the error
                // text.
                response = string.Format(Utils.LocalizationsManager.GetString("AdminTestAccessErrorResult"), path, exc.Message);
            }

            return new JObject(
                   new JProperty("success", success),
                   new JProperty("error", error),
                   new JProperty("message", response ?? string.Empty));
        }

        /// <summary>
        /// Lists shared folders only when the account manager is the Windows implementation. With
        /// any other manager the result is an empty array.
        /// </summary>
        [DirectMethod]
        public JArray GetSharedFolders()
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            if (Utils.AccountsManager is WindowsAccountManager)
            {
                try
                {
                    foreach (string folder in (Utils.AccountsManager as WindowsAccountManager).GetSharedFolders())
                        data.Add(new JObject(new JProperty("path", folder)));
                }
                catch (Exception exc)
                {
                    // Failures are logged and swallowed; the entries added before the exception
                    // are still returned.
                    Utils.LogError(exc);
                }
            }
            return data;
        }

        /// <summary>
        /// Recursively appends every subdirectory of a physical folder to data, expressed under the
        /// client-facing alias instead of the physical path. Example: alias "Docs" resolving to
        /// D:\Docs with subfolders A and B adds "Docs\A" and "Docs\B". When ListAllowedFoldersPaths
        /// is greater than 1, it also descends into each subfolder, adding entries such as
        /// "Docs\A\X".
        /// </summary>
        void AddAllowedSubfolders(string folder, string alias, ref JArray data)
        {
            if (string.IsNullOrEmpty(folder)) return;
            // Same drive-root normalization as TestAccess: "E:" becomes "E:\" so the root is
            // listed and not the drive's current directory.
            folder = folder.TrimEnd();
            if (folder.EndsWith(":")) folder += "\\";
            try
            {
                string[] folders = System.IO.Directory.GetDirectories(folder);
                foreach (string subfolder in folders)
                {
                    // Only the last path segment of the physical subfolder is joined onto the
                    // alias, so physical locations never appear in the output.
                    var aliasedpath = System.IO.Path.Combine(alias, System.IO.Path.GetFileName(subfolder));
                    data.Add(new JObject(new JProperty("path", aliasedpath)));
                    if (Utils.UserSettings.ListAllowedFoldersPaths>1)
                        AddAllowedSubfolders(subfolder, aliasedpath, ref data);
                }
            }
            catch (Exception exc)
            {
                // Because the try wraps the whole loop, an error on one subfolder stops the
                // remaining siblings at this level and is only logged.
                Utils.LogError(exc);
            }
        }

        /// <summary>
        /// Returns the configured allowed-folder aliases followed by their expanded subfolders, in
        /// tree order. A ListAllowedFoldersPaths value below 1, or a null or empty list, yields an
        /// empty array. A value of 1 adds one level of subfolders, and a value above 1 adds the
        /// whole tree.
        /// </summary>
        [DirectMethod]
        public JArray GetAllowedFolders()
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            List<string> allowedFolders = Utils.UserSettings.AllowedFoldersPaths;
            if (Utils.UserSettings.ListAllowedFoldersPaths < 1 || allowedFolders == null || allowedFolders.Count == 0) return data;
            foreach( string folderAlias in allowedFolders)
            {
                 data.Add(new JObject(new JProperty("path", folderAlias)));
                 // Each alias is resolved to its physical path for enumeration, while the alias
                 // itself is passed on as the display prefix.
                 AddAllowedSubfolders(Utils.GetResultantPath(folderAlias), folderAlias, ref data);
            }
            return data;
        }

        /// <summary>
        /// Returns every shared folder definition with its user and group permission lists
        /// attached.
        /// </summary>
        [DirectMethod]
        public JArray GetFolders()
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            try
            {
                foreach (Folder folder in Utils.FoldersManager.GetFolders())
                {
                    JArray userPerms = new JArray();
                    JArray groupPerms = new JArray();

                    foreach (Permission perm in folder.UserPermissions)
                    {
                        // Each permission goes through JSON serialization and is parsed back, so
                        // the client sees the same property names the serializer produces for
                        // Permission objects.
                        userPerms.Add(JObject.Parse(JsonConvert.SerializeObject(perm)));
                    }
                    foreach (Permission perm in folder.GroupPermissions)
                    {
                        groupPerms.Add(JObject.Parse(JsonConvert.SerializeObject(perm)));
                    }

                    data.Add(new JObject(
                        new JProperty("name", folder.Name),
                        new JProperty("path", folder.Location),
                        new JProperty("description", folder.Description),
                        new JProperty("customField", folder.CustomField),
                        new JProperty("icon", "Images/foldershared.png"),
                        new JProperty("userPerms", userPerms),
                        new JProperty("groupPerms", groupPerms)
                        ));
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            return data;
        }

        /// <summary>
        /// Deletes a folder definition by the "name" property. In demo mode, protected demo folders
        /// are rejected with the localized demo-mode message.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject DeleteFolder(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                // A missing "name" property yields null, which is passed unchanged to the demo
                // check and the manager.
                string name = (string)data["name"];
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoFolder(name))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                Utils.FoldersManager.DeleteFolder(name);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Creates a folder definition from the posted JSON. In demo mode it rejects both the demo
        /// folders themselves and any folder whose location is not enclosed in a demo folder.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject AddFolder(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var folder = JsonConvert.DeserializeObject<Folder>(data.ToString());
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoFolder(folder) || Utils.IsntEnclosedInDemoFolder(folder))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                // The location must also pass the allowed-folder check. The rejection message
                // lists the allowed folders after an HTML line break so they show on a new line in
                // the client.
                if (Utils.IsNotAllowedFolder(folder.Location))
                {
                    response.Add(new JProperty("status", "error"));
                    response.Add(new JProperty("message", string.Format(Utils.LocalizationsManager.GetString("AdminCommonNotAllowedFolderPath"),"</br>" + Utils.GetStringOfAllowedFolders())));
                    return response;
                }
                // Reached only after both the demo and allowed-folder checks pass; any exception
                // from the manager becomes an error status carrying its message.
                Utils.FoldersManager.AddFolder(folder);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Replaces an existing folder definition. It applies the same demo-mode and allowed-folder
        /// checks as AddFolder before delegating to the manager.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject UpdateFolder(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var folder = JsonConvert.DeserializeObject<Folder>(data.ToString());
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoFolder(folder)||Utils.IsntEnclosedInDemoFolder(folder))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                if (Utils.IsNotAllowedFolder(folder.Location))
                {
                    response.Add(new JProperty("status", "error"));
                    response.Add(new JProperty("message", string.Format(Utils.LocalizationsManager.GetString("AdminCommonNotAllowedFolderPath"), "</br>" + Utils.GetStringOfAllowedFolders())));
                    return response;
                }
                    Utils.FoldersManager.UpdateFolder(folder);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Maps each user found on the folder's access control list to its ACL value, but only with
        /// the Windows account manager. Otherwise, or on error, the array is empty or partial.
        /// </summary>
        [DirectMethod]
        public JArray GetUsersFromDACL(string folder)
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            try
            {
                if (Utils.AccountsManager is WindowsAccountManager)
                {
                    var dict = (Utils.AccountsManager as WindowsAccountManager).GetUsersFromDACL(folder);
                    foreach (string username in dict.Keys)
                        data.Add(new JObject(new JProperty("name", username), new JProperty("acl", dict[username])));
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            return data;
        }

        /// <summary>
        /// Group counterpart of GetUsersFromDACL, with the same Windows-only behaviour and error
        /// handling.
        /// </summary>
        [DirectMethod]
        public JArray GetGroupsFromDACL(string folder)
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            try
            {
                if (Utils.AccountsManager is WindowsAccountManager)
                {
                    var dict = (Utils.AccountsManager as WindowsAccountManager).GetGroupsFromDACL(folder);
                    foreach (string groupname in dict.Keys)
                        data.Add(new JObject(new JProperty("name", groupname), new JProperty("acl", dict[groupname])));
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            return data;
        }

        /// <summary>
        /// Lists all accounts with name, email and custom field; password data is not included in
        /// the rows.
        /// </summary>
        [DirectMethod]
        public JArray GetUsers()
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            try
            {
                foreach (User user in Utils.AccountsManager.GetUsers())
                {
                    data.Add(new JObject(
                        new JProperty("name", user.Name),
                        new JProperty("email", user.Email),
                        new JProperty("customField", user.CustomField),
                        new JProperty("icon", "Images/user.png")
                        ));
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            return data;
        }

        /// <summary>
        /// Creates an account from the posted JSON. Unlike the other mutating calls, it has no
        /// demo-mode check here.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject AddUser(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var user = JsonConvert.DeserializeObject<User>(data.ToString());
                Utils.AccountsManager.AddUser(user);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Deletes an account by name and refuses demo users in demo mode.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject DeleteUser(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            // The name is read outside the try block, so a malformed request throws to the
            // framework instead of producing an error status.
            string name = (string)data["name"];
            try
            {
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoUser(name))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                Utils.AccountsManager.DeleteUser(name);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Updates an account and renames it when "origName" differs from the posted name. In demo
        /// mode, the call is refused if either the new or the original name belongs to a demo user.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject UpdateUser(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var user = JsonConvert.DeserializeObject<User>(data.ToString());
                string origName = (string)data["origName"];
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoUser(user) || Utils.IsDemoUser(origName))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                if (!string.IsNullOrEmpty(origName) && origName != user.Name)
                {
                    // The rename runs before UpdateUser, so the update is applied under the new
                    // name.
                    Utils.AccountsManager.RenameUser(origName, user.Name);
                    // When passwords are stored hashed, the reply carries a localized warning in a
                    // "digest" property next to the success status.
                    if (Utils.UserSettings.HashUserPasswords)
                        response.Add(new JProperty("digest", Utils.LocalizationsManager.GetString("AdminUsersRenameWarning")));
                }

                Utils.AccountsManager.UpdateUser(user,true);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Lets a user change their own password by supplying the old and new values. Access is
        /// gated by the EnableChangePassword setting instead of the administrator check. Demo users
        /// are refused in demo mode.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject ChangePasswordUser(JObject data)
        {
            if (!Utils.UserSettings.EnableChangePassword) return null;
            JObject response = new JObject();
            try
            {
                var changePasswordData = JsonConvert.DeserializeObject<ChangePasswordData>(data.ToString());
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoUser(changePasswordData.Name))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                Utils.AccountsManager.ChangePassword(changePasswordData.Name, changePasswordData.OldPassword, changePasswordData.NewPassword);                
                response.Add(new JProperty("status", "success"));
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                Utils.LogError(ex);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", (ex.InnerException ?? ex).Message));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Sets an account's password directly, without the old one, and refuses demo users in demo
        /// mode.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject SetUserPassword(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                string name = (string)data["name"];
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoUser(name))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                string password = (string)data["password"];
                Utils.AccountsManager.SetPassword(name, password);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Lists all groups with their member list, custom field and a constant icon path.
        /// </summary>
        [DirectMethod]
        public JArray GetGroups()
        {
            if (!Utils.IsAdministrator) return null;
            JArray data = new JArray();
            try
            {
                foreach (Group group in Utils.AccountsManager.GetGroups())
                {
                    data.Add(new JObject(
                        new JProperty("name", group.Name),
                        new JProperty("users", group.Users),
                        new JProperty("customField", group.CustomField),
                        new JProperty("icon", "Images/group.png")
                        ));
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            return data;
        }

        /// <summary>
        /// Creates a group from the posted JSON, refusing demo groups in demo mode.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject AddGroup(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var group = JsonConvert.DeserializeObject<Group>(data.ToString());
                if (Utils.UserSettings.IsDemoMode)
                {
                    if (Utils.IsDemoGroup(group))
                    {
                        response.Add(new JProperty("status", "error"));
                        response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                        return response;
                    }
                }
                Utils.AccountsManager.AddGroup(group);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Deletes a group by name after the demo-mode check.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject DeleteGroup(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            string name = (string)data["name"];
            // This demo check sits outside the try block, so an exception raised there is not
            // turned into an error status.
            if (Utils.UserSettings.IsDemoMode)
            {
                if (Utils.IsDemoGroup(name))
                {
                    response.Add(new JProperty("status", "error"));
                    response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                    return response;
                }
            }
            try
            {
                Utils.AccountsManager.DeleteGroup(name);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Updates a group and renames it first when "origName" is present and differs from the new
        /// name, so UpdateGroup then finds it under the new name. In demo mode, the call is refused
        /// when either name is a demo group.
        /// </summary>
        [DirectMethod, ParseAsJson]
        public JObject UpdateGroup(JObject data)
        {
            if (!Utils.IsAdministrator) return null;
            JObject response = new JObject();
            try
            {
                var group = JsonConvert.DeserializeObject<Group>(data.ToString());
                string origName = (string)data["origName"];
            if (Utils.UserSettings.IsDemoMode)
            {
                    if (Utils.IsDemoGroup(group) || Utils.IsDemoGroup(origName))
                {
                    response.Add(new JProperty("status", "error"));
                    response.Add(new JProperty("message", Utils.LocalizationsManager.GetString("ServerDemoMode")));
                    return response;
                    }
                }

                if (!string.IsNullOrEmpty(origName) && origName != group.Name)
                    Utils.AccountsManager.RenameGroup(origName, group.Name);

                Utils.AccountsManager.UpdateGroup(group);
                response.Add(new JProperty("status", "success"));
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
                response.Add(new JProperty("status", "error"));
                response.Add(new JProperty("message", exc.Message));
            }
            return response;
        }

        /// <summary>
        /// Returns one page of log records plus the total count, in the shape a paging grid
        /// expects. sort may be "user", "type", "date" (the default when empty) or "info"; any
        /// other value leaves records in stored order. dir equal to "DESC", in any case, sorts
        /// descending; anything else sorts ascending.
        /// </summary>
        [DirectMethod]
        public JObject GetLog(long start, long limit, string sort, string dir)
        {
            if (!Utils.IsAdministrator) return null;
            string sortField = string.IsNullOrEmpty(sort) ? "date" : sort.Trim().ToLower();
            bool isAscending = true;
            if (!string.IsNullOrEmpty(dir) && dir.Equals("DESC", StringComparison.InvariantCultureIgnoreCase))
                isAscending = false;
            long Count = 0;
            JArray rows = new JArray();

            try
            {
                Log log = Log.Instance;
                // The log instance is locked while counting, sorting and copying, so the count and
                // the rows come from the same snapshot.
                lock (log)
                {
                    IEnumerable<LogRecord> result = log.Records.AsEnumerable();
                    // The total is taken before sorting; sorting does not change the number of
                    // records.
                    Count = result.Count();
                    switch (sortField)
                    {
                        case "user": result = isAscending ? log.Records.OrderBy(r => r.UserName) : log.Records.OrderByDescending(r => r.UserName); break;
                        // Types are ordered by their string names, not by their underlying values.
                        case "type": result = isAscending ? log.Records.OrderBy(r => r.Type.ToString()) : log.Records.OrderByDescending(r => r.Type.ToString()); break;
                        case "date": result = isAscending ? log.Records.OrderBy(r => r.Date) : log.Records.OrderByDescending(r => r.Date); break;
                        case "info": result = isAscending ? log.Records.OrderBy(r => r.MoreInfo) : log.Records.OrderByDescending(r => r.MoreInfo); break;
                    }

                    // Materializing into an array inside the lock fixes the order and allows index
                    // access for the page.
                    LogRecord[] rawRows = result.ToArray();
                    // Example: with 45 records, start 40 and limit 20, Stop is min(60, 45) = 45,
                    // so rows 40 to 44 are returned. A negative start makes indexing throw, which
                    // is caught below and leaves the page empty.
                    long Stop = Math.Min(start + limit, Count);

                    for (long i = start; i < Stop; i++)
                    {
                        rows.Add(new JObject(
                            new JProperty("user", rawRows[i].UserName),
                            new JProperty("type", rawRows[i].Type.ToString()),
                            new JProperty("date", rawRows[i].Date),
                            new JProperty("info", rawRows[i].MoreInfo)));
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.LogError(exc);
            }
            // total is always sent, even when an exception cut the page short.
            return new JObject(new JProperty("total", Count), new JProperty("data", rows));
        }
    }
}
