/*
 * Derives runtime values from the loaded HttpCommander settings: the effective authentication
 * mode, the digest realm, the resolved administrator users and groups, and the ordered file-list
 * grid columns with their metadata flags. Initialize must be called first, because every member
 * that reads settings goes through the stored reference. It builds the columns and admin lists and
 * subscribes to three setting-change events so they are rebuilt later. Rebuilt collections are
 * created locally and then swapped into the fields. The AuthMode setter rewrites the version
 * prefix and web.config, and DeepCopy re-initializes from another instance and copies its writable
 * properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.UI;

namespace HttpCommander.cfg
{
    /// <summary>
    /// HttpCommander runtime configuration section
    /// </summary>
    [DesignTimeVisible(false)]
    [Browsable(false)]
    public class RuntimeSect : IDeepCopy
    {
        /// <summary>
        /// Form admin users
        /// </summary>
        List<IUserIdentity> adminUsers = new List<IUserIdentity>();
        /// <summary>
        /// Admin groups
        /// </summary>
        List<IGroupIdentity> adminGroups = new List<IGroupIdentity>();

        /// <summary>
        /// Every grid column in display order; replaced as a whole each time FillColumnsInfo runs.
        /// </summary>
        private List<FileListColumn> allFileListColumns;
        /// <summary>
        /// Columns carrying the Details flag that are also named in the displayed-columns setting.
        /// </summary>
        private List<FileListColumn> availableFileListMetadataColumns;
        private Dictionary<string, bool> availableFileListMetadata;
        /// <summary>
        /// Taken from the value of the "custom" entry in the available details titles setting;
        /// stays false when that entry is absent.
        /// </summary>
        private bool customMetadataIsMultivalued = false;

        private HttpCommanderSettings settings; // reference to object for deep copying

        /// <summary>
        /// Initialized configuration runtime section
        /// </summary>
        public void Initialize(HttpCommanderSettings settings)
        {
            // Stored before anything else because FillColumnsInfo, DigestRealm and HCAuth all read
            // through this reference.
            this.settings = settings;

            FillColumnsInfo();

            // Falls back from the basic-auth realm to the application name to a fixed default,
            // skipping null or whitespace-only values; a blank realm with application name "Files"
            // gives "Files".
            DigestRealm = !string.IsNullOrWhiteSpace(settings.Main.BasicAuthenticationRealm.Value) ?
                          settings.Main.BasicAuthenticationRealm.Value :
                          !string.IsNullOrWhiteSpace(settings.Main.ApplicationName.Value) ?
                          settings.Main.ApplicationName.Value :
                          "HTTP Commander";

            // Runs after the columns and realm are set; identities are resolved with HCAuth, so
            // the administrator list is interpreted under the current authentication mode.
            FillAdminUsersAndGroups();
            // Subscribes so later changes to these three settings rebuild the admin lists or
            // columns without another Initialize.
            settings.Main.Administrators.ValueChanged += OnAdministratorsSettingChanged;
            settings.UI.AvailableDetailsTitles.ValueChanged += OnAvailableDetailsTitlesChanged;
            settings.UI.DisplayedDefaultColumnsInList.ValueChanged += OnDisplayedDefaultColumnsInListChanged;
        }

        /// <summary>
        /// Force or get actual authentication mode to HttpCommander and IIS. 
        /// </summary>
        public AuthenticationMode AuthMode
        {
            get //to cfg-runtime.AuthMode
            {
                // Forms is the default: only a version string starting with "ad" (any case) yields
                // Windows, and a null or empty version counts as Forms.
                bool authForms = true;
                string version = settings.Main.Version.Value;
                if (!String.IsNullOrEmpty(version) && version.StartsWith("ad", StringComparison.OrdinalIgnoreCase))
                {
                    authForms = false;
                }

                if (!authForms)
                {
                    return AuthenticationMode.Windows;
                }
                else
                {
                    return AuthenticationMode.Forms;
                }
            }
            set // from cfg-runtime.AuthMode
            {
                // A leading "ad" or "st" is stripped before the new prefix is added, so switching
                // "adX" to Forms yields "stX" and not "stadX"; a version with neither prefix keeps
                // all its text.
                string version = settings.Main.Version.Value;
                if (version.StartsWith("ad", StringComparison.OrdinalIgnoreCase) ||
                    version.StartsWith("st", StringComparison.OrdinalIgnoreCase))
                {
                    version = version.Substring(2);
                }

                // The version change, the dependent setting changes and the config writes all
                // happen under the settings write lock; the finally releases it even when an
                // unsupported mode throws.
                settings.syncRoot.EnterWriteLock();
                try
                {
                    if (value == AuthenticationMode.Forms)
                    {
                        // set presence of authentication
                        settings.Main.Version.Value = "st" + version;
                        // Not allow change settings which has conflict
                        DisableCriticalProperties(value);
                        // Dependent settings are adjusted before this call because it saves the
                        // settings before rewriting web.config.
                        SetupFormsVersion();
                    }
                    else if (value == AuthenticationMode.Windows)
                    {
                        // set presence of authentication
                        settings.Main.Version.Value = "ad" + version;
                        // Not allow change settings which has conflict
                        DisableCriticalProperties(value);
                        SetupWindowsVersion();
                    }
                    else
                        throw new NotImplementedException();
                }
                finally
                {
                    settings.syncRoot.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Get HttpCommander authentication mode
        /// </summary>
        public HCAuthenticationMode HCAuth
        {
            get
            {
                // Checks run in priority order: Windows mode wins, then Windows users with forms
                // login, then Novell eDirectory, then Shibboleth; plain Forms applies only when
                // none of these is set.
                if (AuthMode == AuthenticationMode.Windows)
                    return HCAuthenticationMode.Windows;
                else if (settings.Main.WindowsUsersWithFormAuth.Value)
                    return HCAuthenticationMode.FormsWithWindowsUsers;
                else if (settings.NovellEDirectory.EDirectory.Value)
                    return HCAuthenticationMode.NovellEDirectory;
                else if (settings.Shibboleth.EnableShibbolethAuthentication.Value)
                    return HCAuthenticationMode.Shibboleth;
                else
                    return HCAuthenticationMode.Forms;
            }
        }

        public List<FileListColumn> AllFileListColumns
        {
            get
            {
                return allFileListColumns;
            }
        }

        public bool CustomMetadataIsMultivalued
        {
            get
            {
                return customMetadataIsMultivalued;
            }
        }

        public List<FileListColumn> AvailableFileListMetadataColumns
        {
            get
            {
                return availableFileListMetadataColumns;
            }
        }

        public List<string> AllMetadataTitles
        {
            get
            {
                List<string> result = new List<string>();

                var columns = allFileListColumns;

                foreach (var column in columns)
                {
                    // Only metadata-title and custom columns carry the Details flag, so standard
                    // columns such as name are never listed here.
                    if ((column.State & GridFieldStates.Details) != 0)
                    {
                        result.Add(column.Header);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Dictionary: key = standard grid column name, value = true if it should be available in the FileList grid
        /// </summary>
        public Dictionary<string, bool> AvailableFileListMetadata
        {
            get
            {
                return availableFileListMetadata;
            }
        }

        /// <summary>
        /// Check when to show authentication dialog
        /// </summary>
        public bool IsAnonymousWebDAV4EditInOffice
        {
            //-- Query that the choice of authorization
            get
            {
                // True only when Shibboleth is off and anonymous Office editing is on.
                return !settings.Shibboleth.EnableShibbolethAuthentication.Value && settings.Office.AnonymousEditingOffice.Value;
            }
        }

        /// <summary>
        /// Check if assigned hide files with attributes
        /// </summary>
        public bool IsHideFileWithAttributes
        {
            get
            {
                // False both when the attribute list is null and when it is empty.
                return (settings.Main.HideFilesWithAttributes.Value != null) &&
                        (settings.Main.HideFilesWithAttributes.Value.Count > 0);
            }
        }

        /// <summary>
        /// Admin user list. Return all users if administrators collection is empty
        /// </summary>
        public List<IUserIdentity> AdminUsers
        {
            get
            {
                return adminUsers;
            }
        }
        /// <summary>
        /// User groups of admins
        /// </summary>
        public List<IGroupIdentity> AdminGroups
        {
            get
            {
                return adminGroups;
            }
        }

        /// <summary>
        /// Uploader info, used for FileListBrowser.aspx. Deprecated.
        /// </summary>
        public string UploadersInfo
        {
            get
            {
                // return "javascript object" type
                string ret = null;

                settings.syncRoot.EnterReadLock();
                try
                {
                    // Double braces produce literal braces, giving text such as { java: true,
                    // flash: false, silverlight: false }; flash is reported false whenever the
                    // mode is not Forms, whatever its own setting says.
                    ret = String.Format("{{ java: {0}, flash: {1}, silverlight: {2} }}",
                             settings.UploadDownload.EnableJavaUploader.Value.ToString().ToLower(),
                             (settings.Runtime.AuthMode != AuthenticationMode.Forms ? false : settings.UploadDownload.EnableFlashUploader.Value).ToString().ToLower(),
                             settings.UploadDownload.EnableSilverlightUploader.Value.ToString().ToLower());
                }
                finally
                {
                    settings.syncRoot.ExitReadLock();
                }

                return ret;
            }
        }

        /// <summary>
        /// True if a custom metadata column is in the UI column settings 
        /// and column state is ColumnStates.Available.
        /// </summary>
        public bool ShowMetadataInGrid
        {
            get { return availableFileListMetadataColumns != null && availableFileListMetadataColumns.Count > 0; }
        }

        /// <summary>
        /// True if "custom" is in the UI column settings 
        /// If custom column has ColumnSets.Available state, 
        /// it should be editable as a column with data type 
        /// specified in PropertyNames.AvailableDetailsTitles.
        /// So when "custom" is in the UI column settings, with state of ColumnSets.Available, 
        /// the column will be also be edited in the MetadataDialog.
        /// </summary>
        public bool IsEditingMetadataTitles
        {
            get
            {
                // Matches the "custom" key case-insensitively, the same test FillColumnsInfo uses
                // before it creates ad-hoc custom columns.
                return settings.UI.AvailableDetailsTitles.Value.Keys.Contains("custom", StringComparer.OrdinalIgnoreCase);
            }
        }

        public string DigestRealm { get; private set; }

        public string GetAvailableDetailTitle(string titleId)
        {
            if (String.IsNullOrEmpty(titleId))
            {
                return null;
            }

            var columns = availableFileListMetadataColumns;

            if (columns == null)
            {
                return null;
            }

            // Matches the generated Name, such as "mdTitle1" or "cmdTitle2", with an ordinal
            // case-sensitive comparison and returns the display header; an empty id, a missing
            // list or no match gives null.
            var col = columns.Find(f => String.Equals(f.Name, titleId));

            if (col == null)
            {
                return null;
            }

            return col.Header;
        }

        public void FillColumnsInfo()
        {
            Dictionary<string, bool> availableDetailsTitles = null;
            Dictionary<ColumnNameWidthPair, bool> displayedDefaultColumnsInList = null;
            bool enableDownloadCounting = false;

            // Only the three setting values are read under the lock; the rest of the build works
            // on local collections without it.
            settings.syncRoot.EnterReadLock();
            try
            {
                availableDetailsTitles = settings.UI.AvailableDetailsTitles.Value;
                displayedDefaultColumnsInList = settings.UI.DisplayedDefaultColumnsInList.Value;
                enableDownloadCounting = settings.UI.EnableDownloadsCounting.Value;
            }
            finally
            {
                settings.syncRoot.ExitReadLock();
            }

            var columns = new List<FileListColumn>();
            var availableMetadata = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var availabeMetadataColumns = new List<FileListColumn>();
            int k;

            // When download counting is off, "downloads" is removed from the shared static
            // registry itself, not just skipped for this build.
            if (!enableDownloadCounting && HttpCommanderSettings._registeredGridColumnTitles.Contains("downloads"))
            {
                HttpCommanderSettings._registeredGridColumnTitles.Remove("downloads");
            }

            // Register standard grid columns
            foreach (string s in HttpCommanderSettings._registeredGridColumnTitles)
            {
                FileListColumn col = new FileListColumn();

                // Standard columns use the lowercased title as both name and header; later header
                // lookups compare case-insensitively, except the exact "name" search near the end.
                col.Name = col.Header = s.ToLower();
                // Titles beginning with "date" become date columns with timestamp format; all
                // others start as strings, and "downloads" is switched to int below.
                col.Type = s.StartsWith("date", StringComparison.OrdinalIgnoreCase) ? "date" : "string";
                col.DateFormat = col.Type == "date" ? "timestamp" : null;

                if (HttpCommanderSettings._forbiddenGridColumnTitles.Contains(s, StringComparer.OrdinalIgnoreCase))
                    col.State = GridFieldStates.System;

                // name is always made available and visible, on top of any System flag from the
                // forbidden list.
                if (String.Equals(s, "name", StringComparison.OrdinalIgnoreCase))
                    col.State |= GridFieldStates.Available | GridFieldStates.Visible;
                
                if (String.Equals(s, "downloads", StringComparison.OrdinalIgnoreCase))
                    col.Type = "int";

                columns.Add(col);

                // At this point only columns already flagged Available, such as name, are marked
                // true.
                availableMetadata[s] = ((col.State & GridFieldStates.Available) != 0);
            }

            k = 1;

            bool custom = false;
            bool customMultivalued = false;

            // Register custom metadata columns
            foreach (var kvp in availableDetailsTitles)
            {
                // The "custom" entry is a switch, not a column: it allows ad-hoc columns later,
                // and its value decides whether those columns are multivalued.
                if (kvp.Key.Equals("custom", StringComparison.OrdinalIgnoreCase))
                {
                    custom = true;
                    customMultivalued = kvp.Value;
                    continue;
                }
                // Titles that duplicate an existing header are skipped; the rest get names
                // mdTitle1, mdTitle2 and so on in setting order, counting only the titles that are
                // added.
                if (!columns.Exists(t => t.Header.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    FileListColumn col = new FileListColumn();
                    col.Name = "mdTitle" + k.ToString();
                    col.Header = kvp.Key;
                    col.Type = "string";
                    col.State = GridFieldStates.Details; // must be available in MetadataDialog when settings.UI.AvailableDetailsTitles has "custom"
                    if (kvp.Value)
                    {
                        col.State |= GridFieldStates.MultiValue;
                    }
                    columns.Add(col);
                    k++;

                    // Starts unavailable and becomes true only if the title also appears in the
                    // displayed-columns setting.
                    availableMetadata[kvp.Key] = false;
                }
            }

            // The counter restarts, so custom columns are named cmdTitle1, cmdTitle2 and so on,
            // independently of the mdTitle sequence.
            k = 1;

            // Register custom columns
            foreach (var kvp in displayedDefaultColumnsInList)
            {
                // Skip user's input with standard (system) column name
                if (HttpCommanderSettings._forbiddenGridColumnTitles.Contains(kvp.Key.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                FileListColumn col = columns.Find(t => t.Header.Equals(
                                                      kvp.Key.Name,
                                                      StringComparison.OrdinalIgnoreCase));

                if (col != null)
                {
                    // Widths below the converter's minimum are stored as 0; any other width is
                    // kept as given.
                    col.Width = kvp.Key.Width < DisplayedDefaultColumnsInListConverter.MinimumColumnWidth ? 0 : kvp.Key.Width;
                    col.State |= GridFieldStates.Available;
                    if (kvp.Value)
                    {
                        col.State |= GridFieldStates.Visible;
                    }
                    // Only metadata-title columns join the metadata column list; a standard column
                    // listed here only becomes available.
                    if ((col.State & GridFieldStates.Details) != 0)
                    {
                        availabeMetadataColumns.Add(col);
                    }
                }
                else if (custom)
                {
                    // A displayed name matching no known column becomes a new custom column only
                    // when "custom" is enabled; otherwise no column is created for it.
                    col = new FileListColumn();
                    col.Name = "cmdTitle" + k.ToString();
                    col.Header = kvp.Key.Name;
                    col.Type = "string";
                    col.Width = kvp.Key.Width < DisplayedDefaultColumnsInListConverter.MinimumColumnWidth ? 0 : kvp.Key.Width;
                    col.State = GridFieldStates.Available | GridFieldStates.Details | GridFieldStates.Custom;
                    if (kvp.Value)
                    {
                        col.State |= GridFieldStates.Visible;
                    }
                    if (customMultivalued)
                    {
                        col.State |= GridFieldStates.MultiValue;
                    }
                    columns.Add(col);
                    k++;

                    availabeMetadataColumns.Add(col);
                }

                // Marked available even when no column was found or created for this name.
                availableMetadata[kvp.Key.Name] = true;
            }

            List<FileListColumn> allFileListColumns = new List<FileListColumn>();

            // This second pass sets the display order: columns named in the displayed setting come
            // first, in setting order, and each is moved out of the working list so none appears
            // twice.
            List<ColumnNameWidthPair> names = displayedDefaultColumnsInList.Keys.ToList();
            for (int i = 0, count = names.Count(); i < count; i++)
            {
                string colName = names[i].Name;

                if (String.IsNullOrEmpty(colName))
                {
                    continue;
                }

                FileListColumn col = columns.Find(flc => String.Equals(colName, flc.Header, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                {
                    allFileListColumns.Add(col);
                    columns.Remove(col);
                }
            }

            // If name was not already placed by the setting, it goes to the very front; the
            // exact-case lookup works because standard headers were lowercased.
            FileListColumn name = columns.Find(flc => flc.Header == "name");
            if (name != null)
            {
                allFileListColumns.Insert(0, name);
                columns.Remove(name);
            }

            // Remaining columns follow in creation order, unlisted standard columns before
            // unlisted metadata titles; standard name, size, type, datecreated with size and type
            // displayed gives name, size, type, datecreated.
            if (columns.Count() > 0)
            {
                allFileListColumns.AddRange(columns);
            }

            // Fields are replaced only at the end, each with a fully built collection.
            this.allFileListColumns = allFileListColumns;
            this.availableFileListMetadata = availableMetadata;
            this.availableFileListMetadataColumns = availabeMetadataColumns;
            this.customMetadataIsMultivalued = customMultivalued;
        }

        public void DeepCopy(IDeepCopy other)
        {
            // An object of a different runtime type is ignored without error.
            if (this.GetType() != other.GetType())
                return;

            // Initializing from the other instance's settings shares its settings reference,
            // subscribes to that object's change events and rebuilds columns and admin lists
            // before any property is overwritten.
            RuntimeSect o = other as RuntimeSect;

            // Set HCAuth for proper initialization of admin usercollections
            Initialize(o.settings);

            // Properties
            foreach (PropertyInfo pi in other.GetType().GetProperties())
            {
                // Only properties with both accessors are copied; get-only values such as HCAuth
                // are recomputed from settings instead.
                if (!pi.CanRead || !pi.CanWrite)
                    continue;

                Object val = pi.GetValue(other, null);
                Type valType = val.GetType();

                // Setting AuthMode would rewrite the version setting and web.config.
                if (pi.Name == "AuthMode") // Cannot set this property, it's actually a wrapper on version settings, so skip it.
                {
                    continue;
                }
                // simple type
                else if (valType.IsValueType || valType == typeof(String))
                {
                    pi.SetValue(this, val, null);
                }
                // collections
                else if (valType == typeof(List<string>))
                {
                    // Collections are copied into new instances; dictionaries keep the source
                    // comparer so case-insensitive lookups survive, and columns go through
                    // FileListColumn's copy constructor.
                    var el = new List<String>((List<string>)val);
                    pi.SetValue(this, el, null);
                }
                else if (valType == typeof(Dictionary<string, bool>))
                {
                    var el = (Dictionary<string, bool>)val;
                    var el1 = new Dictionary<string, bool>(el, el.Comparer);
                    pi.SetValue(this, el1, null);
                }
                else if (valType == typeof(List<FileListColumn>))
                {
                    var el = (List<FileListColumn>)val;
                    var del = new List<FileListColumn>(el.Count);

                    foreach (var el1 in el)
                    {
                        del.Add(new FileListColumn(el1));
                    }

                    pi.SetValue(this, del, null);
                }
                else
                {
                    // Any other property type stops the copy with an exception, so a new writable
                    // property of another type needs its own branch here.
                    throw new NotImplementedException("Unable to create deep copy of the object. Unknown type.");
                }
            }
        }
        /// <summary>
        /// Fill admin users and groups for admin check
        /// </summary>
        void FillAdminUsersAndGroups()
        {
            var users = new List<IUserIdentity>();
            var groups = new List<IGroupIdentity>();

            List<string> administrators = settings.Main.Administrators.Value;
            DefaultDomain defaultDomain = new DefaultDomain(settings.ActiveDirectory.DefaultDomain.Value);

            // Entries prefixed "group:" (any case) become groups with the prefix removed, so
            // "group:Admins" gives "Admins"; every other entry is a user, flagged anonymous when
            // it equals the anonymous user name case-insensitively.
            foreach (string identity in administrators)
            {
                //check if group
                if (identity.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                {
                    //its group
                    string group = identity.Substring(6);
                    groups.Add(AccountUtils.GetGroupIdentity(group, HCAuth, null, defaultDomain));
                }
                else
                {
                    bool isAnonymousUser = string.Equals(identity, settings.Main.AnonymousUserName.Value,
                                                         StringComparison.OrdinalIgnoreCase);
                    var userIdentity = AccountUtils.GetUserIdentity(identity, HCAuth, null, isAnonymousUser, defaultDomain);
                    
                    users.Add(userIdentity);
                }
            }

            // New lists are swapped in whole, so readers never see a half-filled list.
            adminUsers = users;
            adminGroups = groups;
        }

        private void SetupWindowsVersion()
        {
            // Settings are saved before web.config is changed; Windows mode turns on impersonation
            // and Windows authentication in system.web.
            HCSettings.SaveHttpCommanderSettings();
            Configuration webConfiguration = HCSettings.Config;
            SystemWebSectionGroup sys = webConfiguration.GetSectionGroup("system.web") as SystemWebSectionGroup;
            sys.Identity.Impersonate = true;
            sys.Authentication.Mode = AuthenticationMode.Windows;
            HCSettings.SaveWebConfig();
        }

        private void SetupFormsVersion()
        {
            // Same sequence as the Windows setup, but with impersonation off and Forms
            // authentication.
            HCSettings.SaveHttpCommanderSettings();
            Configuration webConfiguration = HCSettings.Config;
            SystemWebSectionGroup sys = webConfiguration.GetSectionGroup("system.web") as SystemWebSectionGroup;
            sys.Identity.Impersonate = false;
            sys.Authentication.Mode = AuthenticationMode.Forms;
            HCSettings.SaveWebConfig();
        }

        public void DisableCriticalProperties(AuthenticationMode authMode)
        {
            settings.syncRoot.EnterWriteLock();
            try
            {
                // Any mode other than Forms turns Shibboleth off first, so the Shibboleth branch
                // below can only run in Forms mode.
                if (authMode != AuthenticationMode.Forms)
                {
                    settings.Shibboleth.EnableShibbolethAuthentication.Value = false;
                }

                // Windows mode or any of the three alternative sign-in options disables
                // auto-assigned shares, self-registration, password recovery and email change.
                if (authMode == AuthenticationMode.Windows ||
                    settings.Main.WindowsUsersWithFormAuth.Value ||
                    settings.NovellEDirectory.EDirectory.Value ||
                    settings.Shibboleth.EnableShibbolethAuthentication.Value)
                {
                    settings.Main.AutoReadAssignShares.Value = 0;
                    settings.Main.EnableAnonymRegister.Value = false;
                    settings.Main.EnablePasswordRecovery.Value = false;
                    settings.Main.EnableChangeEmail.Value = false;
                }

                // Shibboleth additionally turns off Microsoft Office and OpenOffice editing and
                // web-folder links.
                if (settings.Shibboleth.EnableShibbolethAuthentication.Value)
                {
                    settings.Office.EnableMSOfficeEdit.Value = false;
                    settings.Office.EnableOpenOfficeEdit.Value = false;
                    settings.WebFolders.EnableWebFoldersLinks.Value = false;
                }
            }
            finally
            {
                settings.syncRoot.ExitWriteLock();
            }
        }

        void OnAdministratorsSettingChanged(object sender)
        {
            // Rebuilt with the current HCAuth, so the result follows whatever authentication mode
            // is active at the time of the change.
            FillAdminUsersAndGroups();
        }

        void OnAvailableDetailsTitlesChanged(object sender)
        {
            // Both column-related settings trigger a full rebuild of all column data, not an
            // update of the changed part.
            FillColumnsInfo();
        }

        void OnDisplayedDefaultColumnsInListChanged(object sender)
        {
            FillColumnsInfo();
        }

        /// <summary>
        /// Full file path to video converter yamdi.exe. 
        /// </summary>
        public string VideoConvertUtilYamdi
        {
            // Mapped through the hosting environment from the application's bin folder, so these
            // paths are resolved only inside the hosted web application.
            get { return HostingEnvironment.MapPath("~/bin/yamdi.exe"); }
        }

        /// <summary>
        /// Full file path to video converter ffmpeg.exe
        /// </summary>
        public string VideoConvertUtilFfmpeg
        {
            get { return HostingEnvironment.MapPath("~/bin/ffmpeg.exe"); }
        }

        /// <summary>
        /// Full file path to video converter qt-faststart.exe. 
        /// </summary>
        public string VideoConvertUtilQtFaststart
        {
            get { return HostingEnvironment.MapPath("~/bin/qt-faststart.exe"); }
        }

        /// <summary>
        /// Full file path to video converter ffprobe.exe. 
        /// </summary>
        public string VideoConvertUtilFfprobe
        {
            get { return HostingEnvironment.MapPath("~/bin/ffprobe.exe"); }
        }

        public bool AntivirusScanningEnabled
        {
            get
            {
                bool result = false;

                settings.syncRoot.EnterReadLock();
                try
                {
                    // Scanning counts as enabled whenever a scanner path is set; the path itself
                    // is not checked here.
                    result = !string.IsNullOrEmpty(settings.AntivirusScanner.AntivirusScannerPath.Value);
                }
                finally
                {
                    settings.syncRoot.ExitReadLock();
                }

                return result;
            }
        }
    }
}
