/*
 * Gathers the static helpers that the request handlers call for configuration, the account and
 * folder managers, the signed-in user, path and permission checks, localization, page markup,
 * cloud tokens and file metadata. Much of the state is per session: the properties read CacheItem,
 * which is the GlobalCache entry of the current HTTP request, and fall back to static fields or to
 * freshly built objects when no request is running. A virtual path goes through GetFullPath,
 * GetFolderPath, AssignedFolders and GetResultantPath to become a physical path.
 * GetCurrentPermission works the other way, from a physical path back to the deepest assigned root
 * folder, to pick a permission. The demo-mode sets are filled by the Create*Manager methods and
 * then read by the IsDemo* checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json.Linq;
using Trinet.Core.IO.Ntfs;

namespace HttpCommander
{
    /// <summary>
    /// Helpers shared by the handlers: settings, the account and folder managers of the session, the current user,
    /// path resolution and permissions, localization, page resources and the licence.
    /// </summary>
    public static class Utils
    {
        #region Settings, managers, licence

        public static Configuation UserSettings
        {
            get { return DefaultConfiguation.Instance; }
        }

        private static IAccountManager accountsManager;
        private static IFolderManager foldersManager;

        /// <summary>
        /// Null outside an HTTP request, which sends every session-scoped property below to its
        /// static or freshly built fallback; inside a request GlobalCache supplies the item of the
        /// current session.
        /// </summary>
        static GlobalCacheItem CacheItem
        {
            get { return HttpContext.Current != null ? GlobalCache.Instance.GetCacheItem() : null; }
        }

        /// <summary>The account manager of the session, else the one of the application (set at the start).</summary>
        public static IAccountManager AccountsManager
        {
            get
            {
                GlobalCacheItem item = CacheItem;
                // A session item that has no manager of its own still falls back to the static
                // field, so the manager installed outside any request serves every session that
                // never set one.
                return item != null && item.AccountManager != null ? item.AccountManager : accountsManager;
            }
            set
            {
                // Inside a request the value goes only to the session's item and the static field
                // keeps its value; outside a request it becomes the shared fallback.
                GlobalCacheItem item = CacheItem;
                if (item != null)
                    item.AccountManager = value;
                else
                    accountsManager = value;
            }
        }

        /// <summary>The folder manager of the session, else the one of the application (set at the start).</summary>
        public static IFolderManager FoldersManager
        {
            get
            {
                GlobalCacheItem item = CacheItem;
                // Same session-then-application rule as AccountsManager.
                return item != null && item.FoldersManager != null ? item.FoldersManager : foldersManager;
            }
            set
            {
                GlobalCacheItem item = CacheItem;
                if (item != null)
                    item.FoldersManager = value;
                else
                    foldersManager = value;
            }
        }

        /// <summary>The account manager of the authentication mode (Runtime.HCAuth).</summary>
        public static IAccountManager CreateAccountsManager()
        {
            IAccountManager manager;
            // Windows, FormsWithWindowsUsers and Shibboleth return at once, so only the eDirectory
            // and XML managers reach the demo-mode capture below; Shibboleth yields its shared
            // instance rather than a new manager.
            switch (UserSettings.Runtime.HCAuth)
            {
                case HCAuthenticationMode.Windows:
                case HCAuthenticationMode.FormsWithWindowsUsers:
                    return new WindowsAccountManager();
                case HCAuthenticationMode.NovellEDirectory:
                    manager = new EDirectoryAccountManager();
                    break;
                case HCAuthenticationMode.Shibboleth:
                    return ShibbolethAccountManager.Instance;
                default:
                    // Any other mode, including a value not named above, reads accounts from
                    // Accounts.xml in the mapped data folder.
                    manager = new XmlAccountManager(Path.Combine(UserSettings.Main.DataFolderPath.MappedPath, "Accounts.xml"));
                    break;
            }
            // In demo mode the user and group names present now become the protected sets; a later
            // call replaces those sets.
            if (UserSettings.IsDemoMode)
                KeepDemoAccounts(manager);
            return manager;
        }

        public static IFolderManager CreateFoldersManager()
        {
            var manager = new XmlFolderManager(Path.Combine(UserSettings.Main.DataFolderPath.MappedPath, "Folders.xml"));
            // The folder list is materialised at this call, so IsDemoFolder compares against the
            // folders as they were then, not against later edits.
            if (UserSettings.IsDemoMode)
                demoFolders = manager.GetFolders().ToList();
            return manager;
        }

        public static SimpleAccountManager ConcreteSimpleAccountManager { get; set; }

        public static SimpleFolderManager ConcreteSimpleFolderManager { get; set; }

        /// <summary>The licence key's format is the maker's: no key validates here.</summary>
        public static LicenseInfo GetLicenseInfo()
        {
            return null;
        }

        public static bool NeedTrialMessage()
        {
            // GetLicenseInfo returns null, so this is true on every call.
            return GetLicenseInfo() == null;
        }

        public static bool LogsEnabled
        {
            // Logging counts as enabled when at least one event kind is configured; an empty list
            // turns it off.
            get { return UserSettings.LogEvents.Count > 0; }
        }

        private static readonly AdminPermissionsManager adminPermissionsManager = new AdminPermissionsManager();

        public static Dictionary<AdminPrivileges, bool> AdminPermissions
        {
            // Computed anew on every read, as is AdminFolders below.
            get { return adminPermissionsManager.CalculatePermissions(); }
        }

        public static List<string> AdminFolders
        {
            get { return adminPermissionsManager.CalculateFolders(); }
        }

        public static PropertyManager PropertiesManager
        {
            get
            {
                GlobalCacheItem item = CacheItem;
                // Outside a request a new manager over Properties.xml is built on each read;
                // inside one it is built on first use and then kept on the session item.
                if (item == null)
                    return new PropertyManager(Path.Combine(UserSettings.DataFolderPath, "Properties.xml"));
                if (item.PropertyManager == null)
                    item.PropertyManager = new PropertyManager(Path.Combine(UserSettings.DataFolderPath, "Properties.xml"));
                return item.PropertyManager;
            }
        }

        /// <summary>Office document templates the client offers for "New": extension → name.</summary>
        public static Dictionary<string, string> OfficeTemplates
        {
            get
            {
                // Keys are lower-case extensions without the dot and values are file names; when
                // two templates share an extension, the one GetFiles lists last wins.
                var templates = new Dictionary<string, string>();
                string folder = Path.Combine(AppRoot, "Templates");
                // A missing Templates folder yields an empty dictionary instead of an exception.
                if (Directory.Exists(folder))
                    foreach (string file in Directory.GetFiles(folder))
                        templates[Path.GetExtension(file).TrimStart('.').ToLowerInvariant()] = Path.GetFileName(file);
                return templates;
            }
        }

        #endregion

        #region Demo mode: the users, groups and folders of the application's start stay as they are

        /// <summary>
        /// Null until demo mode fills them; while they are null every IsDemo* check returns false
        /// and IsntEnclosedInDemoFolder returns true.
        /// </summary>
        private static HashSet<string> demoUsers, demoGroups;
        private static List<Folder> demoFolders;

        /// <summary>Takes the names of the users and groups, and the folders, that the demo mode protects.</summary>
        static void KeepDemoAccounts(IAccountManager manager)
        {
            // Names compare case-insensitively, so a demo account is recognised whatever casing a
            // later request uses.
            demoUsers = new HashSet<string>(manager.GetUsers().Select(u => u.Name), StringComparer.OrdinalIgnoreCase);
            demoGroups = new HashSet<string>(manager.GetGroups().Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsDemoUser(string userName)
        {
            // A null name or an unset set gives false instead of throwing.
            return demoUsers != null && userName != null && demoUsers.Contains(userName);
        }

        public static bool IsDemoUser(User user)
        {
            return IsDemoUser(user.Name);
        }

        public static bool IsDemoGroup(string groupName)
        {
            return demoGroups != null && groupName != null && demoGroups.Contains(groupName);
        }

        public static bool IsDemoGroup(Group group)
        {
            return IsDemoGroup(group.Name);
        }

        public static bool IsDemoFolder(string folderName)
        {
            // Matches on the folder name only, ignoring case, by scanning the list captured at
            // start.
            return demoFolders != null && demoFolders.Any(f => string.Equals(f.Name, folderName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsDemoFolder(Folder folder)
        {
            return IsDemoFolder(folder.Name);
        }

        /// <summary>True when the folder's location is not inside one of the demo folders.</summary>
        public static bool IsntEnclosedInDemoFolder(Folder folder)
        {
            // Both this folder's location and each demo folder's location are expanded for the
            // current user, so pattern-based locations are compared as physical paths; a null
            // result is compared as empty text.
            string path = GetResultantPath(folder.Location);
            return demoFolders == null || !demoFolders.Any(f => IsPathInside(GetResultantPath(f.Location), path ?? string.Empty));
        }

        #endregion

        #region Current user

        public static string GetUserNameNoCache()
        {
            HttpContext context = HttpContext.Current;
            // Anonymous or missing identities give null, which the group and folder helpers treat
            // as no user.
            if (context == null || context.User == null || context.User.Identity == null || !context.User.Identity.IsAuthenticated)
                return null;
            return context.User.Identity.Name;
        }

        public static string CurrentUserName
        {
            get
            {
                GlobalCacheItem item = CacheItem;
                // Inside a request the name comes from the session item, not from the identity;
                // outside one the identity is read directly.
                return item != null ? item.UserName : GetUserNameNoCache();
            }
        }

        public static string CurrentUserDomain
        {
            get { return AccountUtils.CurrentUserDomain; }
        }

        public static bool IsAdministrator
        {
            get { return AccountUtils.IsAdministrator; }
        }

        /// <summary>The names of the groups of the current user.</summary>
        public static List<string> CurrentGroupNames
        {
            get
            {
                string user = CurrentUserName;
                // No user or no manager yields an empty list and never null, so callers can
                // enumerate without checks.
                if (string.IsNullOrEmpty(user) || AccountsManager == null)
                    return new List<string>();
                return AccountsManager.GetGroupsNames(user) ?? new List<string>();
            }
        }

        public static IEnumerable<IGroupIdentity> CurrentGroupIdentities
        {
            // Lazy: each enumeration reads CurrentGroupNames again and maps every name through
            // AccountUtils.GetGroupIdentity.
            get { return CurrentGroupNames.Select(g => AccountUtils.GetGroupIdentity(g)); }
        }

        public static IEnumerable<IGroupIdentity> GetGroupIdentities(System.Web.SessionState.HttpSessionState session, IUserIdentity identity)
        {
            if (identity == null || AccountsManager == null)
                return new List<IGroupIdentity>();
            // Unlike CurrentGroupIdentities, this looks up the groups of the given identity and
            // materialises the list at once.
            return (AccountsManager.GetGroupsNames(identity.Name) ?? new List<string>()).Select(g => AccountUtils.GetGroupIdentity(g)).ToList();
        }

        public static string MatchedGroup
        {
            get { GlobalCacheItem item = CacheItem; return item != null ? item.MatchedGroup : null; }
            // Outside a request the assignment is dropped, and the getter then yields null.
            set { GlobalCacheItem item = CacheItem; if (item != null) item.MatchedGroup = value; }
        }

        #endregion

        #region Folders, paths and permissions

        /// <summary>
        /// Both slash kinds count as physical separators, so paths written with either one are
        /// trimmed, split and compared alike.
        /// </summary>
        public static readonly char[] PhysicalPathSeparatorChars = new char[] { '\\', '/' };

        /// <summary>The physical folder of the web application, without a trailing separator.</summary>
        public static string AppRoot
        {
            // Example: an application path that ends in a backslash loses it, so '%APPROOT%\Data'
            // expands without a doubled separator.
            get { return HttpRuntime.AppDomainAppPath.TrimEnd(PhysicalPathSeparatorChars); }
        }

        /// <summary>The root folders assigned to the current user and to the user's groups, and whose filter (a group-policy
        /// drive's) passes the user.</summary>
        public static IEnumerable<Folder> AssignedFolders
        {
            get
            {
                string user = CurrentUserName;
                // An anonymous user or a missing folder manager sees no folders.
                if (string.IsNullOrEmpty(user) || FoldersManager == null)
                    return new List<Folder>();
                // The group names and domain are read once and shared by every filter evaluation;
                // the returned sequence is lazy, so the filters run again on each enumeration, for
                // example in every FindAssignedFolder call.
                List<string> groups = CurrentGroupNames;
                string domain = AccountUtils.CurrentUserDomain;
                // A folder without a filter passes; otherwise the filter text is parsed into a
                // tree and evaluated against the domain, the user and the groups.
                return FoldersManager.GetFolders(user, groups).Where(f => string.IsNullOrEmpty(f.Filter) ||
                    UserGroupFilterHelper.GetTree(f.Filter).Calc(domain, user, groups.ToArray()));
            }
        }

        /// <summary>Replaces the patterns of a folder location: %APPROOT%, %USERNAME%, %LOGONUSER%, %HOME%.</summary>
        public static string GetResultantPath(string location)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(location))
                return location;
            // All replacements ignore case, so '%approot%' works too; %APPROOT% is replaced first,
            // then the user patterns.
            string path = ReplaceString(location, "%APPROOT%", AppRoot, true);
            string logonUser = CurrentUserName ?? string.Empty;
            // Noted before substitution, because afterwards the text no longer shows whether the
            // location depended on the user; only such locations are created on demand below.
            bool userPattern = path.IndexOf("%USERNAME%", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               path.IndexOf("%LOGONUSER%", StringComparison.OrdinalIgnoreCase) >= 0;
            path = ReplaceString(path, "%USERNAME%", AccountUtils.GetSimpleUserName(logonUser), true);
            path = ReplaceString(path, "%LOGONUSER%", logonUser.Replace('\\', '.'), true);
            // The home folder is looked up only when the pattern occurs, so locations without
            // %HOME% never call the account manager.
            if (path.IndexOf("%HOME%", StringComparison.OrdinalIgnoreCase) >= 0)
                path = ReplaceString(path, "%HOME%", AccountsManager.GetHomeFolder(logonUser) ?? string.Empty, true);
            // On a system whose separator is '/', backslashes become slashes.
            if (Path.DirectorySeparatorChar == '/')
                path = path.Replace('\\', '/');
            // Trailing separators are removed except from a one-character path, so '/' stays a
            // root. Example: 'C:\' trims to 'C:', and the next step restores 'C:\', because a bare
            // drive letter would mean that drive's current directory.
            if (path.Length > 1)
                path = path.TrimEnd(PhysicalPathSeparatorChars);
            if (path.EndsWith(":"))
                path += Path.DirectorySeparatorChar;
            // Only user-dependent locations are created on demand, and only when
            // CreateRootFoldersIfNotExists is on; a fixed location that is missing stays missing.
            if (userPattern && UserSettings.CreateRootFoldersIfNotExists && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        static Folder FindAssignedFolder(string name)
        {
            // Root folder names compare case-insensitively, and the first assigned folder with the
            // name wins.
            return AssignedFolders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The physical path of the root folder with the given name, null when the user has none.</summary>
        public static string GetFolderPath(string folderName)
        {
            Folder folder = FindAssignedFolder(folderName);
            // Null when the user has no root folder of that name, which GetFullPath treats as not
            // found.
            return folder != null ? GetResultantPath(folder.Location) : null;
        }

        public static string GetFullPath(string virtualPath)
        {
            return GetFullPath(virtualPath, true);
        }

        /// <summary>
        /// Resolves a virtual path "RootFolder/sub/file" to its physical path. When the root folder is not assigned to
        /// the user, throws RootFolderForPathNotFoundException, or returns null if throwIfNotFound is false.
        /// </summary>
        public static string GetFullPath(string virtualPath, bool throwIfNotFound)
        {
            // Both slash kinds split the path and empty segments vanish, so '/Docs//a/' gives the
            // segments Docs and a.
            string[] parts = (virtualPath ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // A '..' segment, or a segment that is itself rooted such as 'C:', leaves the path
            // unresolved, because Path.Combine would climb out of the root or replace it; the
            // first segment names the root folder.
            string root = parts.Length > 0 && !parts.Contains("..") && !parts.Any(Path.IsPathRooted) ? GetFolderPath(parts[0]) : null;
            if (root == null)
            {
                if (throwIfNotFound)
                    throw new RootFolderForPathNotFoundException(virtualPath);
                return null;
            }
            // The remaining segments are joined onto the root in order. Example: 'Docs/a/b.txt'
            // with Docs at 'D:\Share' gives 'D:\Share\a\b.txt', and 'Docs' alone gives the root
            // itself.
            return parts.Skip(1).Aggregate(root, Path.Combine);
        }

        /// <summary>The assigned root folder that holds the physical path (the deepest one).</summary>
        static Folder FindFolderOfPath(string physicalPath, out string rootPath)
        {
            // rootPath stays null, and the result is null, when no assigned root holds the path.
            rootPath = null;
            Folder result = null;
            if (string.IsNullOrEmpty(physicalPath))
                return null;
            foreach (Folder folder in AssignedFolders)
            {
                string root = GetResultantPath(folder.Location);
                if (string.IsNullOrEmpty(root) || !IsPathInside(root, physicalPath))
                    continue;
                // The longer root wins: with roots 'D:\Share' and 'D:\Share\Team', the path
                // 'D:\Share\Team\x' belongs to Team. Between roots of equal length the first one
                // found is kept.
                if (rootPath == null || root.Length > rootPath.Length)
                {
                    rootPath = root;
                    result = folder;
                }
            }
            return result;
        }

        static bool IsPathInside(string root, string path)
        {
            // A path is inside when it equals the root, ignoring case and trailing separators, or
            // when it continues the root with a separator. Example: 'D:\Share\a' is inside
            // 'D:\Share', but 'D:\Share2' is not, because the character after the prefix is '2'.
            string r = root.TrimEnd(PhysicalPathSeparatorChars);
            return path.TrimEnd(PhysicalPathSeparatorChars).Equals(r, StringComparison.OrdinalIgnoreCase) ||
                   (path.StartsWith(r, StringComparison.OrdinalIgnoreCase) && path.Length > r.Length &&
                    PhysicalPathSeparatorChars.Contains(path[r.Length]));
        }

        static bool IdentityMatches(string identityName, string name)
        {
            if (string.IsNullOrEmpty(identityName) || string.IsNullOrEmpty(name))
                return false;
            // Entries starting with 'regex:' match case-insensitively and unanchored, so
            // 'regex:sales' also matches 'presales'; only ^ and $ in the pattern limit a match to
            // whole names.
            if (identityName.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
                return Regex.IsMatch(name, identityName.Substring(6), RegexOptions.IgnoreCase);
            // Plain entries must equal the whole name, ignoring case.
            return string.Equals(identityName, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The permission of the current user on a physical path: the user's own permission of the root folder that holds
        /// the path, else the permission of the first of the user's groups found there; null outside the user's folders.
        /// </summary>
        public static Permission GetCurrentPermission(string physicalPath)
        {
            string root;
            // The path first goes through GetResultantPath, which also trims trailing separators,
            // and then the deepest assigned root that holds it is searched.
            Folder folder = FindFolderOfPath(GetResultantPath(physicalPath), out root);
            if (folder == null)
                return null;
            string user = CurrentUserName;
            // User entries are checked first and take precedence over any group entry, whatever
            // rights either grants.
            Permission permission = folder.UserPermissions.FirstOrDefault(p => IdentityMatches(p.IdentityName, user));
            if (permission != null)
                return permission;
            List<string> groups = CurrentGroupNames;
            // Among group entries the folder's list order decides: the first entry that matches
            // any of the user's groups is returned, not the entry for the first group in the
            // user's list.
            return folder.GroupPermissions.FirstOrDefault(p => groups.Any(g => IdentityMatches(p.IdentityName, g)));
        }

        /// <summary>Checks an extension against the list restriction (or the create restriction) of a permission.</summary>
        public static bool IsExtensionAllowed(Permission permission, string extension, bool isCreate)
        {
            // No permission means no access.
            if (permission == null)
                return false;
            FileTypeRestriction restriction = isCreate ? permission.CreateRestriction : permission.ListRestriction;
            // No restriction of the chosen kind allows every extension.
            if (restriction == null)
                return true;
            string ext = (extension ?? string.Empty).TrimStart('.');
            // Leading dots, and spaces around listed entries, are ignored, so a listed ' .PNG'
            // matches 'png' or '.png'. Example: an Allow list of jpg and png accepts 'JPG' and
            // rejects 'gif'; a Deny list with the same entries does the opposite.
            bool listed = restriction.Extensions.Any(e => string.Equals(e.Trim().TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
            return restriction.Type == RestrictionType.Allow ? listed : !listed;
        }

        public static bool IsGUID(string value)
        {
            Guid guid;
            // Any format Guid.TryParse accepts counts, with or without braces or hyphens.
            return Guid.TryParse(value, out guid);
        }

        public static string GetRestrictionMessage(Permission permission)
        {
            // The one-argument form describes the create restriction.
            return GetRestrictionMessage(permission, true);
        }

        public static string GetRestrictionMessage(Permission permission, bool isCreate)
        {
            // Reads the same restriction that IsExtensionAllowed picks for isCreate; the
            // extensions are joined with commas exactly as stored.
            FileTypeRestriction restriction = isCreate ? permission.CreateRestriction : permission.ListRestriction;
            string extensions = string.Join(", ", restriction.Extensions);
            return restriction.Type == RestrictionType.Allow
                ? string.Format("Only files with the extensions {0} are allowed.", extensions)
                : string.Format("Files with the extensions {0} are not allowed.", extensions);
        }

        /// <summary>True when allowed folder paths are set and the location is inside none of them.</summary>
        public static bool IsNotAllowedFolder(string location)
        {
            // No list, or an empty list, allows every location.
            List<string> allowed = UserSettings.AllowedFoldersPaths;
            string path = GetResultantPath(location) ?? string.Empty;
            // Each allowed path is expanded with the current user's patterns before the
            // containment test.
            return allowed != null && allowed.Count > 0 && !allowed.Any(a => IsPathInside(GetResultantPath(a), path));
        }

        public static string GetStringOfAllowedFolders()
        {
            // Each path is HTML-encoded before the paths are joined with line breaks for display.
            return string.Join("</br>", UserSettings.AllowedFoldersPaths.Select(HttpUtility.HtmlEncode));
        }

        public static bool VerifyFileName(string name)
        {
            // Rejects blank names, names made only of dots such as '.' and '..', invalid file-name
            // characters and either slash, which keeps the name a single segment on every
            // platform.
            return !string.IsNullOrWhiteSpace(name) && name.Trim('.').Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   name.IndexOfAny(PhysicalPathSeparatorChars) < 0;
        }

        public static void VerifyFileNameWithException(string name)
        {
            if (!VerifyFileName(name))
                throw new ArgumentException(string.Format("Invalid file name \"{0}\".", name));
        }

        /// <summary>A part of a file name (an extension, a folder name) with no path separators or invalid characters.</summary>
        public static bool VerifyPathFragment(string fragment)
        {
            // Same test as VerifyFileName.
            return VerifyFileName(fragment);
        }

        /// <summary>An absolute path of this machine with no invalid characters and no ".." parts.</summary>
        public static bool VerifyAbsolutePhysicalPath(string path)
        {
            // Splitting on both slash kinds finds whole '..' segments, so 'C:\a\..\b' fails while
            // 'C:\a..b' passes.
            return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(path) &&
                   !path.Split(PhysicalPathSeparatorChars).Contains("..");
        }

        /// <summary>A path of the web application ("~/...") with no invalid characters and no ".." parts.</summary>
        public static bool VerifyRelativePhysicalPath(string path)
        {
            // Requires the '~' application-root prefix; '..' segments are rejected as in
            // VerifyAbsolutePhysicalPath.
            return !string.IsNullOrWhiteSpace(path) && path.StartsWith("~") && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
                   !path.Split(PhysicalPathSeparatorChars).Contains("..");
        }

        public static string ReplaceString(string str, string oldValue, string newValue, bool ignoreCase)
        {
            // Null or empty input, and an empty search value, return the input unchanged.
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(oldValue))
                return str;
            // The search text is escaped so that its characters match literally, and each '$' in
            // the replacement is doubled so the regex engine inserts it literally. Example:
            // replacing '%HOME%' with 'D:\$data' yields 'D:\$data', not a group substitution.
            return Regex.Replace(str, Regex.Escape(oldValue), (newValue ?? string.Empty).Replace("$", "$$"),
                ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        #endregion

        #region Metadata (NTFS alternate data streams)

        static FileSystemInfo GetFileSystemInfo(string path)
        {
            // An existing directory gets a DirectoryInfo; anything else, including a missing path,
            // is treated as a file.
            return Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        }

        public static string GetAlternateStreamTextWithExceptions(string path, string streamName)
        {
            FileSystemInfo fsi = GetFileSystemInfo(path);
            // Null when the stream does not exist, so callers can tell a missing stream from empty
            // text.
            if (!fsi.AlternateDataStreamExists(streamName))
                return null;
            using (StreamReader reader = fsi.GetAlternateDataStream(streamName, FileMode.Open).OpenText())
                return reader.ReadToEnd();
        }

        public static string GetAlternateStreamText(string path, string streamName)
        {
            try
            {
                // Any exception returns null, the same result as a missing stream.
                return GetAlternateStreamTextWithExceptions(path, streamName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void RewriteStreamWithExceptions(string path, string streamName, string text)
        {
            FileSystemInfo fsi = GetFileSystemInfo(path);
            // FileMode.Create replaces any earlier content of the stream.
            using (var writer = new StreamWriter(fsi.GetAlternateDataStream(streamName, FileMode.Create).OpenWrite()))
                writer.Write(text);
        }

        public static void RewriteStream(string path, string streamName, string text)
        {
            try
            {
                // Exceptions are caught and dropped, so the caller goes on whether or not the
                // write succeeded; the delete wrapper below behaves the same.
                RewriteStreamWithExceptions(path, streamName, text);
            }
            catch (Exception)
            {
            }
        }

        public static void DeleteAlternateStreamTextWithExceptions(string path, string streamName)
        {
            GetFileSystemInfo(path).DeleteAlternateDataStream(streamName);
        }

        public static void DeleteAlternateStreamText(string path, string streamName)
        {
            try
            {
                DeleteAlternateStreamTextWithExceptions(path, streamName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The value of a details (metadata) title of a file or folder, from its "Metadata" stream.</summary>
        public static string GetMetaDataValue(FileSystemInfo fsi, string title)
        {
            // The 'Metadata' stream holds a JSON array of objects with title and value properties;
            // an absent, unreadable or empty stream gives an empty string.
            string metaData = GetAlternateStreamText(fsi.FullName, "Metadata");
            if (string.IsNullOrEmpty(metaData))
                return string.Empty;
            // Text that is not a JSON array throws here; only errors while reading the stream are
            // caught, inside GetAlternateStreamText.
            JArray arr = JArray.Parse(metaData);
            FixMetaDataArray(ref arr);
            // Titles compare case-insensitively and the first match wins; a missing or null value
            // gives an empty string.
            JToken item = arr.FirstOrDefault(el => string.Equals((string)el["title"], title, StringComparison.OrdinalIgnoreCase));
            return item != null ? (string)item["value"] ?? string.Empty : string.Empty;
        }

        /// <summary>Keeps the {title, value} items of a parsed "Metadata" stream (drops what is not an object).</summary>
        public static void FixMetaDataArray(ref JArray arr)
        {
            // Replaces the caller's array with a new one that holds only the object items, in
            // their order; numbers, strings and nested arrays are dropped.
            arr = new JArray(arr.OfType<JObject>());
        }

        public static bool IsVersionsDir(string path)
        {
            // Trailing slashes are trimmed first, so a path ending in the versions folder plus a
            // slash is recognised too; the name compares case-insensitively with
            // FileVersions.VersionsDirName.
            return string.Equals(Path.GetFileName(path.TrimEnd('\\', '/')), FileVersions.VersionsDirName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A date the client sends (seconds since 1970 UTC, or a date text) as UTC; null when it is neither.</summary>
        public static DateTime? GetDateUTCFromSpecString(string text)
        {
            long seconds;
            DateTime date;
            // Integer text is tried first, so a numeric string is read as seconds since the epoch:
            // '86400' gives one day after it, and negative values give times before it.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            // Other text is parsed with the invariant culture; text without a zone is taken as
            // UTC, and the result is converted to UTC.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                return date;
            return null;
        }

        /// <summary>The name of the volume of a path (\\?\Volume{GUID}\; Windows only).</summary>
        public static string GetVolumeGUID(string path)
        {
            var volume = new StringBuilder(260);
            var name = new StringBuilder(50);
            // Two steps: find the mount point that holds the path, then ask for the volume name of
            // that mount point; the buffers hold 260 and 50 characters.
            if (!NativeMethods.GetVolumePathName(path, volume, volume.Capacity) ||
                !NativeMethods.GetVolumeNameForVolumeMountPoint(volume.ToString(), name, name.Capacity))
                throw new Win32Exception();
            return name.ToString();
        }

        public static string[] MetaDataValues(FileSystemInfo[] items, string title)
        {
            // One entry per item, in order, with an empty string where the title is absent.
            return items.Select(i => GetMetaDataValue(i, title)).ToArray();
        }

        #endregion

        #region Localization

        static LocalizationManager CreateLocalizationManager(string language)
        {
            // The language file and English.xml are both passed, each from the Localization folder
            // under PhysicalASPPath.
            return new LocalizationManager(Path.Combine(PhysicalASPPath, "Localization", language + ".xml"),
                                           Path.Combine(PhysicalASPPath, "Localization", "English.xml"));
        }

        /// <summary>The localization of the session's language; never null.</summary>
        public static LocalizationManager LocalizationsManager
        {
            get
            {
                // Outside a request a manager is built on each read; inside one, the first read
                // builds it for CurrentLanguage and the session item keeps it.
                GlobalCacheItem item = CacheItem;
                if (item == null)
                    return CreateLocalizationManager(CurrentLanguage);
                if (item.LocalizationManager == null)
                    item.LocalizationManager = CreateLocalizationManager(CurrentLanguage);
                return item.LocalizationManager;
            }
            set
            {
                GlobalCacheItem item = CacheItem;
                // Outside a request the assignment is dropped.
                if (item != null)
                    item.LocalizationManager = value;
            }
        }

        /// <summary>The localization of a session or of a user's cache item (null when there is none).</summary>
        public static LocalizationManager GetLocalizationsManager(System.Web.SessionState.HttpSessionState session, IUserIdentity identity)
        {
            // Looks up the item from the given session and identity name instead of from the
            // current request.
            GlobalCacheItem item = GlobalCache.Instance.GetCacheItem(session, identity != null ? identity.Name : null);
            if (item == null)
                return null;
            if (item.LocalizationManager == null)
                item.LocalizationManager = CreateLocalizationManager(string.IsNullOrEmpty(item.Language) ? UserSettings.DefaultLanguage : item.Language);
            return item.LocalizationManager;
        }

        public static string CurrentLanguage
        {
            get
            {
                GlobalCacheItem item = CacheItem;
                // Falls back to DefaultLanguage outside a request, or when the session has chosen
                // no language.
                return item != null && !string.IsNullOrEmpty(item.Language) ? item.Language : UserSettings.DefaultLanguage;
            }
            set
            {
                GlobalCacheItem item = CacheItem;
                // Only letters, digits, underscores, hyphens and spaces are accepted, so the
                // value, later joined into 'Localization/<language>.xml', holds no dots or
                // separators; null and other values are ignored without error.
                if (item != null && Regex.IsMatch(value ?? string.Empty, @"^[\w\- ]+$"))
                    item.Language = value;
            }
        }

        public static void SetLanguageCookie(string language)
        {
            // The language is UTF-8 encoded, then Base64 encoded, then URL-encoded; DecodeFrom64
            // undoes the Base64 step. The cookie expires one year after it is set.
            HttpContext.Current.Response.Cookies.Set(new HttpCookie("htclang",
                HttpUtility.UrlEncode(Convert.ToBase64String(Encoding.UTF8.GetBytes(language)))) { Expires = DateTime.Now.AddYears(1) });
        }

        public static string DecodeFrom64(string encoded)
        {
            try
            {
                // Invalid Base64 gives null instead of an exception; other exceptions, such as the
                // one for a null argument, are not caught.
                return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>The languages of the files in the Localization folder.</summary>
        public static List<string> AvailableLocalizations
        {
            // Each .xml file name without its extension is a language, so English.xml gives
            // English; the Localization folder must exist.
            get { return Directory.GetFiles(Path.Combine(PhysicalASPPath, "Localization"), "*.xml").Select(Path.GetFileNameWithoutExtension).ToList(); }
        }

        /// <summary>The Ext JS locale script of the current language, when the client has one.</summary>
        public static string RelativeExtJSLocalizator
        {
            get
            {
                // The language is put into the locale script name as it stands; when no such
                // script exists the result is null.
                string file = string.Format("Scripts/locale/ext-lang-{0}.js", CurrentLanguage);
                return File.Exists(Path.Combine(PhysicalASPPath, file)) ? file : null;
            }
        }

        public static string GetRelativeLocalizedMobileHelpUrl()
        {
            // The same mobile manual is returned for every language.
            return VirtualClientPath + "Manual/mobile.html";
        }

        #endregion

        #region Page resources

        public const string DebugSuffix = "-debug";
        public const string MinSuffix = "-min";
        public const string MobileFolder = "mobile/";
        /// <summary>
        /// A format string: {0} goes before the Images folder and {1} after 'xtheme-'.
        /// </summary>
        public const string cssPhysPathTemplate = "{0}\\Images\\resources_1.5\\css\\xtheme-{1}.css";

        public static bool AdminPanelFirstLoad
        {
            // True until Folders.xml exists in the data folder.
            get { return !File.Exists(Path.Combine(UserSettings.DataFolderPath, "Folders.xml")); }
        }

        /// <summary>The virtual folder of the HttpCommander files (setting Main.VirtualHttpCommanderPath, default "~/").</summary>
        public static string VirtualASPPath
        {
            get
            {
                string path = UserSettings.Main.VirtualHttpCommanderPath.Value;
                // A blank setting falls back to the application root.
                return string.IsNullOrWhiteSpace(path) ? "~/" : path.Trim();
            }
        }

        public static string PhysicalASPPath
        {
            // A '~' path is mapped through the hosting environment; any other value is used
            // directly as a physical path.
            get { return VirtualASPPath.StartsWith("~") ? HostingEnvironment.MapPath(VirtualASPPath) : VirtualASPPath; }
        }

        /// <summary>The URL of the HttpCommander files as the browser sees it, with a trailing slash.</summary>
        public static string VirtualClientPath
        {
            get
            {
                // Example: '~/hc' in an application at '/files' gives '/files/hc/'; a value
                // without '~' is used as written, with a slash added when it lacks one.
                string path = VirtualASPPath.StartsWith("~") ? VirtualPathUtility.ToAbsolute(VirtualASPPath) : VirtualASPPath;
                return path.EndsWith("/") ? path : path + "/";
            }
        }

        public static string AppRootUrl
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                // The request URL's scheme, host and port, followed by VirtualClientPath.
                return request.Url.GetLeftPart(UriPartial.Authority) + VirtualClientPath;
            }
        }

        public static bool IsAbsoluteUrl(string url)
        {
            Uri uri;
            // Only absolute http and https URLs count; relative URLs and other schemes give false.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static void AddCss(string url, Page page)
        {
            AddCss(url, page, false);
        }

        /// <summary>Adds a style sheet link to the page header; at the end of the header when last is true.</summary>
        public static void AddCss(string url, Page page, bool last)
        {
            var link = new HtmlLink { Href = url };
            link.Attributes["type"] = "text/css";
            link.Attributes["rel"] = "stylesheet";
            if (last)
                page.Header.Controls.Add(link);
            else
                page.Header.Controls.AddAt(page.Header.Controls.OfType<HtmlLink>().Count(), link);
        }

        public static void AddScript(string url, bool last, Page page)
        {
            var script = new HtmlGenericControl("script");
            script.Attributes["type"] = "text/javascript";
            script.Attributes["src"] = url;
            if (last)
                page.Header.Controls.Add(script);
            else
                page.Header.Controls.AddAt(0, script);
        }

        public static void AddMeta(string name, string content, Page page)
        {
            page.Header.Controls.Add(new HtmlMeta { Name = name, Content = content });
        }

        /// <summary>Hidden images that the browser loads with the page, so that the interface shows them at once.</summary>
        public static string WriteLoadedImages()
        {
            // URL-path-encoded once and reused for every image source.
            string relPath = HttpUtility.UrlPathEncode(VirtualClientPath);
            var sb = new StringBuilder("<div style=\"display:none\">");
            foreach (string image in new[] { "folder.png", "folderftp.png", "up.png", "error.png" })
                sb.AppendFormat("<img src=\"{0}Images/{1}\" alt=\"\" />", relPath, image);
            return sb.Append("</div>").ToString();
        }

        /// <summary>For a control on another site: tells the user when the file manager has not started in time.</summary>
        public static string GetSetTimeOutScript(string id)
        {
            // Doubled braces are literal braces of the JavaScript. After 60000 milliseconds, if
            // the global named by id is still undefined or falsy, the element '<id>_loading' gets
            // the localized message, escaped for a double-quoted string.
            return string.Format("setTimeout(function(){{ if (typeof {0} == 'undefined' || !{0}) {{ var m = document.getElementById('{0}_loading'); if (m) m.innerHTML = \"{1}\"; }} }}, 60000);",
                id, PrepareLiteralString(LocalizationsManager.GetString("CommonApplicationNotLoaded") ?? "The application could not be loaded."));
        }

        /// <summary>A link back to the sign-in page, shown with the loading message of the main site.</summary>
        public static string GetReloginLoadMaskHref(string id, bool usedByIndirectSite)
        {
            if (usedByIndirectSite)
                return string.Empty;
            // The anchor starts hidden; its text is HTML-encoded and falls back to the English
            // text when GetString returns null.
            return string.Format("<a id=\"{0}_relogin\" href=\"{1}Login.aspx\" style=\"display:none\">{2}</a>", id,
                HttpUtility.UrlPathEncode(VirtualClientPath), HttpUtility.HtmlEncode(LocalizationsManager.GetString("CommandRelogin") ?? "Sign in again"));
        }

        public static string PrepareLiteralString(string input)
        {
            // Backslashes are doubled first, so the escapes added afterwards are not doubled
            // again. Example: a"b\c becomes a\"b\\c. Only Environment.NewLine sequences become
            // \r\n.
            return string.IsNullOrEmpty(input) ? input : input.Replace("\\", "\\\\").Replace(Environment.NewLine, "\\r\\n").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Any token in the pattern counts, including the generic 'Mobile', so devices not named
        /// here also match; the regex is built once and shared.
        /// </summary>
        static readonly Regex mobileAgents = new Regex(@"iPhone|iPod|iPad|Android|BlackBerry|Windows Phone|IEMobile|Opera Mini|Mobile", RegexOptions.IgnoreCase);

        public static bool DetectMobileBrowser(Page page)
        {
            string ua = page.Request.UserAgent ?? string.Empty;
            return mobileAgents.IsMatch(ua);
        }

        /// <summary>Sencha Touch runs on WebKit mobile browsers.</summary>
        public static bool IsSenchaSupported(Page page)
        {
            string ua = page.Request.UserAgent ?? string.Empty;
            // Any user agent that contains AppleWebKit counts, desktop browsers included.
            return ua.IndexOf("AppleWebKit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The icon of the current icon set (settings UI.IconSetPath, UI.IconSetExt).</summary>
        public static string GetPathToIcon(string name)
        {
            // The pieces are concatenated as they are; no separator is added between IconSetPath
            // and the name.
            return "Images/" + UserSettings.UI.IconSetPath.Value + name + UserSettings.UI.IconSetExt.Value;
        }

        static readonly Regex noSvgAgents = new Regex(@"MSIE [5-8]\.|Android [12]\.", RegexOptions.IgnoreCase);

        public static bool isSvgSupported(string userAgent)
        {
            // Only IE 5 to 8 and Android 1.x to 2.x are treated as lacking SVG; a null user agent
            // counts as supporting it.
            return !noSvgAgents.IsMatch(userAgent ?? string.Empty);
        }

        /// <summary>
        /// Splits a list of e-mails (separated by , ; or new lines) into the lower-case addresses (or names that are no
        /// address) and the lower-case display names.
        /// </summary>
        public static void GetEmailsAndFillNames(string emailsString, out List<string> emails, out List<string> names)
        {
            emails = new List<string>();
            names = new List<string>();
            // Splitting on the line feed leaves any carriage return in the token, and Trim removes
            // it there.
            foreach (string item in (emailsString ?? string.Empty).Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lower-casing happens before parsing, so display names also come out lower-case.
                string token = item.Trim().ToLower();
                if (token.Length == 0)
                    continue;
                try
                {
                    // A token of the form 'Name <address>' puts the address into emails and Name
                    // into names; a bare address adds nothing to names.
                    var address = new System.Net.Mail.MailAddress(token);
                    emails.Add(address.Address);
                    if (!string.IsNullOrEmpty(address.DisplayName))
                        names.Add(address.DisplayName);
                }
                catch (FormatException)
                {
                    // Text that is not an address goes into both lists as it is, so the two lists
                    // need not line up by index.
                    emails.Add(token);
                    names.Add(token);
                }
            }
        }

        /// <summary>Set when the WebDAV module has seen a request (the diagnostics page tells it).</summary>
        public static bool isWebDavModuleBeginRequestRised;

        public static bool IsBasicAuth()
        {
            // Only the scheme word is checked; the credentials are not decoded here.
            string auth = HttpContext.Current.Request.Headers["Authorization"];
            return auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSSLConnection()
        {
            return HttpContext.Current.Request.IsSecureConnection;
        }

        #endregion

        #region Cloud tokens of the session

        public static string GoogleAuthSubSessionToken
        {
            get { GlobalCacheItem item = CacheItem; return item != null ? item.GoogleAuthSubSessionToken : null; }
            set { GlobalCacheItem item = CacheItem; if (item != null) item.GoogleAuthSubSessionToken = value; }
        }

        public static string GetDropboxOAuthToken(string sessionId)
        {
            // Dropbox tokens are looked up by session id instead of through the current request;
            // no item gives null.
            GlobalCacheItem item = GlobalCache.Instance.GetCacheItem(sessionId, null);
            return item != null ? item.DropboxOAuthToken : null;
        }

        public static string GetDropboxOAuthTokenSecret(string sessionId)
        {
            GlobalCacheItem item = GlobalCache.Instance.GetCacheItem(sessionId, null);
            return item != null ? item.DropboxOAuthTokenSecret : null;
        }

        public static void SetDropboxOAuthToken(string sessionId, string token)
        {
            GlobalCacheItem item = GlobalCache.Instance.GetCacheItem(sessionId, null);
            // An unknown session id drops the value, as in SetDropboxOAuthTokenSecret.
            if (item != null)
                item.DropboxOAuthToken = token;
        }

        public static void SetDropboxOAuthTokenSecret(string sessionId, string tokenSecret)
        {
            GlobalCacheItem item = GlobalCache.Instance.GetCacheItem(sessionId, null);
            if (item != null)
                item.DropboxOAuthTokenSecret = tokenSecret;
        }

        /// <summary>Box is offered when the application is registered with Box (settings Office.BoxClientId and BoxClientSecret).</summary>
        public static bool IsAllowedBoxFeature
        {
            // Both the id and the secret must be non-empty.
            get { return !string.IsNullOrEmpty(UserSettings.Office.BoxClientId.Value) && !string.IsNullOrEmpty(UserSettings.Office.BoxClientSecret.Value); }
        }

        /// <summary>The OneDrive account the session signed in to with the old API (null: none).</summary>
        public static SkyDriveUserConnectionInfo SkyDriveUserInfo
        {
            get { GlobalCacheItem item = CacheItem; return item != null ? item.SkyDriveUserInfo : null; }
            set { GlobalCacheItem item = CacheItem; if (item != null) item.SkyDriveUserInfo = value; }
        }

        /// <summary>Forgets the session's OneDrive sign-in.</summary>
        public static void ClearCurrentLiveAccessToken()
        {
            // Goes through the setter, so nothing is cleared outside a request.
            SkyDriveUserInfo = null;
        }

        public static bool UseNewSkyDriveAPI
        {
            get { return UserSettings.Office.UseNewSkyDriveAPI.Value; }
        }

        /// <summary>OneDrive for Business is offered when the application is registered with Azure AD (client id, key, root URL).</summary>
        public static bool IsAllowedOneDriveForBusiness
        {
            get
            {
                var office = UserSettings.Office;
                // All three settings must be non-empty.
                return !string.IsNullOrEmpty(office.OneDriveForBusinessAppClientID.Value) && !string.IsNullOrEmpty(office.OneDriveForBusinessAppKey.Value) &&
                    !string.IsNullOrEmpty(office.OneDriveForBusinessRootUrl.Value);
            }
        }

        /// <summary>The sign-in page of OneDrive for Business on this server, where Azure AD sends the code.</summary>
        public static Uri OneDriveForBusinessRedirectUri
        {
            // The handler's absolute path replaces the path of the request URL while keeping its
            // scheme, host and port, so the redirect points at the address the request came in on.
            get { return new Uri(HttpContext.Current.Request.Url, VirtualPathUtility.ToAbsolute("~/Handlers/OneDriveForBusinessOAuthHandler.ashx")); }
        }

        /// <summary>The id of the file manager of Default.aspx, the page that opens the cloud sign-in windows.</summary>
        public const string VarNameMainInstance = "fileManager";

        #endregion

        #region Cloud transfers

        /// <summary>The first inner exception of an AggregateException (of a task), else the exception itself.</summary>
        public static Exception CheckAggregateException(Exception ex)
        {
            // Unwraps nested AggregateExceptions; InnerException is the first inner exception, so
            // any others are passed over. A wrapper without an inner exception is returned as it
            // is.
            while (ex is AggregateException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        public static string GetErrorMessage(Exception ex)
        {
            // The short form HTML-encodes.
            return GetErrorMessage(ex, true);
        }

        /// <summary>The message of an exception, HTML-encoded where it goes into a page.</summary>
        public static string GetErrorMessage(Exception ex, bool htmlEncode)
        {
            string message = CheckAggregateException(ex).Message;
            return htmlEncode ? HttpUtility.HtmlEncode(message) : message;
        }

        /// <summary>Joins virtual paths with "/" (empty parts are left out).</summary>
        public static string CombineVirtualPaths(params string[] paths)
        {
            // Example: '/a/', null and 'b/c/' give 'a/b/c'. Slashes are trimmed only at the ends
            // of each part, and the result has no leading slash.
            return string.Join("/", paths.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Trim('/')).Where(p => p.Length > 0));
        }

        /// <summary>A size for people: bytes, KB, MB, GB or TB with up to two decimals.</summary>
        public static string SizeRenderer(long size)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. Example: 1536 gives
            // '1.5 KB', 1023 gives '1023 bytes' and 1048576 gives '1 MB'; sizes of 1024 TB or more
            // stay in TB, and negative sizes stay in bytes.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Bytes show no decimals; the larger units show up to two, with a dot as the
            // separator.
            return value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>
        /// Whether the file has versions; errorInfo says why it may not be replaced now (it is checked out by another user).
        /// </summary>
        public static bool IsVersionable(string path, out string errorInfo)
        {
            var versions = new FileVersions(path);
            errorInfo = null;
            // errorInfo is set only when the file is checked out and its state lacks AllowCheckIn;
            // the return value does not depend on it.
            if (versions.IsCheckedOut() && (versions.State & FileVersionStates.AllowCheckIn) == 0)
                errorInfo = string.Format(LocalizationsManager.GetString("ServerFileCheckedOutByUser"), versions.CheckOutVersionInfo.User);
            return versions.IsVersionable;
        }

        /// <summary>The message to show when the exception says that the disk of the path is full, else null.</summary>
        public static string DetectDiskFullException(Exception ex, string path, bool htmlEncode)
        {
            // The two HResult values treated as a full disk; any other IOException, or any other
            // exception type, gives null.
            const int diskFull = unchecked((int)0x80070070), handleDiskFull = unchecked((int)0x80070027);
            ex = CheckAggregateException(ex);
            if (!(ex is IOException) || (ex.HResult != diskFull && ex.HResult != handleDiskFull))
                return null;
            // The localized text takes the path as {0}.
            string message = string.Format(LocalizationsManager.GetString("ServerDiskFull"), path);
            return htmlEncode ? HttpUtility.HtmlEncode(message) : message;
        }

        /// <summary>Writes a stream into a file (created or replaced).</summary>
        public static void WriteToFile(string path, Stream stream)
        {
            // File.Create truncates an existing file; the copy starts at the stream's current
            // position, and the caller keeps ownership of the stream.
            using (FileStream file = File.Create(path))
                stream.CopyTo(file);
        }

        #endregion

        #region Notifications

        /// <summary>Records a file the current user uploaded (or modified, when it existed) for the e-mail notifications.</summary>
        public static void AddUserUploadFile(string virtualPath, bool fileExisted)
        {
            // Existing files count as modified and new ones as uploaded.
            if (fileExisted)
                EmailNotifs.Instance.AddModifiedFile(virtualPath);
            else
                EmailNotifs.Instance.AddUploadedFile(virtualPath);
        }

        #endregion

        #region Downloads, public links

        /// <summary>Counts a finished download of a file (the "downloads" column) when downloads counting is on.</summary>
        public static void IncDownloadingsCounter(string path)
        {
            if (!UserSettings.UI.EnableDownloadsCounting.Value)
                return;
            // The lock makes the read, increment and write one step among requests in this
            // process; writers in other processes are not covered by it.
            lock (downloadsLock)
            {
                int count;
                // A missing or non-numeric stream parses as 0, so the first download writes 1;
                // RewriteStream drops any write error.
                int.TryParse(GetAlternateStreamText(path, "Downloads"), out count);
                RewriteStream(path, "Downloads", (count + 1).ToString());
            }
        }

        /// <summary>
        /// Static readonly, so it is set when the type initialises and exists before any call, even
        /// though it is declared after the method.
        /// </summary>
        private static readonly object downloadsLock = new object();

        /// <summary>Under Windows authentication a public folder is viewed with its owner's rights (Basic credentials).</summary>
        public static bool AllowImpersonateOwnerWhenViewingPublicFolder(AnonymousLink link)
        {
            return UserSettings.Runtime.HCAuth == HCAuthenticationMode.Windows;
        }

        public static bool DetectIE11Browser(string userAgent)
        {
            // Both the 'Trident/7.0' engine token and 'rv:11' must appear; either one alone gives
            // false.
            return userAgent != null && userAgent.IndexOf("Trident/7.0", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   userAgent.IndexOf("rv:11", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region Errors, hashes, dates

        public static void LogError(Exception ex)
        {
            ErrorLog.Add(ex);
        }

        public static string CalculateMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty)).Select(b => b.ToString("x2")));
        }

        /// <summary>The HA1 of HTTP Digest authentication: MD5(user:realm:password).</summary>
        public static string CalculateDigestHash(string userName, string password)
        {
            // The realm comes from the DigestRealm setting, so a hash made under one realm does
            // not match under another.
            return CalculateMD5Hash(string.Format("{0}:{1}:{2}", userName, UserSettings.DigestRealm, password));
        }

        /// <summary>Seconds since 1970-01-01 UTC (the "timestamp" date format of the grid).</summary>
        public static long DateToTimestamp(DateTime date)
        {
            // Local and Unspecified kinds are converted from local time and Utc is kept. The cast
            // truncates toward zero, so fractions of a second are dropped, and earlier dates give
            // negative values.
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        #endregion
    }
}
