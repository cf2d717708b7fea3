/*
 * Holds the application's flat settings as public properties and reads their raw values from
 * appSettings. The protected Read* helpers each fetch one key and fall back to a default when the
 * key is absent or does not parse. The Get* helpers build a property's value from one or more keys
 * and pass structured formats to cfg converters. Some helpers read other properties, so those must
 * be set first: GetAuthMode needs Version, and GetUploadersInfo needs AuthMode and the uploader
 * flags. The section properties look up HCSettings.Instance on every access and store nothing
 * here.
 */
namespace HttpCommander
{
   using System;
   using System.Collections.Generic;
   using System.Configuration;
   using System.IO;
   using System.Linq;
   using System.Web.Configuration;
   using System.Web.Hosting;

   /// <summary>
   /// Flat settings read from the appSettings of web.config (see DefaultConfiguation), together with the sections of
   /// the HttpCommanderSettings configuration section (HCSettings.Instance) under their names.
   /// </summary>
   public abstract class Configuation
   {
      public int passwordblockInterval;
      public int passwordMaxNumberAttempts;

      public int LogCollectionMaxSize { get; set; }
      public int LogSaveInterval { get; set; }
      public int ErrorsMaxCount { get; set; }
      public string Version { get; set; }
      public string BaseDomain { get; set; }
      public bool HashUserPasswords { get; set; }
      public List<string> LogEvents { get; set; }
      public AuthenticationMode AuthMode { get; set; }
      public List<string> Administrators { get; set; }
      public List<string> AdminGroups { get; set; }
      public List<string> DefaultGroups { get; set; }
      public bool EnableAnonymRegister { get; set; }
      public bool EnablePasswordRecovery { get; set; }
      public bool EnableChangeEmail { get; set; }
      public bool EnableGoogleDocumentsViewer { get; set; }
      public string RelativePath { get; set; }
      public string DefaultLanguage { get; set; }
      public string DataFolderPath { get; set; }
      public bool HideTree { get; set; }
      public int TreeView { get; set; }
      public bool CreateRootFoldersIfNotExists { get; set; }
      public bool WindowsUsersWithFormAuth { get; set; }
      public bool EnableChunkedUpload { get; set; }
      public bool EnableSilverlightUploader { get; set; }
      public bool EnableFlashUploader { get; set; }
      public bool EnableJavaUploader { get; set; }
      public bool EnableJavaDownloader { get; set; }
      public int ZipUnzipDefaultCodePage { get; set; }
      public bool EnableJavaFoldersUpload { get; set; }
      public bool EnableChangePassword { get; set; }
      public bool AutoOpenFirstFolder { get; set; }
      public bool ResumableDownload { get; set; }
      public bool ShowDiagnosticsASPXOnlyForAdmins { get; set; }
      public bool IsEmbeddedtoIFRAME { get; set; }
      public bool EnableZohoDocumentsViewer { get; set; }
      public string LicenseKey { get; set; }
      public bool AnonymousEditingOffice { get; set; }
      public bool UseSSLForMSOffice { get; set; }
      public bool ShowFixBasicAuthAlert { get; set; }
      public bool UseUniversalWayToReadGroups { get; set; }
      public string ToolbarInfo { get; set; }
      public bool EnableZohoDocumentsEditor { get; set; }
      public string ZohoEditorAPIKey { get; set; }
      public string ZohoEditorSecretKey { get; set; }
      public string ZohoViewerServiceUrl { get; set; }
      public string ZohoWriterServiceUrl { get; set; }
      public string ZohoSheetServiceUrl { get; set; }
      public string ZohoShowServiceUrl { get; set; }
      public List<string> ZohoViewerAdditionalFormats { get; set; }
      public List<string> ZohoWriterAdditionalFormats { get; set; }
      public List<string> ZohoSheetAdditionalFormats { get; set; }
      public List<string> ZohoShowAdditionalFormats { get; set; }
      public List<string> ZohoWriterAdditionalLangs { get; set; }
      public List<string> ZohoSheetAdditionalLangs { get; set; }
      public List<string> ZohoShowAdditionalLangs { get; set; }
      public string ZohoEditingMode { get; set; }
      public bool EnableDownloadToGoogle { get; set; }
      public bool EnableUploadFromGoogle { get; set; }
      public bool EnableWebFoldersLinks { get; set; }
      public bool EnableMSOfficeEdit { get; set; }
      public bool EnableOpenOfficeEdit { get; set; }
      public bool EnablePixlrEditor { get; set; }
      public List<MetaDataField> MetaDataFields { get; set; }
      public FileAttributes HideFilesWithAttributes { get; set; }
      public List<string> AvailableMetaDataTitles { get; set; }
      public Dictionary<string, bool> DisplayedDefaultColumnsInList { get; set; }
      public Dictionary<string, bool> AvaliableColumnsInList { get; set; }
      public List<string> MetaDataTitlesInGrid { get; set; }
      public bool IsAnonymousWebDAV4EditInOffice { get; set; }
      public string IdentifierWebDav { get; set; }
      public string DigestRealm { get; set; }
      public string UploadersInfo { get; set; }
      public bool ShowMetaDataInGrid { get; set; }
      public bool IsHideFileWithAttributes { get; set; }
      public bool ShowLogoHeader { get; set; }
      public bool EnableFromUrlUploader { get; set; }
      public bool EnableDownloadToDropbox { get; set; }
      public string DropboxConsumerKey { get; set; }
      public string DropboxConsumerSecret { get; set; }
      public int DropboxAPIVersionNumber { get; set; }
      public string DropboxAPIBaseUrl { get; set; }
      public string DropboxAPIContentUrl { get; set; }
      public string GoogleDocsMetadataUrl { get; set; }
      public string GoogleDriveApiUrl { get; set; }
      public string GoogleDriveUploadUrl { get; set; }
      public DoubleClickActions DoubleClickAction { get; set; }
      public bool ShowWelcomeWindow { get; set; }
      public int EnableSendEmail { get; set; }
      public bool EnableEditAsTextFile { get; set; }
      public bool EnableLinkToFile { get; set; }
      public bool EnableDnDUploader { get; set; }
      public bool EnableADUsersGroupsEdit { get; set; }
      public bool ShowImagesThumbnail { get; set; }
      public bool IsDemoMode { get; set; }
      public GridViewModes DefaultGridView { get; set; }
      public string ThumbnailsTempFolder { get; set; }
      public bool EnableThumbnailViewImagesLoading { get; set; }
      public bool Send401AtNonIEWinAuthLogout { get; set; }
      public string SilverlightUploaderTempFolder { get; set; }
      public List<string> AllowedFoldersPaths { get; set; }
      public int ListAllowedFoldersPaths { get; set; }

