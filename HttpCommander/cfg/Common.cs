/*
 * Defines typed configuration elements, most of which wrap one "value" attribute whose type,
 * default, allowed range and string converter are set by attributes on a Value property. The
 * getters shown read through the inherited GetPropertySafe and the setters write the element
 * indexer, so all of these settings share the same base-class storage. A few getters change what
 * callers see: the icon path and icon extension settings switch from an SVG icon set to a fallback
 * when the current request's user agent fails Utils.isSvgSupported. One service URL getter writes
 * its default back over one specific stored value. Collection-valued settings override EqualValues
 * so that they compare contents.
 */
using System;
using System.Web;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Serialization;
using System.Configuration;
using System.Web.Configuration;
using System.ComponentModel;
using System.Collections.Generic;

using HttpCommander;

namespace HttpCommander.cfg {
    [Comment("Set true for hide files/folders with name beginning with a dot.")]
    [Hidden]
    public class HideFilesStartingWithDotProp : BoolDefaultFalseProp {
        public HideFilesStartingWithDotProp() :
            base() {
        }
    }
    /// <summary>
    /// Adds no members to StringProp. The key and secret settings below derive from it, so the only
    /// thing they gain is this type in their inheritance chain.
    /// </summary>
    public class DiagnosticsHiddenInDemoStringProp : StringProp {
        public DiagnosticsHiddenInDemoStringProp() :
            base() {
        }
    }
    /// <summary>
    /// Has no setter, so code can read the configured string through this property but cannot
    /// assign it.
    /// </summary>
    public class StringReadOnlyProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false)]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
        }
        public StringReadOnlyProp() {
        }
    }
    [Comment("Allow automatically detect shared and DFS folders and add them to the list of folders available to users.")]
    [HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
    [Hidden]
    public class AutoReadAssignSharesProp : CommonElement {
        /// <summary>
        /// IntegerValidator makes the configuration system reject values outside 0..3, such as 4 or
        /// -1. The default 0 lies inside that range.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 0)]
        [IntegerValidator(MinValue = 0, MaxValue = 3)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
        public AutoReadAssignSharesProp() { 
        }
    }
    /// <summary>
    /// Base class for toolbar layouts. ToolbarButtonsListConverter turns the comma-separated button
    /// list into a ToolbarButtonCollection. Subclasses override Value only to attach a different
    /// DefaultValue.
    /// </summary>
    public class ToolbarButtonsListProp : ValueCollectionElementBase {
        [TypeConverter(typeof(ToolbarButtonsListConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "Folders,View,Favorites,Search,FileMenu,Upload,Clouds,Administration,Settings,Help,Logout")]
        public virtual ToolbarButtonCollection Value {
            get {
                return (ToolbarButtonCollection)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }

        /// <summary>
        /// Compares contents instead of references. Two values match only when both are non-null
        /// ToolbarButtonCollection instances with the same count and equal entries at each index.
        /// Order counts: [Folders, View] against [View, Folders] returns false, and two nulls also
        /// return false.
        /// </summary>
        public override bool EqualValues(object o1, object o2) {
            ToolbarButtonCollection t1 = o1 as ToolbarButtonCollection;
            ToolbarButtonCollection t2 = o2 as ToolbarButtonCollection;
            if ((t1 == null) || (t2 == null)) {
                return false;
            }
            if (t1.Count != t2.Count) {
                return false;
            }
            // The counts are equal at this point, so indexing t2 with any i below count stays in
            // range.
            int count = t1.Count;
            for (int i = 0; i < count; i ++) {
                if ((t1 == null) || (!t1[i].Equals(t2[i]))) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when any entry of the current Value has its Button equal to btn.
        /// FirstOrDefault stops scanning at the first match.
        /// </summary>
        public bool Exists(ToolbarButtons btn) {
            return Value.FirstOrDefault(b => b.Button == btn) != null;
        }
    }
    [Comment("Visible buttons in the toolbar. You can hide some of the buttons or their view by modifying this key.")]
    public class ToolbarButtonsList1Prop : ToolbarButtonsListProp { 
    }
    [Comment("Visible buttons in the second toolbar. You can hide some of the buttons or their view by modifying this key.")]
    public class ToolbarButtonsList2Prop : ToolbarButtonsListProp {
        /// <summary>
        /// Same body as the base property. Only the attribute-level default differs, and it applies
        /// when the configuration gives no value.
        /// </summary>
        [TypeConverter(typeof(ToolbarButtonsListConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "ViewEdit,Share,ViewPublicLinks,Download,New,Rename,Delete,Copy,Cut,Paste,Details,More,Separator,SelectAll,InvertSelection,Refresh")]
        public override ToolbarButtonCollection Value {
            get {
                return (ToolbarButtonCollection)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Uploaders order.")]
    public class UploadersOrderProp : ValueCollectionElementBase {
        /// <summary>
        /// The converter turns the comma-separated string into the List&lt;Uploaders&gt; that the
        /// getter casts to. The position of each name in the list is what this setting records.
        /// </summary>
        [TypeConverter(typeof(OrderedListEnumConverter<Uploaders>))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "Simple,DragNDrop,Java,Flash,Silverlight,GoogleDocsDrive,Dropbox,SkyDrive,Box,FromUrl,iOS")]
        public List<Uploaders> Value {
            get {
                return (List<Uploaders>)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }

        /// <summary>
        /// Hands the comparison of the two list values to the inherited EqualLists helper, with
        /// Uploaders as the element type.
        /// </summary>
        public override bool EqualValues(object o1, object o2) {
            return EqualLists<Uploaders>(o1, o2);
        }
    }

    [Hidden]
    [Comment("A virtual folder for WebDAV requests.")]
    public class IdentifierWebDavProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "hcwebdav")]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Key defines default list view: \"detailed\" or \"thumbnails\".")]
    public class DefaultGridViewProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = GridViewModes.Detailed)]
        public GridViewModes Value {
            get {
                return (GridViewModes)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    /// <summary>
    /// These six hidden settings add no members. Each inherits the comma-delimited list value of
    /// its base and differs from the others only by type name.
    /// </summary>
    [Hidden]
    public class ZohoWriterAdditionalFormatsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    [Hidden]
    public class ZohoSheetAdditionalFormatsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    [Hidden]
    public class ZohoShowAdditionalFormatsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    [Hidden]
    public class ZohoWriterAdditionalLangsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    [Hidden]
    public class ZohoSheetAdditionalLangsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    [Hidden]
    public class ZohoShowAdditionalLangsProp : WhiteSpaceTrimCommaDelimitedValueProp {
    }
    /// <summary>
    /// Derives from the marker string type above, like the consumer key and secret settings further
    /// down.
    /// </summary>
    [Hidden]
    public class ZohoEditorAPIKeyProp : DiagnosticsHiddenInDemoStringProp {
    }
    [Hidden]
    public class ZohoWriterServiceUrlProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://exportwriter.zoho.com/remotedoc.im")]
        public string Value {
            get {
                // When the stored value equals the one URL tested here, ignoring case, the getter
                // writes the declared default back through its own setter. It then reads the
                // property again, so the caller gets the default and the element now holds it. Any
                // other value, null included, is returned as stored.
                string res = (string)GetPropertySafe("value");
                if ((res != null) && (res.Equals("https://export.writer.zoho.com/remotedoc.im", StringComparison.OrdinalIgnoreCase))) {
                    Value = (string)GetDefaultValue();
                }
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    public class ZohoSheetServiceUrlProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://sheet.zoho.com/remotedoc.im")]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    public class ZohoShowServiceUrlProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://show.zoho.com/remotedoc.im")]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    public class ZohoEditingModeProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = ZohoEditModes.NormalEdit)]
        public ZohoEditModes Value {
            get {
                return (ZohoEditModes)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Authentication protocol for work with Dropbox.")]
    [Hidden]
    public class DropboxAuthenticationTypeProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = DropboxAuthenticationTypes.OAuth2)]
        public DropboxAuthenticationTypes Value {
            get {
                return (DropboxAuthenticationTypes)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Dropbox Application key.")]
    [Hidden]
    public class DropboxConsumerKeyProp : DiagnosticsHiddenInDemoStringProp {
    }
    [Comment("Dropbox Application secret.")]
    [Hidden]
    public class DropboxConsumerSecretProp : DiagnosticsHiddenInDemoStringProp {
    }
    [Hidden]
    public class DropboxAPIBaseUrlProp : CommonElement {
        /// <summary>
        /// URLServerNameConverter is attached to this string value, so configured values go through
        /// it before the getter's cast. The two Dropbox URL settings that follow use the same
        /// converter.
        /// </summary>
        [TypeConverter(typeof(URLServerNameConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://api.dropbox.com/1")]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    public class DropboxOAuthAuthorizeUrlProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://www.dropbox.com/1")]
        [TypeConverter(typeof(URLServerNameConverter))]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    public class DropboxAPIContentUrlProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "https://api-content.dropbox.com/1")]
        [TypeConverter(typeof(URLServerNameConverter))]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("The key defines if users can download files to own DropBox account.")]
    public class EnableDownloadToDropboxProp : BoolDefaultTrueProp {
        public EnableDownloadToDropboxProp() : 
            base() {
        }
    }
    [Comment("The key defines if users can upload files from own DropBox account.")]
    public class EnableUploadFromDropboxProp : BoolDefaultTrueProp {
        public EnableUploadFromDropboxProp() : 
            base() {
        }
    }
    [Comment("Max size of records for errors file Data\\Errors.xml.")]
    public class ErrorsMaxCountProp : CommonElement {
        /// <summary>
        /// MinValue 0 accepts zero and any positive count and rejects negative numbers. The default
        /// is 100 records.
        /// </summary>
        [IntegerValidator(MinValue = 0)]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 100)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Max size of records for log file Data\\Logs.xml.")]
    public class LogCollectionMaxSizeProp : CommonElement {
        [IntegerValidator(MinValue = 0)]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 1000)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("How often save the log file (Log.xml) (interval in seconds).")]
    [Hidden]
    public class LogSaveIntervalProp : CommonElement {
        /// <summary>
        /// MinValue 1 keeps the interval positive, so 0 is rejected. The default of 600 seconds is
        /// ten minutes between saves.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 600)]
        [IntegerValidator(MinValue = 1)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    [Comment("Time interval to wait to remove temporary files since last use (interval in seconds).")]
    public class TemporaryFileLifeIntervalProp : CommonElement {
        /// <summary>
        /// Also at least one second. The default of 600 seconds means files are removed ten minutes
        /// after their last use.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 600)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [HCAuthMode(HCAuthenticationMode.Forms)]
    [Comment("Maximum count of attempts user can type wrong password.")]
    public class PasswordMaxNumberAttemptsProp : CommonElement {
        /// <summary>
        /// At least one attempt must be allowed, so 0 fails validation. With the default of 5, a
        /// user gets five wrong passwords.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 5)]
        [IntegerValidator(MinValue = 1)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("The time interval in seconds user should wait if he typed wrong password few times.")]
    [HCAuthMode(HCAuthenticationMode.Forms)]
    public class PasswordBlockIntervalProp : CommonElement {
        /// <summary>
        /// Unlike the attempt count, 0 is accepted here. The default of 180 seconds is a
        /// three-minute wait.
        /// </summary>
        [IntegerValidator(MinValue = 0)]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 180)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    public class VirtPathProp : CommonElement {
        /// <summary>
        /// Empty by default. A configured value goes through VirtPathConverter before the getter
        /// casts it to string.
        /// </summary>
        [TypeConverter(typeof(VirtPathConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
        public string Value {
            get {
                return (string)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Hidden]
    [Comment("Method of display of the list of the allowed root path.")]
    public class ListAllowedFoldersPathsProp : CommonElement {
        /// <summary>
        /// The validator keeps the value within 0..20, so 21 is rejected. The default is 0.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 0)]
        [IntegerValidator(MinValue = 0, MaxValue = 20)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Default rights that are assigned when an administrator creates a new folder or add a new user/group.")]
    [Hidden]
    public class DefaultAllowedAccessControlProp : ValueCollectionElementBase {
        /// <summary>
        /// The converter builds a Dictionary&lt;string, bool&gt; from the string form. The
        /// empty-string default is the form used when nothing is configured.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "")]
        [TypeConverter(typeof(DefaultAllowedAccessControlConverter))]
        public Dictionary<string, bool> Value {
            get {
                return (Dictionary<string, bool>)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }

        /// <summary>
        /// Hands the comparison to the inherited EqualDictionaries helper, with string keys and
        /// bool values.
        /// </summary>
        public override bool EqualValues(object o1, object o2) {
            return EqualDictionaries<string, bool>(o1, o2);
        }
    }
    [Comment("Max number of items per page. If 0, all items are displayed on one page (no paging). If > 0, then the list of items is splitted into pages. Each page contains at most ItemsPerPage items.")]
    public class ItemsPerPageProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 500)]
        [IntegerValidator(MinValue = 0)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Max number of items per page in mobile web interface. If 0, all items are displayed on one page (no paging). If > 0, then the list of items is splitted into pages. Each page contains at most MobileItemsPerPage items.")]
    public class MobileItemsPerPageProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = 50)]
        [IntegerValidator(MinValue = 0)]
        public int Value {
            get {
                return (int)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    /// <summary>
    /// These mobile switches add nothing to BoolDefaultTrueProp and differ only in type and Comment
    /// text.
    /// </summary>
    [Comment("Determines whether 'Existing shares' folder should be displayed at the root folder in mobile interface.")]
    public class MobileShowExistingSharesProp : BoolDefaultTrueProp {
    }
    [Comment("Determines whether 'Favorites' folder should be displayed at the root folder in mobile interface.")]
    public class MobileShowFavoritesProp : BoolDefaultTrueProp {
    }
    [Comment("Determines whether 'Cloud storages' folder should be displayed at the root folder in mobile interface. This setting does not affect upload to cloud storgaes functionality in share menu.")]
    public class MobileShowCloudStoragesProp : BoolDefaultTrueProp {
    }
    [Comment("Determines whether some usefull hints about mobile web interfcae should be displayed for end users. Each hint displayed only once. Information about displayed hint stored in local storage of user's browser. ")]
    public class MobileToolTipsEnabledProp : BoolDefaultTrueProp {
    }
    [Comment("Configuration of icon set for mobile web interface. Set true to use built into mobile ui native icons . Set to false to use the same icons as in standard web UI (configured with IconSetPath setting).")]
    public class MobileIconSetProp : BoolDefaultTrueProp {
    }
    [Comment("Visible buttons in the file view (with common actions) toolbar. You can hide some of the buttons or their view by modifying this key.")]
    public class MobileToolbarButtonsList1Prop : ToolbarButtonsListProp {
        /// <summary>
        /// Separator appears in the default next to button names, so the converter's input can mix
        /// spacers with buttons.
        /// </summary>
        [TypeConverter(typeof(ToolbarButtonsListConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "View,New,UploadMenu,Separator,AddToFav,MultiSelect,Search")]
        public override ToolbarButtonCollection Value {
            get {
                return (ToolbarButtonCollection)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [Comment("Visible buttons in the second (file) toolbar.  You can hide some of the buttons or their view by modifying this key.")]
    public class MobileToolbarButtonsList2Prop : ToolbarButtonsListProp {
        /// <summary>
        /// Entries here carry a ":icononly" suffix after the button name.
        /// ToolbarButtonsListConverter has to accept name:option pairs as well as bare names for
        /// this default to convert.
        /// </summary>
        [TypeConverter(typeof(ToolbarButtonsListConverter))]
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "ViewEdit:icononly,Download:icononly,Separator,Copy:icononly,Cut:icononly,Paste:icononly,Delete:icononly,Rename:icononly,Separator,Share:icononly,ZipMenu:icononly,Details:icononly")]
        public override ToolbarButtonCollection Value {
            get {
                return (ToolbarButtonCollection)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }
    [HCAuthMode(HCAuthenticationMode.Forms)]
    [Comment("Set true to allow users to sign-up (Self registration). When set to true, any person having access to HttpCommander may register a new account.")]
    public class EnableAnonymRegisterProp : BoolDefaultTrueProp {
    }

    [Comment("Path to folder (in 'Images' directory) with icons. Set the relative url in the 'Images' directory to folder with icons (for example '' (empty value) - for using .png icons in 'Images' folder).")]
    [Hidden]
    public class IconSetPathProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "svg/")]
        [TypeConverter(typeof(RelativeUrlFolderExcludeTrailingDotsConverter))]
        public string Value {
            get {
                // Starts from the stored relative folder, for example the default "svg/".
                string value = (string)GetPropertySafe("value");
                // Reads OriginalValue instead of Value. This tests the raw configured extension,
                // without the per-request switch to ".png" that IconSetExtProp.Value applies.
                string svgExtension = Utils.UserSettings.UI.IconSetExt.OriginalValue;
                // Only a path containing "svg" (a case-sensitive search) with a non-empty
                // configured extension is considered for the fallback.
                if (!String.IsNullOrEmpty(svgExtension) && value.IndexOf("svg") >= 0) {
                    // Outside an HTTP request there is no user agent to test, so the stored path
                    // is returned unchanged.
                    if (HttpContext.Current != null && HttpContext.Current.Request != null) {
                        if (!Utils.isSvgSupported(HttpContext.Current.Request.UserAgent)) {
                            // An empty path selects icons directly in the Images folder.
                            // IconSetExtProp returns ".png" for the same browser, so the pair
                            // "svg/" + ".svg" becomes "" + ".png".
                            value = String.Empty;
                        }
                    }
                }
                return value;
            }
            set {
                this["value"] = value;
            }
        }
    }

    [Comment("Extension of icons in selected icon set.")]
    [Hidden]
    public class IconSetExtProp : CommonElement {
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = ".svg")]
        [TypeConverter(typeof(FileExtensionConveterter))]
        public string Value {
            get {
                // Runs the same browser test as IconSetPathProp. A stored extension containing
                // "svg" is replaced by ".png" when isSvgSupported rejects the request's user
                // agent. With no current request, the stored value is returned.
                string value = (string)GetPropertySafe("value");
                if (!String.IsNullOrEmpty(value) && value.IndexOf("svg") >= 0) {
                    if (HttpContext.Current != null && HttpContext.Current.Request != null) {
                        if (!Utils.isSvgSupported(HttpContext.Current.Request.UserAgent)) {
                            return ".png";
                        }
                    }
                }
                return value;
            }
            set {
                this["value"] = value;
            }
        }
        /// <summary>
        /// Uses the per-request Value, so it is false for a browser that was given ".png" even when
        /// ".svg" is configured. This check ignores case, unlike the getter's search.
        /// </summary>
        public bool IsUsedSVG {
            get {
                return Value.IndexOf("svg", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        /// <summary>
        /// The stored extension without browser substitution. IconSetPathProp reads this to decide
        /// whether its own fallback applies.
        /// </summary>
        public string OriginalValue {
            get {
                return (string)GetPropertySafe("value");
            }
        }
    }

    [Comment("List of groups where users will be automatically added to after self registration (sign-up).")]
    [HCAuthMode(HCAuthenticationMode.Forms)]
    public class DefaultGroupsProp : WhiteSpaceTrimCommaDelimitedValueProp {
        /// <summary>
        /// Overrides the inherited list value only to declare a default group name and to name the
        /// converter explicitly. The getter and setter match the usual pattern.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = "SelfRegisteredUsers")]
        [TypeConverter(typeof(WhiteSpaceTrimCommaDelimitedStringCollectionConverter))]
        public override List<string> Value {
            get {
                return (List<string>)GetPropertySafe("value");
            }
            set {
                this["value"] = value;
            }
        }
    }

    [Comment("Set true if users can restore their password via email.")]
    [HCAuthMode(HCAuthenticationMode.Forms)]
    public class EnablePasswordRecoveryProp : BoolDefaultTrueProp {
    }
    [Comment("Set true if users can change their email.")]
    [HCAuthMode(HCAuthenticationMode.Forms)]
    public class EnableChangeEmailProp : BoolDefaultTrueProp {
    }
    [Comment("When the parameter is set to false, the application stores users' passwords in plain text in the Data\\Accounts.xml file. When it is set to true, the application stores password hashes in the Data\\Accounts.xml file.")]
    [HCAuthMode(HCAuthenticationMode.Forms)]
    public class HashUserPasswordsProp : BoolDefaultFalseProp {
        public HashUserPasswordsProp() : 
            base() {
        }
    }
    [Comment("The key defines if the application reads user group membership info using built-in .NET class (LDAP provider).")]
    [HCAuthMode(HCAuthenticationMode.Windows | HCAuthenticationMode.FormsWithWindowsUsers)]
    public class UseUniversalWayToReadGroupsProp : BoolDefaultTrueProp {
    }
    [Comment("Enable Flash multiple files uploader.")]
    [HCAuthMode(HCAuthenticationMode.Forms | HCAuthenticationMode.NovellEDirectory | HCAuthenticationMode.Shibboleth)]
    public class EnableFlashUploaderProp : BoolDefaultTrueProp {
    }
    [Comment("Enable java applet uploader. It allows to upload multiple files and folders.")]
    public class EnableJavaUploaderProp : BoolDefaultTrueProp {
    }
}
