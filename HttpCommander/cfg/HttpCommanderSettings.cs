/*
 * Declares the typed configuration elements that make up the main, directory, UI, upload/download,
 * office and web-folder parts of the settings section. Each section class maps named child
 * elements to element types through the indexer and marks which of them must appear in web.config.
 * Each small Prop class holds one "value" attribute with a typed default. The configuration system
 * converts enum and integer values itself, while list-like values are parsed by a TypeConverter
 * into a collection. Such collections are exposed again as a string through a static instance of
 * the same converter, so reading Value and assigning it back round-trips through text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Configuration;


namespace HttpCommander.cfg
{
    /// <summary>
    /// Holds the key as a plain string attribute. When the attribute is missing, the default
    /// declared on the property is returned.
    /// </summary>
    public class LicenseKeyProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "")]
        public string Value
        {
            get { return (string)this["value"]; }
            // The setter changes only the in-memory element; the new value reaches web.config when
            // the shared Configuration is saved.
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// Stores the toolbar choice as one ToolbarButtons flags value. In web.config it is a
    /// comma-separated list of names, which the TypeConverter attribute makes the configuration
    /// system parse with BitFieldEnumListConverter.
    /// </summary>
    public class ToolbarButtonsProp : ValueCollectionElementBase
    {
        /// <summary>
        /// The default names nine of the ten buttons that ToolbarInfo reports; logo is the one left
        /// out.
        /// </summary>
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "folders,refresh, search,filemenu, upload,administration, settings,help,logout")]
        [System.ComponentModel.TypeConverter(typeof(BitFieldEnumListConverter<ToolbarButtons>))]
        public ToolbarButtons Collection
        {
            // The indexer holds the already converted value, so the cast is to the enum type, not
            // to string.
            get { return (ToolbarButtons)this["value"]; }
            set { this["value"] = value; }
        }

        /// <summary>
        /// One converter instance is shared by every ToolbarButtonsProp. Value uses it for the same
        /// text-to-flags conversion that the TypeConverter attribute applies when the attribute is
        /// read.
        /// </summary>
        protected static System.Configuration.ConfigurationConverterBase converter = new BitFieldEnumListConverter<ToolbarButtons>();
        /// <summary>
        /// Overrides the base's string Value. Setting it reparses the text and replaces the whole
        /// flag set instead of adding to it.
        /// </summary>
        public override string Value
        {
            get
            {
                return (string)converter.ConvertTo(Collection, typeof(string));
            }
            set
            {
                this.Collection = (ToolbarButtons)converter.ConvertFrom(value);
            }
        }

        /// <summary>
        /// Builds text shaped like an object literal, with one lower-case boolean per button, from
        /// the current flags.
        /// </summary>
        public string ToolbarInfo
        {
            get
            {
                // Doubled braces are literal braces in string.Format. Placeholder order differs
                // from the flag order: logout is {7}, logo {8} and help {9}, so the argument list
                // below must follow the placeholders, not the enum.
                var sb = "{{ folders: {0}, refresh: {1}, search: {2}, fileMenu: {3}, upload: {4}, administration: {5}, settings: {6}, logout: {7}, logo: {8}, help: {9} }}";
                var col = Collection;
                // Each argument masks one flag and lowers bool's "True"/"False" to "true"/"false".
                // For example, with only Folders and Help set the result is { folders: true,
                // refresh: false, search: false, fileMenu: false, upload: false, administration:
                // false, settings: false, logout: false, logo: false, help: true }.
                return string.Format(sb,
                    ((col & ToolbarButtons.Folders) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Refresh) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Search) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.FileMenu) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Upload) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Administration) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Settings) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Logout) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Logo) != 0).ToString().ToLower(),
                    ((col & ToolbarButtons.Help) != 0).ToString().ToLower()
                    );
            }
        }
    }

    /// <summary>
    /// Code page number for zip handling. The default 850 applies when the attribute is missing,
    /// and text that does not parse as an integer fails when the section loads.
    /// </summary>
    public class ZipUnzipDefaultCodePageProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = 850)]
        public int Value
        {
            get { return (int)this["value"]; }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// The language is kept as free text. No validator is attached, so any string is accepted here.
    /// </summary>
    public class DefaultLanguageProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "English")]
        public string Value
        {
            get { return (string)this["value"]; }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// Stored as the TreePanelState enum. The attribute text is mapped to an enum member by the
    /// configuration system's built-in conversion, so an unknown name fails when the section loads.
    /// </summary>
    public class TreeViewProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = TreePanelState.Enabled)]
        public TreePanelState Value
        {
            get { return (TreePanelState)this["value"]; }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// Holds the metadata fields shown in details as a list of MetaDataField.
    /// DetailsFieldsConverter parses the attribute text into entries and formats them back for
    /// Value.
    /// </summary>
    public class DetailsFieldsProp : ValueCollectionElementBase
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "")]
        [System.ComponentModel.TypeConverter(typeof(DetailsFieldsConverter))]
        public List<MetaDataField> Collection
        {
            get { return (List<MetaDataField>)this["value"]; }
            set { this["value"] = value; }
        }

        /// <summary>
        /// Shared by all instances, like the converters in the other collection props, and used
        /// only by Value.
        /// </summary>
        protected static System.Configuration.ConfigurationConverterBase converter = new DetailsFieldsConverter();
        public override string Value
        {
            get
            {
                return (string)converter.ConvertTo(Collection, typeof(string));
            }
            set
            {
                // Assigning Value rebuilds the whole list from the text; the previous list object
                // is replaced, not edited.
                this.Collection = (List<MetaDataField>)converter.ConvertFrom(value);
            }
        }
    }

    /// <summary>
    /// Records which standard columns are shown by default, as a map from column name to a show
    /// flag parsed from name:true/false pairs.
    /// </summary>
    public class DisplayedDefaultColumnsInListProp : ValueCollectionElementBase
    {
        /// <summary>
        /// The default lists five columns: size, type and datemodified marked true, and datecreated
        /// and dateaccessed marked false. "name" is not in it.
        /// </summary>
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "size:true,type:true, datemodified:true, datecreated:false, dateaccessed:false")]
        [System.ComponentModel.TypeConverter(typeof(DisplayedDefaultColumnsInListConverter))]
        public Dictionary<string, bool> Collection
        {
            get { return (Dictionary<string, bool>)this["value"]; }
            set { this["value"] = value; }
        }

        protected static System.Configuration.ConfigurationConverterBase converter = new DisplayedDefaultColumnsInListConverter();
        /// <summary>
        /// This hides the base Value with new and a different type instead of overriding it. Code
        /// that holds the object as ValueCollectionElementBase therefore reaches the base member,
        /// not this one.
        /// </summary>
        public new Dictionary<ColumnNameWidthPair, bool> Value
        {
            get
            {
                // Widths are not stored, so every key comes back with width 0. For example,
                // size:true becomes a pair for size with width 0, mapped to true.
                return Collection.ToDictionary(p => new ColumnNameWidthPair(p.Key, 0), p => p.Value);
            }
            set
            {
                // Only the name of each key is kept and its width is dropped. The new map compares
                // names case-insensitively, so two keys whose names differ only in case make
                // ToDictionary throw ArgumentException before anything is assigned.
                this.Collection = value.ToDictionary(p => p.Key.Name, p => p.Value, StringComparer.InvariantCultureIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Enum-valued like TreeViewProp, with Showmenu used when the attribute is missing.
    /// </summary>
    public class DoubleClickActionProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = DoubleClickActions.Showmenu)]
        public DoubleClickActions Value
        {
            get { return (DoubleClickActions)this["value"]; }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// Holds a list of LogRecord.RecordType values parsed from comma-separated text by
    /// ListEnumListConverter and formatted back the same way through Value.
    /// </summary>
    public class LogEventsProp : ValueCollectionElementBase
    {
        /// <summary>
        /// The order of the two attributes does not matter, since both apply to the property. The
        /// default names twelve record types.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(ListEnumListConverter<LogRecord.RecordType>))]
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = "login,logout,upload,modify, download,openfolder,delete, create,copy,move,officelock, officeunlock")]
        public List<LogRecord.RecordType> Collection
        {
            get { return (List<LogRecord.RecordType>)this["value"]; }
            set { this["value"] = value; }
        }

        protected static System.Configuration.ConfigurationConverterBase converter = new ListEnumListConverter<LogRecord.RecordType>();
        public override string Value
        {
            get
            {
                return (string)converter.ConvertTo(this.Collection, typeof(string));
            }
            set
            {
                // The setter replaces the whole list with the parsed text.
                this.Collection = (List<LogRecord.RecordType>)converter.ConvertFrom(value);
            }
        }
    }

    /// <summary>
    /// Enum-valued, with SendEmailMode.Any used when the attribute is missing.
    /// </summary>
    public class EnableSendEmailProp : CommonElement
    {
        [System.Configuration.ConfigurationProperty("value", IsRequired = false,
            DefaultValue = SendEmailMode.Any)]
        public SendEmailMode Value
        {
            get { return (SendEmailMode)this["value"]; }
            set { this["value"] = value; }
        }
    }

    /// <summary>
    /// General application settings. The first fifteen elements, through Version, are required, and
    /// a missing one stops the section from loading. The ten after it are optional.
    /// </summary>
    public class MainSect : ConfigElementDeepCopy
    {
        /// <summary>
        /// IsRequired on each attribute decides whether an element must exist, not the element's
        /// type. StringProp, for instance, is required for Version but optional for
        /// AnonymousUserName.
        /// </summary>
        [System.Configuration.ConfigurationProperty("LicenseKey",
            IsRequired = true)]
        public LicenseKeyProp LicenseKey
        {
            // Section getters have no setters, so the element object itself is fixed and changes
            // go through its own Value.
            get { return (LicenseKeyProp)this["LicenseKey"]; }
        }

        [System.Configuration.ConfigurationProperty("Administrators",
            IsRequired = true)]
        public AdministratorsProp Administrators
        {
            get { return (AdministratorsProp)this["Administrators"]; }
        }

        [System.Configuration.ConfigurationProperty("ShowDiagnosticsASPXOnlyForAdmins",
            IsRequired = true)]
        public BoolDefaultFalseProp ShowDiagnosticsASPXOnlyForAdmins
        {
            get { return (BoolDefaultFalseProp)this["ShowDiagnosticsASPXOnlyForAdmins"]; }
        }

        [System.Configuration.ConfigurationProperty("DataFolderPath",
            IsRequired = true)]
        public DataFolderPathProp DataFolderPath
        {
            get { return (DataFolderPathProp)this["DataFolderPath"]; }
        }

        [System.Configuration.ConfigurationProperty("HashPasswords",
            IsRequired = true)]
        public BoolDefaultFalseProp HashPasswords
        {
            get { return (BoolDefaultFalseProp)this["HashPasswords"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableAnonymRegister",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableAnonymRegister
        {
            get { return (BoolDefaultTrueProp)this["EnableAnonymRegister"]; }
        }

        [System.Configuration.ConfigurationProperty("DefaultGroups",
            IsRequired = true)]
        public WhiteSpaceTrimCommaDelimitedValueElement DefaultGroups
        {
            get { return (WhiteSpaceTrimCommaDelimitedValueElement)this["DefaultGroups"]; }
        }

        [System.Configuration.ConfigurationProperty("CreateRootFoldersIfNotExists",
            IsRequired = true)]
        public BoolDefaultTrueProp CreateRootFoldersIfNotExists
        {
            get { return (BoolDefaultTrueProp)this["CreateRootFoldersIfNotExists"]; }
        }

        [System.Configuration.ConfigurationProperty("HideFilesWithAttributes",
            IsRequired = true)]
        public HideFilesWithAttributesProp HideFilesWithAttributes
        {
            get { return (HideFilesWithAttributesProp)this["HideFilesWithAttributes"]; }
        }

        [System.Configuration.ConfigurationProperty("ZipUnzipDefaultCodePage",
            IsRequired = true)]
        public ZipUnzipDefaultCodePageProp ZipUnzipDefaultCodePage
        {
            get { return (ZipUnzipDefaultCodePageProp)this["ZipUnzipDefaultCodePage"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableChangePassword",
            IsRequired = true)]
        public BoolDefaultFalseProp EnableChangePassword
        {
            get { return (BoolDefaultFalseProp)this["EnableChangePassword"]; }
        }

        [System.Configuration.ConfigurationProperty("EnablePasswordRecovery",
            IsRequired = true)]
        public BoolDefaultFalseProp EnablePasswordRecovery
        {
            get { return (BoolDefaultFalseProp)this["EnablePasswordRecovery"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableChangeEmail",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableChangeEmail
        {
            get { return (BoolDefaultTrueProp)this["EnableChangeEmail"]; }
        }
        /// <summary>
        /// A required switch, even though its type carries a default.
        /// </summary>
        [System.Configuration.ConfigurationProperty("UseProgrammaticData",
            IsRequired = true)]
        public BoolDefaultFalseProp UseProgrammaticData
        {
            get { return (BoolDefaultFalseProp)this["UseProgrammaticData"]; }
        }
        [System.Configuration.ConfigurationProperty("Version",
            IsRequired = true)]
        public StringProp Version
        {
            get { return (StringProp)this["Version"]; }
        }
        /// <summary>
        /// From here on the elements are optional. A missing one still yields a default instance,
        /// so callers read its defaults instead of getting null.
        /// </summary>
        [System.Configuration.ConfigurationProperty("AnonymousUserName",
            IsRequired = false)]
        public StringProp AnonymousUserName
        {
            get { return (StringProp)this["AnonymousUserName"]; }
        }

        [System.Configuration.ConfigurationProperty("ApplicationName",
            IsRequired = false)]
        public ApplicationNameProps ApplicationName
        {
            get { return (ApplicationNameProps)this["ApplicationName"]; }
        }

        [System.Configuration.ConfigurationProperty("AutoReadAssignShares",
            IsRequired = false)]
        public AutoReadAssignSharesProp AutoReadAssignShares
        {
            get { return (AutoReadAssignSharesProp)this["AutoReadAssignShares"]; }
        }

        [System.Configuration.ConfigurationProperty("BasicAuthenticationRealm",
            IsRequired = false)]
        public StringProp BasicAuthenticationRealm
        {
            get { return (StringProp)this["BasicAuthenticationRealm"]; }
        }

        [System.Configuration.ConfigurationProperty("ErrorsMaxCount",
            IsRequired = false)]
        public ErrorsMaxCountProp ErrorsMaxCount
        {
            get { return (ErrorsMaxCountProp)this["ErrorsMaxCount"]; }
        }

        [System.Configuration.ConfigurationProperty("HideFilesStartingWithDot",
            IsRequired = false)]
        public HideFilesStartingWithDotProp HideFilesStartingWithDot
        {
            get { return (HideFilesStartingWithDotProp)this["HideFilesStartingWithDot"]; }
        }

        [System.Configuration.ConfigurationProperty("IsDemoMode",
            IsRequired = false)]
        public IsDemoModeProp IsDemoMode
        {
            get { return (IsDemoModeProp)this["IsDemoMode"]; }
        }

        [System.Configuration.ConfigurationProperty("TemporaryFileLifeInterval",
            IsRequired = false)]
        public TemporaryFileLifeIntervalProp TemporaryFileLifeInterval
        {
            get { return (TemporaryFileLifeIntervalProp)this["TemporaryFileLifeInterval"]; }
        }

        [System.Configuration.ConfigurationProperty("VirtualHttpCommanderPath",
            IsRequired = false)]
        public VirtualHttpCommanderPathProp VirtualHttpCommanderPath
        {
            get { return (VirtualHttpCommanderPathProp)this["VirtualHttpCommanderPath"]; }
        }

        [System.Configuration.ConfigurationProperty("WindowsUsersWithFormAuth",
            IsRequired = false)]
        public WindowsUsersWithFormAuthProp WindowsUsersWithFormAuth
        {
            get { return (WindowsUsersWithFormAuthProp)this["WindowsUsersWithFormAuth"]; }
        }
    }

    /// <summary>
    /// Only UseUniversalWayToReadGroups must be present; the default domain and the container
    /// element are optional.
    /// </summary>
    public class ActiveDirectorySect : ConfigElementDeepCopy
    {
        [System.Configuration.ConfigurationProperty("UseUniversalWayToReadGroups",
            IsRequired = true)]
        public BoolDefaultTrueProp UseUniversalWayToReadGroups
        {
            get { return (BoolDefaultTrueProp)this["UseUniversalWayToReadGroups"]; }
        }
        [System.Configuration.ConfigurationProperty("DefaultDomain",
            IsRequired = false)]
        public StringProp DefaultDomain
        {
            get { return (StringProp)this["DefaultDomain"]; }
        }

        [System.Configuration.ConfigurationProperty("LDAPContainer",
            IsRequired = false)]
        public LDAPContainerProp LDAPContainer
        {
            get { return (LDAPContainerProp)this["LDAPContainer"]; }
        }
    }

    /// <summary>
    /// Interface settings. The first seventeen elements, through EnableLinkToFile, are required,
    /// and those from StyleThemeName onward are optional.
    /// </summary>
    public class UISect : ConfigElementDeepCopy
    {
        /// <summary>
        /// The Logo flag inside this element and ShowLogoHeader below are separate settings;
        /// ToolbarInfo reports only the flag.
        /// </summary>
        [System.Configuration.ConfigurationProperty("ToolbarButtons",
            IsRequired = true)]
        public ToolbarButtonsProp ToolbarButtons
        {
            get { return (ToolbarButtonsProp)this["ToolbarButtons"]; }
        }

        [System.Configuration.ConfigurationProperty("DefaultLanguage",
            IsRequired = true)]
        public DefaultLanguageProp DefaultLanguage
        {
            get { return (DefaultLanguageProp)this["DefaultLanguage"]; }
        }

        /// <summary>
        /// HideTree and TreeView are independent required elements, and nothing in this class links
        /// their values.
        /// </summary>
        [System.Configuration.ConfigurationProperty("HideTree",
            IsRequired = true)]
        public BoolDefaultFalseProp HideTree
        {
            get { return (BoolDefaultFalseProp)this["HideTree"]; }
        }

        [System.Configuration.ConfigurationProperty("TreeView",
            IsRequired = true)]
        public TreeViewProp TreeView
        {
            get { return (TreeViewProp)this["TreeView"]; }
        }

        [System.Configuration.ConfigurationProperty("AutoOpenFirstFolder",
            IsRequired = true)]
        public BoolDefaultTrueProp AutoOpenFirstFolder
        {
            get { return (BoolDefaultTrueProp)this["AutoOpenFirstFolder"]; }
        }

        [System.Configuration.ConfigurationProperty("IsEmbeddedtoIFRAME",
            IsRequired = true)]
        public BoolDefaultFalseProp IsEmbeddedtoIFRAME
        {
            get { return (BoolDefaultFalseProp)this["IsEmbeddedtoIFRAME"]; }
        }

        [System.Configuration.ConfigurationProperty("AvailableDetailsTitles",
            IsRequired = true)]
        public AvailableMetaDataTitlesProp AvailableDetailsTitles
        {
            get { return (AvailableMetaDataTitlesProp)this["AvailableDetailsTitles"]; }
        }

        [System.Configuration.ConfigurationProperty("DetailsFields",
            IsRequired = true)]
        public DetailsFieldsProp DetailsFields
        {
            get { return (DetailsFieldsProp)this["DetailsFields"]; }
        }

        /// <summary>
        /// The name-to-flag map from this element also backs the column and width view exposed by
        /// its Value.
        /// </summary>
        [System.Configuration.ConfigurationProperty("DisplayedDefaultColumnsInList",
            IsRequired = true)]
        public DisplayedDefaultColumnsInListProp DisplayedDefaultColumnsInList
        {
            get { return (DisplayedDefaultColumnsInListProp)this["DisplayedDefaultColumnsInList"]; }
        }

        [System.Configuration.ConfigurationProperty("ShowLogoHeader",
            IsRequired = true)]
        public BoolDefaultTrueProp ShowLogoHeader
        {
            get { return (BoolDefaultTrueProp)this["ShowLogoHeader"]; }
        }

        [System.Configuration.ConfigurationProperty("ShowWelcomeWindow",
            IsRequired = true)]
        public BoolDefaultFalseProp ShowWelcomeWindow
        {
            get { return (BoolDefaultFalseProp)this["ShowWelcomeWindow"]; }
        }

        [System.Configuration.ConfigurationProperty("DoubleClickAction",
            IsRequired = true)]
        public DoubleClickActionProp DoubleClickAction
        {
            get { return (DoubleClickActionProp)this["DoubleClickAction"]; }
        }

        /// <summary>
        /// Which record types are listed here is decided entirely by the LogEventsProp text; the
        /// section adds no filtering of its own.
        /// </summary>
        [System.Configuration.ConfigurationProperty("LogEvents",
            IsRequired = true)]
        public LogEventsProp LogEvents
        {
            get { return (LogEventsProp)this["LogEvents"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableSendEmail",
           IsRequired = true)]
        public EnableSendEmailProp EnableSendEmail
        {
            get { return (EnableSendEmailProp)this["EnableSendEmail"]; }
        }

        [System.Configuration.ConfigurationProperty("ShowImagesThumbnail",
           IsRequired = true)]
        public BoolDefaultTrueProp ShowImagesThumbnail
        {
            get { return (BoolDefaultTrueProp)this["ShowImagesThumbnail"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableEditAsTextFile",
           IsRequired = true)]
        public BoolDefaultTrueProp EnableEditAsTextFile
        {
            get { return (BoolDefaultTrueProp)this["EnableEditAsTextFile"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableLinkToFile",
           IsRequired = true)]
        public BoolDefaultTrueProp EnableLinkToFile
        {
            get { return (BoolDefaultTrueProp)this["EnableLinkToFile"]; }
        }
        /// <summary>
        /// Optional from here on, including the thumbnail size limits at the end.
        /// </summary>
        [System.Configuration.ConfigurationProperty("StyleThemeName",
            IsRequired = false)]
        public StringProp StyleThemeName
        {
            get { return (StringProp)this["StyleThemeName"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableDownloadsCounting",
            IsRequired = false)]
        public EnableDownloadsCountingProp EnableDownloadsCounting
        {
            get { return (EnableDownloadsCountingProp)this["EnableDownloadsCounting"]; }
        }

        [System.Configuration.ConfigurationProperty("IconSetPath",
            IsRequired = false)]
        public IconSetPathProp IconSetPath
        {
            get { return (IconSetPathProp)this["IconSetPath"]; }
        }

        [System.Configuration.ConfigurationProperty("IconSetExt",
            IsRequired = false)]
        public IconSetExtProp IconSetExt
        {
            get { return (IconSetExtProp)this["IconSetExt"]; }
        }

        [System.Configuration.ConfigurationProperty("SearchCriterionsOfFiles",
            IsRequired = false)]
        public SearchCriterionsOfFilesProp SearchCriterionsOfFiles
        {
            get { return (SearchCriterionsOfFilesProp)this["SearchCriterionsOfFiles"]; }
        }

        [System.Configuration.ConfigurationProperty("WriteFileModificationsMetadata",
            IsRequired = false)]
        public WriteFileModificationsMetadataProps WriteFileModificationsMetadata
        {
            get { return (WriteFileModificationsMetadataProps)this["WriteFileModificationsMetadata"]; }
        }

        [System.Configuration.ConfigurationProperty("AllowFullVersionControlOnlyForAdmins",
            IsRequired = false)]
        public AllowFullVersionControlOnlyForAdminsProp AllowFullVersionControlOnlyForAdmins
        {
            get { return (AllowFullVersionControlOnlyForAdminsProp)this["AllowFullVersionControlOnlyForAdmins"]; }
        }

        [System.Configuration.ConfigurationProperty("ShowVersionsFolderForAdmins",
            IsRequired = false)]
        public ShowVersionsFolderForAdminsProps ShowVersionsFolderForAdmins
        {
            get { return (ShowVersionsFolderForAdminsProps)this["ShowVersionsFolderForAdmins"]; }
        }

        [System.Configuration.ConfigurationProperty("BulkMailSendSettings",
            IsRequired = false)]
        public BulkMailSendSettingsProps BulkMailSendSettings
        {
            get { return (BulkMailSendSettingsProps)this["BulkMailSendSettings"]; }
        }

        [System.Configuration.ConfigurationProperty("EMailFromName",
            IsRequired = false)]
        public EMailFromNameProps EMailFromName
        {
            get { return (EMailFromNameProps)this["EMailFromName"]; }
        }

        [System.Configuration.ConfigurationProperty("MaxWidthThumbnailInGrid",
            IsRequired = false)]
        public MaxWidthThumbnailInGridProp MaxWidthThumbnailInGrid
        {
            get { return (MaxWidthThumbnailInGridProp)this["MaxWidthThumbnailInGrid"]; }
        }

        [System.Configuration.ConfigurationProperty("MaxHeightThumbnailInGrid",
            IsRequired = false)]
        public MaxHeightThumbnailInGridProp MaxHeightThumbnailInGrid
        {
            get { return (MaxHeightThumbnailInGridProp)this["MaxHeightThumbnailInGrid"]; }
        }
    }

    /// <summary>
    /// Required and optional elements are interleaved here. The first ten are required, the four
    /// after them are optional, and the last one is required again.
    /// </summary>
    public class UploadDownloadSect : ConfigElementDeepCopy
    {
        [System.Configuration.ConfigurationProperty("EnableDnDUploader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableDnDUploader
        {
            get { return (BoolDefaultTrueProp)this["EnableDnDUploader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableSilverlightUploader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableSilverlightUploader
        {
            get { return (BoolDefaultTrueProp)this["EnableSilverlightUploader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableFromUrlUploader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableFromUrlUploader
        {
            get { return (BoolDefaultTrueProp)this["EnableFromUrlUploader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableDownloadToDropbox",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableDownloadToDropbox
        {
            get { return (BoolDefaultTrueProp)this["EnableDownloadToDropbox"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableFlashUploader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableFlashUploader
        {
            get { return (BoolDefaultTrueProp)this["EnableFlashUploader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableJavaUploader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableJavaUploader
        {
            get { return (BoolDefaultTrueProp)this["EnableJavaUploader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableJavaFoldersUpload",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableJavaFoldersUpload
        {
            get { return (BoolDefaultTrueProp)this["EnableJavaFoldersUpload"]; }
        }

        /// <summary>
        /// This is the only element in this section typed BoolDefaultFalseProp; all the others use
        /// BoolDefaultTrueProp.
        /// </summary>
        [System.Configuration.ConfigurationProperty("EnableJavaChunkedUpload",
            IsRequired = true)]
        public BoolDefaultFalseProp EnableJavaChunkedUpload
        {
            get { return (BoolDefaultFalseProp)this["EnableJavaChunkedUpload"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableJavaDownloader",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableJavaDownloader
        {
            get { return (BoolDefaultTrueProp)this["EnableJavaDownloader"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableDownloadToGoogle",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableDownloadToGoogle
        {
            get { return (BoolDefaultTrueProp)this["EnableDownloadToGoogle"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableDownloadToBox",
            IsRequired = false)]
        public BoolDefaultTrueProp EnableDownloadToBox
        {
            get { return (BoolDefaultTrueProp)this["EnableDownloadToBox"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableUploadFromBox",
            IsRequired = false)]
        public BoolDefaultTrueProp EnableUploadFromBox
        {
            get { return (BoolDefaultTrueProp)this["EnableUploadFromBox"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableDownloadToSkyDrive",
            IsRequired = false)]
        public BoolDefaultTrueProp EnableDownloadToSkyDrive
        {
            get { return (BoolDefaultTrueProp)this["EnableDownloadToSkyDrive"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableUploadFromSkyDrive",
            IsRequired = false)]
        public BoolDefaultTrueProp EnableUploadFromSkyDrive
        {
            get { return (BoolDefaultTrueProp)this["EnableUploadFromSkyDrive"]; }
        }

        [System.Configuration.ConfigurationProperty("EnableUploadFromGoogle",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableUploadFromGoogle
        {
            get { return (BoolDefaultTrueProp)this["EnableUploadFromGoogle"]; }
        }

    }

    /// <summary>
    /// Every element before the first Enable switch is optional, including the one boolean among
    /// them. The six Enable switches are required, and AnonymousEditingOffice at the end is
    /// optional.
    /// </summary>
    public class OfficeSect : ConfigElementDeepCopy
    {
        [System.Configuration.ConfigurationProperty("BoxClientId",
            IsRequired = false)]
        public StringProp BoxClientId
        {
            get { return (StringProp)this["BoxClientId"]; }
        }

        [System.Configuration.ConfigurationProperty("BoxClientSecret",
            IsRequired = false)]
        public StringProp BoxClientSecret
        {
            get { return (StringProp)this["BoxClientSecret"]; }
        }

        [System.Configuration.ConfigurationProperty("UseNewSkyDriveAPI",
            IsRequired = false)]
        public BoolDefaultTrueProp UseNewSkyDriveAPI
        {
            get { return (BoolDefaultTrueProp)this["UseNewSkyDriveAPI"]; }
        }

        [System.Configuration.ConfigurationProperty("SkyDocsServiceUrl",
            IsRequired = false)]
        public StringProp SkyDocsServiceUrl
        {
            get { return (StringProp)this["SkyDocsServiceUrl"]; }
        }

        [System.Configuration.ConfigurationProperty("SkyDriveWebDAVRootUrl",
            IsRequired = false)]
        public StringProp SkyDriveWebDAVRootUrl
        {
            get { return (StringProp)this["SkyDriveWebDAVRootUrl"]; }
        }

        [System.Configuration.ConfigurationProperty("OneDriveForBusinessAppClientID",
            IsRequired = false)]
        public StringProp OneDriveForBusinessAppClientID
        {
            get { return (StringProp)this["OneDriveForBusinessAppClientID"]; }
        }

        [System.Configuration.ConfigurationProperty("OneDriveForBusinessAppKey",
            IsRequired = false)]
        public StringProp OneDriveForBusinessAppKey
        {
            get { return (StringProp)this["OneDriveForBusinessAppKey"]; }
        }

        [System.Configuration.ConfigurationProperty("OneDriveForBusinessRootUrl",
            IsRequired = false)]
        public StringProp OneDriveForBusinessRootUrl
        {
            get { return (StringProp)this["OneDriveForBusinessRootUrl"]; }
        }

        [System.Configuration.ConfigurationProperty("OneDriveForBusinessOAuth2Endpoint",
            IsRequired = false)]
        public OneDriveForBusinessOAuth2EndpointProp OneDriveForBusinessOAuth2Endpoint
        {
            get { return (OneDriveForBusinessOAuth2EndpointProp)this["OneDriveForBusinessOAuth2Endpoint"]; }
        }

        [System.Configuration.ConfigurationProperty("GoogleAPIKey",
            IsRequired = false)]
        public StringProp GoogleAPIKey
        {
            get { return (StringProp)this["GoogleAPIKey"]; }
        }

        [System.Configuration.ConfigurationProperty("GoogleURLShortenerUrl",
            IsRequired = false)]
        public StringProp GoogleURLShortenerUrl
        {
            get { return (StringProp)this["GoogleURLShortenerUrl"]; }
        }

        /// <summary>
        /// The four switches from here use BoolDefaultTrueProp, while the last two switches below
        /// use BoolDefaultFalseProp.
        /// </summary>
        [System.Configuration.ConfigurationProperty("EnableGoogleDocumentsViewer",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableGoogleDocumentsViewer
        {
            get { return (BoolDefaultTrueProp)this["EnableGoogleDocumentsViewer"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableZohoDocumentsViewer",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableZohoDocumentsViewer
        {
            get { return (BoolDefaultTrueProp)this["EnableZohoDocumentsViewer"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableZohoDocumentsEditor",
            IsRequired = true)]
        public BoolDefaultTrueProp EnableZohoDocumentsEditor
        {
            get { return (BoolDefaultTrueProp)this["EnableZohoDocumentsEditor"]; }
        }
        [System.Configuration.ConfigurationProperty("EnablePixlrEditor",
            IsRequired = true)]
        public BoolDefaultTrueProp EnablePixlrEditor
        {
            get { return (BoolDefaultTrueProp)this["EnablePixlrEditor"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableMSOfficeEdit",
            IsRequired = true)]
        public BoolDefaultFalseProp EnableMSOfficeEdit
        {
            get { return (BoolDefaultFalseProp)this["EnableMSOfficeEdit"]; }
        }
        [System.Configuration.ConfigurationProperty("EnableOpenOfficeEdit",
            IsRequired = true)]
        public BoolDefaultFalseProp EnableOpenOfficeEdit
        {
            get { return (BoolDefaultFalseProp)this["EnableOpenOfficeEdit"]; }
        }

        [System.Configuration.ConfigurationProperty("AnonymousEditingOffice",
            IsRequired = false)]
        public AnonymousEditingOfficeProp AnonymousEditingOffice
        {
            get { return (AnonymousEditingOfficeProp)this["AnonymousEditingOffice"]; }
        }
    }


    /// <summary>
    /// Holds a single required switch. The section itself is also declared required in the settings
    /// class, so both the section and this element must appear in web.config.
    /// </summary>
    public class WebFoldersSect : ConfigElementDeepCopy
    {
        [System.Configuration.ConfigurationProperty("EnableWebFoldersLinks",
            IsRequired = true)]
        public BoolDefaultFalseProp EnableWebFoldersLinks
        {
            get { return (BoolDefaultFalseProp)this["EnableWebFoldersLinks"]; }
        }
    }
}