      #region Sections of HCSettings.Instance

      /// <summary>
      /// Each getter goes to HCSettings.Instance on every call, so this object caches nothing and
      /// always reflects the current instance.
      /// </summary>
      public cfg.MainSect Main { get { return HCSettings.Instance.Main; } }
      public cfg.UISect UI { get { return HCSettings.Instance.UI; } }
      public cfg.RuntimeSect Runtime { get { return HCSettings.Instance.Runtime; } }
      public cfg.OfficeSect Office { get { return HCSettings.Instance.Office; } }
      public cfg.UploadDownloadSect UploadDownload { get { return HCSettings.Instance.UploadDownload; } }
      public cfg.ActiveDirectorySect ActiveDirectory { get { return HCSettings.Instance.ActiveDirectory; } }
      public cfg.ShibbolethSect Shibboleth { get { return HCSettings.Instance.Shibboleth; } }
      public cfg.GPOLDrivesSect GPOLDrives { get { return HCSettings.Instance.GPOLDrives; } }

      /// <summary>
      /// The argument is not used: any Configuation converts to the single HCSettings.Instance.
      /// </summary>
      public static implicit operator HttpCommanderSettings(Configuation settings)
      {
         return HCSettings.Instance;
      }

      #endregion

      #region Readers of appSettings

