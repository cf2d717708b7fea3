/*
 * Renders a diagnostics page that reports how the application and its host are set up. It checks
 * script and localization files, product, runtime and installed .NET Framework versions, IIS and
 * authentication details, the current user's groups, home folder and folders, the stored error
 * log, application pool settings and SMTP settings. Page_Load fills each label inside its own
 * try/catch, so a failing probe writes its exception message in red to that label and the later
 * probes still run. Black marks a normal reading and red marks a problem or warning. Two button
 * handlers run on-demand checks: one for a typed path and one that sends a test email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.IO;
using Microsoft.Win32;
using System.Net.Configuration;
using System.Web.Configuration;
using System.DirectoryServices;
using System.Security.Principal;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
namespace HttpCommander
{
	/// <summary>
	/// Code-behind for the diagnostics page. The protected fields are the page's server controls,
	/// and most labels hold the result of exactly one probe.
	/// </summary>
	public class Diagnostics : System.Web.UI.Page
	{
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected Label LabelScriptsAccess;
        protected Label LabelLocalization;
        protected Label lblProductName;
        protected Label lblProductVersion;
        protected Label lblCLRVersion;
        protected Label lblFrameworks;
        protected Label lblWindowsVersion;
        protected Label lblIISVersion;
        protected Label lblAppPoopIdentity;
        protected Label lblAspNetAccount;
        protected Label lblAnonymUser;
        protected Label lblAuthMode;
        protected Label lblAuthType;
        protected Label lblAuthIISMode;
        protected Label lblWebDavModule;
        protected Label lblAppPoolName;
        protected Label lblAppPoolMode;
        protected Label lblAppPoolProcess;
        protected Label lblMailSettings;
        protected TextBox txtSendTestEmail;
        protected Button btnSendEmail;
        protected Label lblSendTestMail;
        protected TextBox txtTestNTFS;
        protected Button btnCheckNTFS;
        protected Label lblTestNTFS;
        protected Label lblCurrentSessionCount;
        protected Label lblADSharedFolders;
        protected Label lblCurrentUser;
        /// <summary>
        /// Table row around lblReadGroupsFrom. Page_Load hides it unless the configured
        /// authentication mode is Windows.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlTableRow GroupsFromTR;
        protected Label lblReadGroupsFrom;
        /// <summary>
        /// Table row around lblReadGroupsMethod. It is hidden under the same condition as
        /// GroupsFromTR.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlTableRow groupsMethodTR;
        protected Label lblReadGroupsMethod;
        protected Label lblUserGroups;
        protected Label lblUserFolders;
        protected Label lblErrors;

		/// <summary>
		/// Runs every probe in a fixed order on each request, postbacks included, because there is
		/// no IsPostBack check. Some labels are built up with += across several steps, so the order
		/// of the blocks below decides what text a label ends with.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{

            // The admin gate applies only when the ShowDiagnosticsASPXOnlyForAdmins setting is on
            // and the current user is not an administrator. In that case a plain message is
            // written and the response is ended before any probe runs.
            if (Utils.UserSettings.ShowDiagnosticsASPXOnlyForAdmins)
                if (!Utils.IsAdministrator)
                {
                    Response.Write("User '" + Utils.CurrentUserName + "' is not admin therefor can't login to Diagnostics. To make user admin add his name to 'administrators' parameter at web.config file (ex.: value=\"admin,jdoe,mike\"). You can also set parameter 'showDiagnosticsASPXOnlyForAdmins' to the 'false' to allow all users to run Diagnostics.");
                    Response.End();
                    // The return stops the method even if execution continues after Response.End.
                    return;
                }
            
            // Setting an expired page and no-cache makes each visit fetch fresh readings instead
            // of a cached copy.
            Response.Expires= -1;
            Response.CacheControl="No-cache";

            try
            {
                // Main.js stands in for the whole Scripts folder. File.Exists also returns false
                // when the process cannot read the file, which is why the message covers both a
                // missing file and missing NTFS read permission.
                if (!File.Exists(Utils.AppRoot + "\\Scripts\\Main.js"))
                {
                    LabelScriptsAccess.Text = "<b>Note!</b> JavaScript files at Scripts\\ folder are missing or no read NTFS permissions. Check if *.js files not exists then it is becouse of Windows Server security settings. While extracting of zip that comes from another machine it removes javascripts (*.js) files. To fix this issue add any file from your machine to zip archive (by drag-n-drop) and extract zip again, then copy Scripts\\ folder to HTTP Commander application root. If files exists then check read NTFS permissions for anonymous user (IUSR or IUSR_MACHINENAME)";
                    LabelScriptsAccess.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    LabelScriptsAccess.Text = "Scripts are available";
                    LabelScriptsAccess.ForeColor = System.Drawing.Color.Black;
                }
            }
            catch (Exception exp)
            {
                LabelScriptsAccess.Text = exp.Message;
                LabelScriptsAccess.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // A count of zero leaves the label's markup text unchanged. Only an exception,
                // whatever its cause, produces the red message about the Localization folder.
                if (Utils.AvailableLocalizations.Count > 0)
                    LabelLocalization.Text = "Localization files are available. Total count: " + Utils.AvailableLocalizations.Count.ToString();
            }
            catch (Exception exp)
            {
                LabelLocalization.Text = "No read NTFS permissions for application identity user to Localization\\ folder! Application willn't work.";
                LabelLocalization.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // The product name is the simple name of the executing assembly. The version shown
                // is the "version" appSettings key, not the assembly version; if that key is
                // absent, the label renders empty.
                Assembly ThisAssembly = Assembly.GetExecutingAssembly();
                AssemblyName AssemblyInfo = new AssemblyName(ThisAssembly.FullName);
                lblProductName.Text = AssemblyInfo.Name;
                lblProductName.ForeColor = System.Drawing.Color.Black;

                lblProductVersion.Text = ConfigurationManager.AppSettings["version"];
                lblProductVersion.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblProductName.Text = exp.Message;
                lblProductName.ForeColor = System.Drawing.Color.Red;

                lblProductVersion.Text = exp.Message;
                lblProductVersion.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // Environment.Version is the version of the common language runtime running the
                // app, not the highest installed Framework.
                lblCLRVersion.Text = Environment.Version.ToString();
                lblCLRVersion.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblCLRVersion.Text = exp.Message;
                lblCLRVersion.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // Each subkey of NDP is one installed Framework line. If the NDP key is absent,
                // OpenSubKey returns null and the next call throws, which sends control to the
                // catch below.
                RegistryKey installed_versions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
                string[] version_names = installed_versions.GetSubKeyNames();
                foreach (string versionName in installed_versions.GetSubKeyNames())
                {
                    RegistryKey current = installed_versions.OpenSubKey(versionName);
                    // A version key with neither a Client nor a Full subkey is described by its
                    // own values. Otherwise each profile subkey present gets its own line; for
                    // example, a "v4" key holding both produces "v4 Client ..." and "v4 Full ...".
                    if (!current.GetSubKeyNames().Contains("Client") && !current.GetSubKeyNames().Contains("Full"))
                    {
                        lblFrameworks.Text += BuildVersionString(current, versionName);
                    }
                    else
                    {
                        if (current.GetSubKeyNames().Contains("Client"))
                            lblFrameworks.Text += BuildVersionString(current.OpenSubKey("Client"), versionName + " Client");
                        if (current.GetSubKeyNames().Contains("Full"))
                            lblFrameworks.Text += BuildVersionString(current.OpenSubKey("Full"), versionName + " Full");
                    }

                }
                lblFrameworks.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                 lblFrameworks.Text = exp.Message;
                 // The exception is classified by the prefix of its full type name, so any type in
                 // the System.Security namespaces, such as SecurityException, triggers the
                 // trust-level hint.
                 if (exp.GetType().ToString().StartsWith("System.Security"))
                 {

                     lblFrameworks.Text += "<br> <b>Note!</b> In most cases this error occures if trust level is not \"Full\" level. See more info at <a target='_blank' href='Manual/faq.html#requiredrepmissions'>manual</a></font>";
                }
                lblFrameworks.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                lblWindowsVersion.Text = System.Environment.OSVersion.ToString();
                lblWindowsVersion.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblWindowsVersion.Text = exp.Message;
                lblWindowsVersion.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // SERVER_SOFTWARE carries the web server name and version, for example
                // "Microsoft-IIS/7.5".
                lblIISVersion.Text = Request.ServerVariables["SERVER_SOFTWARE"];
                lblIISVersion.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblIISVersion.Text = exp.Message;
                lblIISVersion.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // WindowsIdentity.GetCurrent returns the identity the request thread runs under,
                // which is the impersonated user when impersonation is active.
                lblAspNetAccount.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                lblAspNetAccount.ForeColor = System.Drawing.Color.Black;
                if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
                    if (System.Security.Principal.WindowsIdentity.GetCurrent().Name.IndexOf(Utils.CurrentUserName) < 0)
                    {
                        lblAspNetAccount.Text += "<br/><b>Note!</b> Application running not under logon user identity! Check if impersonation enabled at IIS and HTCOMNET\\web.config file!";
                        lblAspNetAccount.ForeColor = System.Drawing.Color.Red;
                    }
            }
            catch (Exception exp)
            {
                lblAspNetAccount.Text = exp.Message;
                lblAspNetAccount.ForeColor = System.Drawing.Color.Red;
            }
            try
            {
                // For versions whose "version" setting starts with "ad" (case-insensitive), an
                // empty LOGON_USER means IIS did not authenticate the request. The flag then stops
                // the section reading below from overwriting the red warning.
                bool IISWAuthorEnabled=true;
                if(!string.IsNullOrEmpty(ConfigurationManager.AppSettings["version"]) && 
                    ConfigurationManager.AppSettings["version"].StartsWith("ad", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(Request.ServerVariables["LOGON_USER"]))
                    {
                        lblAuthMode.Text = "You are using Windows authentication version (Active Directory) without Windows Authentication enabled at IIS settings. See Manual how to enable Basic authentication.";
                        lblAuthMode.ForeColor = System.Drawing.Color.Red;
                        IISWAuthorEnabled = false;
                    }
                }
                if (IISWAuthorEnabled)
                {
                    // The mode shown comes from the authentication section of web.config. The
                    // suffixes below are driven by Utils.UserSettings, which is a separate source
                    // of the mode.
                    AuthenticationSection authentication = (AuthenticationSection)WebConfigurationManager.GetWebApplicationSection("system.web/authentication");
                    lblAuthMode.Text = authentication.Mode.ToString();
                    lblAuthMode.ForeColor = System.Drawing.Color.Black;

                    // Under Forms mode, a suffix is added when Windows users are allowed with
                    // forms authentication. Otherwise, under Windows mode from the user settings,
                    // the Authorization header of this very request reveals which scheme the
                    // browser used.
                    if (authentication.Mode == AuthenticationMode.Forms && Utils.UserSettings.WindowsUsersWithFormAuth)
                               lblAuthMode.Text += " (with local windows or Active Directory users)";
                    else
                    if ((Utils.UserSettings.AuthMode == AuthenticationMode.Windows))
                    {
                        string authenticateHeader = Request.Headers["Authorization"];

                        // A missing Authorization header adds no suffix. The scheme names are
                        // matched anywhere in the header and ignoring case, so "Basic dXNlcjpw..."
                        // takes the first branch and "Negotiate ..." or "NTLM ..." takes the
                        // second.
                        if (authenticateHeader != null)
                        {
                            if (authenticateHeader.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                lblAuthMode.Text += " (Basic Authentication)";
                            }
                            else if ((authenticateHeader.IndexOf("Negotiate", StringComparison.OrdinalIgnoreCase) >= 0) || (authenticateHeader.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                lblAuthMode.Text += "<br><b>Note!</b> You are using Windows Integrated Authentication. Recommended to use \"Basic\"! See <a target='_blank' href='Manual/faq.html#windowsauth'>FAQ: Why I need to use Basic authentication instead of Windows?</a>)";
                                lblAuthMode.ForeColor = System.Drawing.Color.Red;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                lblAuthMode.Text = exp.Message;
                lblAuthMode.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // The authentication type of the thread identity, for example "NTLM", "Kerberos"
                // or "Negotiate".
                lblAuthType.Text = System.Security.Principal.WindowsIdentity.GetCurrent().AuthenticationType;
                lblAuthType.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblAuthType.Text = exp.Message;
                lblAuthType.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // IIS leaves LOGON_USER empty for anonymous requests, so any non-empty value is
                // reported as Windows.
                lblAuthIISMode.Text = string.IsNullOrEmpty(Request.ServerVariables["LOGON_USER"]) ? "Anonymous" : "Windows";
            }
            catch (Exception exp)
            {
                lblAuthIISMode.Text = exp.Message;
                lblAuthIISMode.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // Utils.isWebDavModuleBeginRequestRised is read as it stands. When it is false,
                // the red advice is shown only if at least one of the three features that rely on
                // WebDav (web folder links, MS Office edit, OpenOffice edit) is enabled.
                if (Utils.isWebDavModuleBeginRequestRised)
                    lblWebDavModule.Text = "Works succesfully.";
                else
                {
                    if (Utils.UserSettings.EnableWebFoldersLinks || Utils.UserSettings.EnableMSOfficeEdit || Utils.UserSettings.EnableOpenOfficeEdit)
                    {
                        lblWebDavModule.Text = "To test WebDav click refresh in your browser! If this message will be shown again then you should configure IIS (<b>Add aspnet_isapi.dll and disable built-in WebDav</b>). See more info at <a target='_blank' href='Manual/webconfigsetup.html#webdav'>manual</a>";
                        lblWebDavModule.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                        lblWebDavModule.Text = "Not used (Office online edit or web link features are disabled)";
                }
            }
            catch (Exception exp)
            {
                lblWebDavModule.Text = exp.Message;

                lblWebDavModule.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // The name of the page user; it can be empty for an anonymous request.
                lblCurrentUser.Text = User.Identity.Name;
                lblCurrentUser.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblCurrentUser.Text = exp.Message;
                lblCurrentUser.ForeColor = System.Drawing.Color.Red;
            }

            // ldapContainer is read here for display and read again in the groups block below.
            string ldapContainer=null;
            
            if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
            {
                try
                {
                    ldapContainer = ConfigurationManager.AppSettings["ldapContainer"];

                    if (Utils.UserSettings.UseUniversalWayToReadGroups)
                        lblReadGroupsFrom.Text = "LDAP";
                        else
                         lblReadGroupsFrom.Text = !string.IsNullOrEmpty(ldapContainer) ? ldapContainer : "WinNT://" + Utils.CurrentUserDomain;
                    lblReadGroupsFrom.ForeColor = System.Drawing.Color.Black;
                }
                catch (Exception exp)
                {
                    lblReadGroupsFrom.Text = exp.Message;
                    lblReadGroupsFrom.ForeColor = System.Drawing.Color.Red;
                }
            }
            else
            {
                GroupsFromTR.Visible = false;
            }
            string readWindowsUsersGroupMembership = null;
            try
            {
                if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
                {
                    // Shows the raw settings as text, for example "current
                    // (useUniversalWayToReadGroups=true)". A missing key simply concatenates as
                    // empty text.
                    readWindowsUsersGroupMembership = ConfigurationManager.AppSettings["readWindowsUsersGroupMembership"] + " (useUniversalWayToReadGroups=" + ConfigurationManager.AppSettings["useUniversalWayToReadGroups"] + ")";

                    lblReadGroupsMethod.Text = readWindowsUsersGroupMembership;
                    lblReadGroupsMethod.ForeColor = System.Drawing.Color.Black;
                }
                else
                {
                    groupsMethodTR.Visible = false;
                }
            }
            catch (Exception exp)
            {
                lblReadGroupsMethod.Text = exp.Message;
                lblReadGroupsMethod.ForeColor = System.Drawing.Color.Red;
            }

            List<string> groups;
            string currentUserHomeFolder=null;
            try
            {
                if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
                {
                    // The readWindowsUsersGroupMembership value is compared ignoring case. "no",
                    // "none", an empty value and any unrecognised value all map to None, and None
                    // lists no groups.
                    ReadMembership readMembership = ReadMembership.None;
                    ldapContainer = ConfigurationManager.AppSettings["ldapContainer"];
                    string readMembershipString = ConfigurationManager.AppSettings["readWindowsUsersGroupMembership"];

                    if (!string.IsNullOrEmpty(readMembershipString))
                    {
                        if (string.Compare(readMembershipString, "no", true) == 0 || string.Compare(readMembershipString, "none", true) == 0)
                            readMembership = ReadMembership.None;
                        else if (string.Compare(readMembershipString, "service", true) == 0)
                            readMembership = ReadMembership.Service;
                        else if (string.Compare(readMembershipString, "com", true) == 0)
                            readMembership = ReadMembership.Com;
                        else if (string.Compare(readMembershipString, "current", true) == 0)
                            readMembership = ReadMembership.Current;
                        else
                            readMembership = ReadMembership.None;
                    }
                    else
                        readMembership = ReadMembership.None;

                    switch (readMembership)
                    {
                        case ReadMembership.None:
                            groups = new List<string>();
                            break;
                        case ReadMembership.Com:
                                // Com mode takes both the groups and the home folder from
                                // Utils.AccountsManager.
                                groups = new List<string>(Utils.AccountsManager.GetGroupsNames(Utils.CurrentUserName));
                            currentUserHomeFolder = Utils.AccountsManager.GetHomeFolder(Utils.CurrentUserName);
                            break;
                        case ReadMembership.Current:
                            // Current mode queries the directory through a fallback chain. First
                            // it uses the configured container and universal flag. If no groups
                            // come back, it retries with the flag inverted. If that is still
                            // empty, it retries with an empty container and the flag false. Each
                            // fallback that succeeds prepends a red hint naming the settings that
                            // worked.
                            groups = new List<string>(ADAccountManager.GetGroups(Utils.CurrentUserName, Utils.CurrentUserDomain, ldapContainer, Utils.UserSettings.UseUniversalWayToReadGroups));
                            currentUserHomeFolder = ADAccountManager.GetHomeFolder(Utils.CurrentUserName, Utils.CurrentUserDomain, ldapContainer);
                            if (groups.Count == 0)
                            {
                                groups = new List<string>(ADAccountManager.GetGroups(Utils.CurrentUserName, Utils.CurrentUserDomain, ldapContainer, !Utils.UserSettings.UseUniversalWayToReadGroups));
                                if (groups.Count > 0)
                                    lblUserGroups.Text += "<font color='red'>Attention! Groups list can be requested only if \"useUniversalWayToReadGroups\" parameter is " + (!Utils.UserSettings.UseUniversalWayToReadGroups).ToString() + " at web.config. You chould set this value! </font><br>";
                                else
                                {
                                    groups = new List<string>(ADAccountManager.GetGroups(Utils.CurrentUserName, Utils.CurrentUserDomain, "", false));
                                    // The home folder is re-read only in the last fallback, so
                                    // that it matches the empty-container query.
                                    currentUserHomeFolder = ADAccountManager.GetHomeFolder(Utils.CurrentUserName, Utils.CurrentUserDomain, "");
                                    if (groups.Count > 0)
                                        lblUserGroups.Text += "<font color='red'>Attention! Groups list can be requested only if \"useUniversalWayToReadGroups\" parameter is \"false\" and \"ldapContainer\" parameter is empty at web.config. You chould set these parameters! This is WinNT provider configuration and works at most servers but not supports nested groups.</font><br>";
                                }

                            }
                            break;
                        default:
                            groups = new List<string>();
                            break;
                    }
                }
                else
                {
                    // Outside Windows mode, groups come straight from AccountsManager, without the
                    // ReadMembership parsing.
                    groups = Utils.AccountsManager.GetGroupsNames(Utils.CurrentUserName);
                }

                foreach (string group in groups)
                    lblUserGroups.Text += group + "<br>";

                if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
                {
                    // Null and empty mean different things. Null means the home folder could not
                    // be determined, which includes None mode where it is never read. An empty
                    // string means a lookup ran but returned no path. Both cases warn against
                    // %HOME% patterns.
                    if (currentUserHomeFolder != null)
                    {
                        lblUserGroups.Text += "<br><b>Info:</b> User home folder is \"" + currentUserHomeFolder + "\".";
                        if (currentUserHomeFolder == "")
                            lblUserGroups.Text += " Don't use %HOME% patterns in folder path!";
                    }
                    else
                        lblUserGroups.Text += "<br><b>Info:</b> User home folder is can't be detected therefor don't use %HOME% patterns in folder path!";
                }
                lblUserGroups.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblUserGroups.Text = exp.Message;
                lblUserGroups.ForeColor = System.Drawing.Color.Red;
            }

            // This block runs outside any try/catch. When Accounts.xml is not visible, the
            // assignment replaces all the group text built above with the red error, rather than
            // appending to it.
            if (Utils.UserSettings.AuthMode == AuthenticationMode.Forms)
            {
                string accountsFilePath = System.IO.Path.Combine(Utils.UserSettings.DataFolderPath, "Accounts.xml");
                lblUserGroups.Text += "<br><b>Info:</b> Users and Groups data stored at " + accountsFilePath + " file.";
                if (!System.IO.File.Exists(accountsFilePath))
                {
                    lblUserGroups.Text = "Data file " + accountsFilePath + " is not exists or not enought permissions to read it. Use admin panel to create file or check <a target='_blank' href='Manual/ntfs.html'>NTFS permissions</a></font>";
                    lblUserGroups.ForeColor = System.Drawing.Color.Red;
                }
            }
            // Appended under Windows mode even when the groups block above failed and showed an
            // exception message.
            if (Utils.UserSettings.AuthMode == AuthenticationMode.Windows)
            {
                lblUserGroups.Text += "<br><br><font color='#003805'><b>List not full?</b> Try to change the \"useUniversalWayToReadGroups\" parameter at web.config. See more info at <a target='_blank' href='Manual/webconfigsetup.html#ldapContainer'>manual</a></font>";
            }


            try
            {
                // Folders are looked up with groups from AccountsManager whatever the
                // authentication mode. Each line shows the stored location with patterns, the path
                // after Utils.GetResultantPath resolves it, and whether Directory.Exists sees that
                // path. Directory.Exists also reports false when the path cannot be read.
                List<Folder> folders = Utils.FoldersManager.GetFolders(Utils.CurrentUserName, Utils.AccountsManager.GetGroupsNames(Utils.CurrentUserName));
                foreach (Folder folder in folders)
                    lblUserFolders.Text += folder.Name + " (Location with patterns: " + folder.Location + ", Final location: " + Utils.GetResultantPath(folder.Location) + (Directory.Exists(Utils.GetResultantPath(folder.Location)) ? " <b>Folder exists.</b>" : " <font color='red'>Not exists or no read NTFS permissions for application identity!</font>") + "  )<br>";
                lblUserFolders.ForeColor = System.Drawing.Color.Black;
            }
            catch (Exception exp)
            {
                lblUserFolders.Text = exp.Message;
                if (exp.GetType().ToString().StartsWith("System.Security"))
                {

                    lblUserFolders.Text += "<br> <b>Note!</b> In most cases this error occures if trust level is not \"Full\" level. See more info at <a target='_blank' href='Manual/faq.html#requiredrepmissions'>manual</a></font>";
                }
                // These two type-name prefixes add the hint about the Windows Temp folder. Both
                // this check and the security check can apply to the same exception.
                if (exp.GetType().ToString().StartsWith("System.UnauthorizedAccessException") || exp.GetType().ToString().StartsWith("System.InvalidOperationException"))
                {

                    lblUserFolders.Text += "<br> <b>Note!</b> In most cases this error occures if application havn't NTFS read+write permissions to the C:\\Windows\\Temp folder. You should set such permissions.";
                }
                lblUserFolders.ForeColor = System.Drawing.Color.Red;
            }

      
            {
                // The same check as for Accounts.xml. A missing Folders.xml replaces the folder
                // list with the red error.
                string foldersFilePath = System.IO.Path.Combine(Utils.UserSettings.DataFolderPath, "Folders.xml");
                lblUserFolders.Text += "<br><b>Info:</b> Folders data stored at " + foldersFilePath + " file.";
                if (!System.IO.File.Exists(foldersFilePath))
                {
                    lblUserFolders.Text = "Data file " + foldersFilePath + " is not exists or not enought permissions to read it. Use admin panel to create file or check <a target='_blank' href='Manual/ntfs.html'>NTFS permissions</a></font>";
                    lblUserFolders.ForeColor = System.Drawing.Color.Red;
                }
            }


            try
            {
                // The whole error log is read into memory. The angle brackets are escaped so the
                // XML displays as text, and line breaks become <BR>; for example, "<error>"
                // becomes "&lt;error&gt;". A missing file shows the exception message in red.
                string pathToErrorsFile = System.IO.Path.Combine(Utils.UserSettings.DataFolderPath, "Errors.xml");
                string errs = System.IO.File.ReadAllText(pathToErrorsFile);
                lblErrors.Text = errs.Replace("<", "&lt;").Replace(">", "&gt;").Replace(Environment.NewLine, "<BR>");
            }
            catch (Exception exp)
            {
                lblErrors.Text = exp.Message;
                lblErrors.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // Reports whether the ASP.NET runtime is hosted in the IIS integrated pipeline or
                // in classic mode.
                lblAppPoolMode.Text = System.Web.HttpRuntime.UsingIntegratedPipeline ? "Integrated" : "Classic";
            }
            catch (Exception exp)
            {
                lblAppPoolMode.Text = exp.Message;
                lblAppPoolMode.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // The pool name comes from the APP_POOL_ID server variable, with the process
                // environment variable of the same name as a fallback. If both are empty, the bare
                // exception sends control to the outer catch, which marks the pool name, process
                // and identity labels red.
                string appPoolId = HttpContext.Current.Request.ServerVariables["APP_POOL_ID"];
                if (string.IsNullOrEmpty(appPoolId))
                    appPoolId = Environment.GetEnvironmentVariable("APP_POOL_ID", EnvironmentVariableTarget.Process);

                if (string.IsNullOrEmpty(appPoolId))
                    throw new Exception();

                lblAppPoolName.Text = appPoolId;

                String serverName = HttpContext.Current.Server.MachineName;
                String siteRootPath = "IIS://" + serverName + "/W3SVC/AppPools/" + appPoolId;
                DirectoryEntry directoryEntry = new DirectoryEntry(siteRootPath);

                try
                {
                    // MaxProcesses of 2 or more means a web garden and triggers the red warning. A
                    // value of 1 is shown as "1". If the property is missing or not an int, the
                    // cast throws and the inner catch reports it as not detected.
                    int maxProcess = (int)directoryEntry.Properties["MaxProcesses"].Value;
                    if (maxProcess >= 2)
                    {
                        lblAppPoolProcess.Text = "You are using web garden (More than 1 worker processes)! Application don't support web garden and works not correctly. You should disable web garden at IIS.  See more info at <a target='_blank' href='Manual/faq.html#webgarden'>manual</a></font>";
                        lblAppPoolProcess.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                        lblAppPoolProcess.Text = maxProcess.ToString();

                }
                catch (Exception exp)
                {
                    lblAppPoolProcess.Text = "Not detected (This is not an error!)";
                }

                try
                {
                    // AppPoolIdentityType is mapped to a name; values 0 to 4 are named and
                    // anything else leaves the label empty. For value 3 the configured account
                    // name is read from WAMUserName and appended to the label's current text.
                    switch ((int)directoryEntry.Properties["AppPoolIdentityType"].Value)
                    {
                        case 0:
                            lblAppPoopIdentity.Text = "LocalSystem";
                            break;
                        case 1:
                            lblAppPoopIdentity.Text = "LocalService";
                            break;
                        case 2:
                            lblAppPoopIdentity.Text = "NetworkService";
                            break;
                        case 3:
                            string poolIdenity = (string)directoryEntry.Properties["WAMUserName"].Value;
                            lblAppPoopIdentity.Text += poolIdenity;
                            break;
                        case 4 : lblAppPoopIdentity.Text = "ApplicationPoolIdentity"; break;
                        default:
                            lblAppPoopIdentity.Text = "";
                            break;
                    }
                }
                catch (Exception exp)
                {
                    // A failed identity read is reported in black as not detected, unlike the
                    // outer catch, which marks the labels red.
                    lblAppPoopIdentity.Text = "Not detected (This is not an error!)";
                }


            }
            catch (Exception exp)
            {
                lblAppPoolProcess.Text = exp.Message;
                lblAppPoolProcess.ForeColor = System.Drawing.Color.Red;
                lblAppPoopIdentity.Text = exp.Message;
                lblAppPoopIdentity.ForeColor = System.Drawing.Color.Red;
                lblAppPoolName.Text = exp.Message;
                lblAppPoolName.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                // The SMTP section is cast with "as", so if the section is missing or of another
                // type the next line throws and the catch shows the message in red.
                SmtpSection administratorsSettings =
                    ConfigurationManager.GetSection("system.net/mailSettings/smtp")
                    as SmtpSection;
                if (administratorsSettings.From != null)
                    lblMailSettings.Text += "From: " + administratorsSettings.From;
                if (administratorsSettings.Network.Host != null)
                    lblMailSettings.Text += " Host: "+ administratorsSettings.Network.Host;


                // Port is always appended, even when no host is set.
                lblMailSettings.Text += " Port: " + administratorsSettings.Network.Port;


                if (administratorsSettings.Network.UserName != null)
                    lblMailSettings.Text += " UserName: " + administratorsSettings.Network.UserName;

                // The password itself is never shown; it is replaced by one asterisk per
                // character, so "secret1" becomes "*******".
                if (administratorsSettings.Network.Password != null)
                    lblMailSettings.Text += " Password: " + new string('*',administratorsSettings.Network.Password.Length);

                   

                    // DefaultCredentials is always appended, as "True" or "False".
                    lblMailSettings.Text += " DefaultCredentials: " +administratorsSettings.Network.DefaultCredentials.ToString();
            }
            catch (Exception exp)
            {
                lblMailSettings.Text = exp.Message;
                lblMailSettings.ForeColor = System.Drawing.Color.Red;
            }

            try
            {
                string instanceId = HttpContext.Current.Request.ServerVariables["INSTANCE_ID"];
                String serverName = HttpContext.Current.Server.MachineName;
                String virtualRoot = HttpRuntime.AppDomainAppVirtualPath;
                String siteRootPath = "IIS://" + serverName + "/W3SVC/" + instanceId + "/ROOT" + virtualRoot;
                DirectoryEntry directoryEntry = new DirectoryEntry(siteRootPath);
                string defaultUserName = (string)directoryEntry.Properties["AnonymousUserName"].Value;
                lblAnonymUser.Text = defaultUserName;
            }
            catch (Exception exp)
            {
                // Any failure here is reported in black as not detected.
                lblAnonymUser.Text = "Not detected (This is not an error!)";
            }

        }


        // Extract version info for the .NET Framework subkey from the Registry
        private string BuildVersionString(RegistryKey subKey, string subKeyName)
        {
            // Version is read as a string, and a missing value leaves the version part out.
            string version = subKey.GetValue("Version", null) as string;
            // SP is unboxed as an int, with -1 meaning absent. A value stored with another type
            // makes the cast throw, which propagates to Page_Load and replaces the whole
            // frameworks label with the message. For example, name "v3.5", Version
            // "3.5.30729.4926" and SP 1 give "v3.5 (3.5.30729.4926) [SP1]<br>".
            int sp = (int)subKey.GetValue("SP", -1);

            StringBuilder sb = new StringBuilder(subKeyName);
            if (!string.IsNullOrEmpty(version)) sb.Append(" (" + version + ")");
            if (!(sp == -1)) sb.Append(" [SP" + sp.ToString() + "]");
            sb.Append("<br>");

            return sb.ToString();
        }
        /// <summary>
        /// Tests the path typed into txtTestNTFS under the application's identity. The directory
        /// check comes first, so a path that is both is treated as a folder.
        /// </summary>
        protected void btnTestNTFS_Click(object sender, EventArgs e)
        {
            try
            {
                if (Directory.Exists(txtTestNTFS.Text))
                {
                    DirectoryInfo di = new DirectoryInfo(txtTestNTFS.Text);
                    // Listing the subdirectories forces a real read. A folder that exists but
                    // cannot be listed throws here and ends in the red error branch, instead of
                    // being reported as readable.
                    DirectoryInfo[] folders = di.GetDirectories();

                    lblTestNTFS.Text = "Folder exists and can be read.";
                    lblTestNTFS.ForeColor = System.Drawing.Color.Green;
                }
                else
                {
                    if (File.Exists(txtTestNTFS.Text))
                    {
                        // For a file, the result rests on File.Exists alone; the FileInfo is
                        // created without opening the file.
                        FileInfo fi = new FileInfo(txtTestNTFS.Text);

                        lblTestNTFS.Text = "File exists and can be read.";
                        lblTestNTFS.ForeColor = System.Drawing.Color.Green;
                    }
                    else
                    {

                        // Reached both for a path that does not exist and for one the identity
                        // cannot see, because the Exists checks return false in both cases.
                        lblTestNTFS.Text = "Folder or file " + txtTestNTFS.Text + "  not exists or no read NTFS permissions for application identity!";
                        lblTestNTFS.ForeColor = System.Drawing.Color.Red;
                    }
                }
            }
            catch (Exception exp)
            {
                lblTestNTFS.Text = " Error while checking: " + exp.Message;
                lblTestNTFS.ForeColor = System.Drawing.Color.Red;
            }
        }
        /// <summary>
        /// Sends a plain-text test message to the address in txtSendTestEmail. The parameterless
        /// SmtpClient picks up host, port and credentials from the same mailSettings section whose
        /// From address is used as the sender.
        /// </summary>
        protected void btnSendEmail_Click(object sender, EventArgs e)
        {
            try
            {
                SmtpClient client = new SmtpClient();
                SmtpSection AdministratorsSettings =
                    ConfigurationManager.GetSection("system.net/mailSettings/smtp")
                    as SmtpSection;
                // An empty or malformed address makes MailAddress throw here, before anything is
                // sent. The same applies below if the configured From value is missing or
                // malformed.
                MailAddress recipient = new MailAddress(txtSendTestEmail.Text);
                string Administrators = AdministratorsSettings.From;
                MailAddress sender1 = new MailAddress(Administrators);
                MailMessage message = new MailMessage(sender1, recipient);
                message.IsBodyHtml = false;
                message.Subject = "Test";
                message.Body = "This is test email";

                // Send blocks until the SMTP server accepts or rejects the message. Any failure,
                // including connection and authentication errors, goes to the catch and is shown
                // in red.
                client.Send(message);
                lblSendTestMail.Text = "<b>Email sent success!</b>";
                lblSendTestMail.ForeColor = System.Drawing.Color.Green;
            }
            catch (Exception exp)
            {
                lblSendTestMail.Text = " Error while sending test email: " + exp.Message;
                lblSendTestMail.ForeColor = System.Drawing.Color.Red;
            }
        }
	}
}