      protected static string ReadString(string key, string defaultValue)
      {
         // Only a missing key gives the default; a key that is present with an empty value returns
         // an empty string.
         string value = WebConfigurationManager.AppSettings[key];
         return value ?? defaultValue;
      }

      protected static bool ReadBool(string key, bool defaultValue)
      {
         bool value;
         // bool.TryParse accepts only "true" or "false", in any letter case, so values such as "1"
         // or "yes" fall back to the default.
         return bool.TryParse(ReadString(key, null), out value) ? value : defaultValue;
      }

      protected static int ReadInt(string key, int defaultValue)
      {
         int value;
         // Values that are not integers, or that overflow Int32, give the default; for example,
         // "10s" or "3000000000".
         return int.TryParse(ReadString(key, null), out value) ? value : defaultValue;
      }

      protected static List<string> ReadStringList(string key, List<string> defaultValue)
      {
         string value = ReadString(key, null);
         // Only a missing key returns defaultValue, and it returns that same list object, so a
         // caller that changes the result also changes the list it passed.
         if (value == null)
            return defaultValue;
         // A present value, even an empty one, goes through the converter.
         return (List<string>)new cfg.WhiteSpaceTrimCommaDelimitedStringCollectionConverter().ConvertFrom(value);
      }

      #endregion

      protected AuthenticationMode GetAuthMode()
      {
         // Version must be set before this runs. Any version starting with "ad", in any letter
         // case, selects Windows authentication; every other value selects Forms.
         return Version.StartsWith("ad", StringComparison.OrdinalIgnoreCase) ? AuthenticationMode.Windows : AuthenticationMode.Forms;
      }

      /// <summary>Administrators are user names; the names with the prefix "group:" are groups.</summary>
      protected List<string> GetAdminUsersAndGroups(out List<string> groups)
      {
         List<string> all = ReadStringList("administrators", new List<string> { "Administrator", "Admin", "group:Administrators" });
         // "group:" has six characters, so Substring(6) strips it. With the default list, the
         // users are Administrator and Admin and groups holds only Administrators; "GROUP:Sales"
         // also yields Sales, because the prefix check ignores case.
         groups = all.Where(n => n.StartsWith("group:", StringComparison.OrdinalIgnoreCase)).Select(n => n.Substring(6)).ToList();
         return all.Where(n => !n.StartsWith("group:", StringComparison.OrdinalIgnoreCase)).ToList();
      }

      protected string GetDataFolderPath()
      {
         string path = ReadString("dataFolderPath", "~/Data");
         // Only app-relative paths starting with "~", such as the default "~/Data", are mapped to
         // a physical path; any other value is used as written.
         return path.StartsWith("~") ? HostingEnvironment.MapPath(path) : path;
      }

      protected string GetToolbarInfo()
      {
         // The default button list applies only when the toolbarButtons key is missing; the kept
         // value is whatever cfg.ToolbarButtonsProp reports as ToolbarInfo.
         return new cfg.ToolbarButtonsProp { Value = ReadString("toolbarButtons", "folders,refresh,search,filemenu,upload,administration,settings,help,logout") }.ToolbarInfo;
      }

      /// <summary>The "mode" of the Zoho editor: view, normaledit, collabview or collabedit.</summary>
      protected string GetZohoEditingMode()
      {
         ZohoEditModes mode;
         // A missing or unknown mode becomes NormalEdit, and the enum name is lower-cased, so that
         // case yields "normaledit".
         return (Enum.TryParse(ReadString("zohoEditingMode", null), true, out mode) ? mode : ZohoEditModes.NormalEdit).ToString().ToLower();
      }

      protected List<MetaDataField> GetMetaDataFields()
      {
         // A missing key passes an empty string, not null, to the converter.
         return (List<MetaDataField>)new cfg.DetailsFieldsConverter().ConvertFrom(ReadString("metaDataFields", ""));
      }

      /// <summary>FileAttributes.Device stands for "hide nothing".</summary>
      protected FileAttributes GetHideFilesWithAttributes()
      {
         var value = (FileAttributes)new cfg.BitFieldEnumListConverter<FileAttributes>().ConvertFrom(ReadString("hideFilesWithAttributes", "Hidden,System"));
         // The method never returns 0, because a zero result is replaced by Device; the default
         // Hidden,System applies only when the key is missing.
         return value == 0 ? FileAttributes.Device : value;
      }

      protected List<string> GetAvailableMetaDataTitles()
      {
         return ReadStringList("availableMetaDataTitles", new List<string> { "Comment", "Description" });
      }

      protected Dictionary<string, bool> GetDisplayedDefaultColumnsInList()
      {
         // The default uses comma-separated name:flag pairs, with size, type and date modified
         // shown.
         return (Dictionary<string, bool>)new cfg.DisplayedDefaultColumnsInListConverter().ConvertFrom(
            ReadString("displayedDefaultColumnsInList", "size:true,type:true,datemodified:true,datecreated:false,dateaccessed:false"));
      }

      /// <summary>The columns whose data the grid sends: the listed grid columns and the metadata titles shown in the grid.</summary>
      protected Dictionary<string, bool> GetAvaliableColumnsInList()
      {
         // When the key is missing, every registered title counts as available. Example:
         // registered titles size and type, this setting "size" and metaDataTitlesInGrid "Comment"
         // give size true, type false and Comment true.
         List<string> available = ReadStringList("avaliableColumnsInList", HttpCommanderSettings._registeredGridColumnTitles);
         var result = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
         // Every registered title gets an entry, true or false, so lookups for them never miss;
         // the keys ignore case.
         foreach (string title in HttpCommanderSettings._registeredGridColumnTitles)
            result[title] = available.Contains(title, StringComparer.InvariantCultureIgnoreCase);
         // Metadata titles are set last and always as true, so they override a registered title of
         // the same name in any letter case and add titles that are not registered.
         foreach (string title in GetMetaDataTitlesInGrid())
            result[title] = true;
         return result;
      }

      protected List<string> GetMetaDataTitlesInGrid()
      {
         // A new empty list is returned on each call when the key is missing.
         return ReadStringList("metaDataTitlesInGrid", new List<string>());
      }

      protected string GetUploadersInfo()
      {
         // Flash is reported only under Forms authentication, so AuthMode must be set first. The
         // doubled braces are literal braces, giving output such as "{ java: true, flash: false,
         // silverlight: true }".
         return String.Format("{{ java: {0}, flash: {1}, silverlight: {2} }}", EnableJavaUploader.ToString().ToLower(),
            (AuthMode == AuthenticationMode.Forms && EnableFlashUploader).ToString().ToLower(), EnableSilverlightUploader.ToString().ToLower());
      }

      protected DoubleClickActions GetDoubleClickAction()
      {
         DoubleClickActions action;
         // Missing or unparsable values give Showmenu; the parse ignores case.
         return Enum.TryParse(ReadString("doubleClickAction", null), true, out action) ? action : DoubleClickActions.Showmenu;
      }

      protected GridViewModes GetDefaultGridView()
      {
         GridViewModes mode;
         // Follows the same rule, with Detailed as the fallback view.
         return Enum.TryParse(ReadString("defaultGridView", null), true, out mode) ? mode : GridViewModes.Detailed;
      }

      protected string GetThumbnailsTempFolder()
      {
         // A missing key hands an empty string to cfg.VirtPathConverter.
         return (string)new cfg.VirtPathConverter().ConvertFrom(ReadString("thumbnailsTempFolder", ""));
      }

      protected string GetSilverlightUploaderTempFolder()
      {
         // Follows the same pattern as the thumbnails folder, with its own converter.
         return (string)new cfg.SilverlightUploaderTempFolderConverter().ConvertFrom(ReadString("silverlightUploaderTempFolder", ""));
      }

      protected List<string> GetAllowedFoldersPaths()
      {
         return ReadStringList("allowedFoldersPaths", new List<string>());
      }
   }
}
