/*
 * Builds one process-wide settings object: the private constructor fills each setting of the
 * Configuation base from configuration keys, through typed Read* calls and several Get* helpers.
 * Later assignments use values set above them, so the constructor's order matters:
 * IsAnonymousWebDAV4EditInOffice, ShowMetaDataInGrid and IsHideFileWithAttributes are computed
 * from earlier settings. Code that copies these settings, such as UserConfiguration, takes the
 * public read lock so it sees one consistent set.
 */
namespace HttpCommander
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Threading;
   using System.Web.Configuration;

   public class DefaultConfiguation : Configuation
   {
      /// <summary>
      /// Created during type initialization, so the constructor and all of its configuration
      /// reading run once per application domain, no later than the first access to Instance.
      /// </summary>
      private static readonly DefaultConfiguation instance = new DefaultConfiguation();
      /// <summary>
      /// Guards the settings while they are copied; UserConfiguration holds its read lock for its
      /// whole reflection loop. Recursion is allowed, so a thread that already holds the lock can
      /// enter it again.
      /// </summary>
      public readonly ReaderWriterLockSlim syncRoot = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

      public static DefaultConfiguation Instance
      {
         get { return instance; }
      }

      /// <summary>
      /// Private so that Instance is the only way to reach the defaults.
      /// </summary>
      private DefaultConfiguation()
      {
         this.passwordblockInterval = ReadInt("passwordblockInterval", 180);
         this.passwordMaxNumberAttempts = ReadInt("passwordMaxNumberAttempts", 5);
         this.LogCollectionMaxSize = ReadInt("LogCollectionMaxSize", 1000);
         this.LogSaveInterval = ReadInt("LogSaveInterval", 600);
         this.ErrorsMaxCount = ReadInt("ErrorsMaxCount", 100);
         this.Version = ReadString("version", "");
         this.BaseDomain = ReadString("baseDomain", "");
         this.HashUserPasswords = ReadBool("hashPasswords", false);
         this.LogEvents = ReadStringList("logEvents", new List<string>());

         // Set early because IsAnonymousWebDAV4EditInOffice, further down, is computed from it.
         this.AuthMode = GetAuthMode();

         List<string> admGroups;

         // One call gives two results: the administrator names are returned, and the administrator
         // groups come back through the out parameter, which is then stored in AdminGroups.
         this.Administrators = GetAdminUsersAndGroups(out admGroups);
         this.AdminGroups = admGroups;

         this.DefaultGroups = ReadStringList("defaultGroups", new List<string>());

         this.EnableAnonymRegister = ReadBool("enableAnonymRegister", false);
         this.EnablePasswordRecovery = ReadBool("enablePasswordRecovery", false);
         this.EnableChangeEmail = ReadBool("enableChangeEmail", true);
         this.EnableGoogleDocumentsViewer = ReadBool("enableGoogleDocumentsViewer", false);

         this.RelativePath = ReadString("relativePath", String.Empty);

         this.DefaultLanguage = ReadString("defaultLanguage", "English");

         this.DataFolderPath = GetDataFolderPath();
         this.HideTree = ReadBool("hideTree", false);
         this.TreeView = ReadInt("treeView", 2);
         this.CreateRootFoldersIfNotExists = ReadBool("createRootFoldersIfNotExists", false);
         this.WindowsUsersWithFormAuth = ReadBool("windowsUsersWithFormAuth", false);
         this.EnableChunkedUpload = ReadBool("enableJavaChunkedUpload", false);
         this.EnableSilverlightUploader = ReadBool("enableSilverlightUploader", false);
         this.EnableFlashUploader = ReadBool("enableFlashUploader", false);
         this.EnableJavaUploader = ReadBool("enableJavaUploader", false);
         this.EnableJavaDownloader = ReadBool("enableJavaDownloader", false);
         this.ZipUnzipDefaultCodePage = ReadInt("ZipUnzipDefaultCodePage", 850);
         this.EnableJavaFoldersUpload = ReadBool("enableJavaFoldersUpload", false);
         this.EnableChangePassword = ReadBool("enableChangePassword", false);
         this.AutoOpenFirstFolder = ReadBool("autoOpenFirstFolder", false);
         this.ResumableDownload = ReadBool("resumableDownload", false);
         this.ShowDiagnosticsASPXOnlyForAdmins = ReadBool("showDiagnosticsASPXOnlyForAdmins", false);
         this.IsEmbeddedtoIFRAME = ReadBool("isEmbeddedtoIFRAME", false);

         this.EnableZohoDocumentsViewer = ReadBool("enableZohoDocumentsViewer", false);
         this.LicenseKey = ReadString("licenseKey", String.Empty);
         this.AnonymousEditingOffice = ReadBool("anonymousEditingOffice", false);
         this.UseSSLForMSOffice = ReadBool("useSSLForMSOffice", false);
         this.ShowFixBasicAuthAlert = ReadBool("showFixBasicAuthAlert", false);
         this.UseUniversalWayToReadGroups = ReadBool("useUniversalWayToReadGroups", false);
         this.ToolbarInfo = GetToolbarInfo();

         this.EnableZohoDocumentsEditor = ReadBool("enableZohoDocumentsEditor", false);
         this.ZohoEditorAPIKey = ReadString("zohoEditorAPIKey", String.Empty);
         this.ZohoEditorSecretKey = ReadString("zohoEditorSecretKey", String.Empty);
         this.ZohoViewerServiceUrl = ReadString("zohoViewerServiceUrl", @"https://viewer.zoho.com/api/urlview.do");
         this.ZohoWriterServiceUrl = ReadString("zohoWriterServiceUrl", @"https://export.writer.zoho.com/remotedoc.im");
         this.ZohoSheetServiceUrl = ReadString("zohoSheetServiceUrl", @"https://sheet.zoho.com/remotedoc.im");
         this.ZohoShowServiceUrl = ReadString("zohoShowServiceUrl", @"https://show.zoho.com/remotedoc.im");
         this.ZohoViewerAdditionalFormats = ReadStringList("zohoViewerAdditionalFormats", new List<string>());
         this.ZohoWriterAdditionalFormats = ReadStringList("zohoWriterAdditionalFormats", new List<string>());
         this.ZohoSheetAdditionalFormats = ReadStringList("zohoSheetAdditionalFormats", new List<string>());
         this.ZohoShowAdditionalFormats = ReadStringList("zohoShowAdditionalFormats", new List<string>());
         this.ZohoWriterAdditionalLangs = ReadStringList("zohoWriterAdditionalLangs", new List<string>());
         this.ZohoSheetAdditionalLangs = ReadStringList("zohoSheetAdditionalLangs", new List<string>());
         this.ZohoShowAdditionalLangs = ReadStringList("zohoShowAdditionalLangs", new List<string>());
         this.ZohoEditingMode = GetZohoEditingMode();

         this.EnableDownloadToGoogle = ReadBool("enableDownloadToGoogle", false);
         this.EnableUploadFromGoogle = ReadBool("enableUploadFromGoogle", false);
         this.EnableWebFoldersLinks = ReadBool("enableWebFoldersLinks", false);
         this.EnableMSOfficeEdit = ReadBool("enableMSOfficeEdit", false);
         this.EnableOpenOfficeEdit = ReadBool("enableOpenOfficeEdit", false);
         this.EnablePixlrEditor = ReadBool("enablePixlrEditor", false);

         // These must stay above ShowMetaDataInGrid and IsHideFileWithAttributes, which are
         // computed from MetaDataTitlesInGrid and HideFilesWithAttributes further down.
         this.MetaDataFields = GetMetaDataFields();
         this.HideFilesWithAttributes = GetHideFilesWithAttributes();

         this.AvailableMetaDataTitles = GetAvailableMetaDataTitles();

         this.DisplayedDefaultColumnsInList = GetDisplayedDefaultColumnsInList();
         this.AvaliableColumnsInList = GetAvaliableColumnsInList();
         this.MetaDataTitlesInGrid = GetMetaDataTitlesInGrid();

         // True when the site uses Forms authentication or anonymousEditingOffice is set. For
         // example, Windows authentication with the flag off gives false.
         this.IsAnonymousWebDAV4EditInOffice = (this.AuthMode == AuthenticationMode.Forms ||
                                                this.AnonymousEditingOffice);

         IdentifierWebDav = ReadString("IdentifierWebDav", "hcwebdav");
         // The realm is fixed here and, unlike IdentifierWebDav, is not read from configuration.
         DigestRealm = "HttpCommander";

         this.UploadersInfo = this.GetUploadersInfo();

         // True when at least one metadata title is configured for the grid; an empty list gives
         // false.
         this.ShowMetaDataInGrid = this.MetaDataTitlesInGrid.Count > 0;

         // False only when the attribute mask equals exactly FileAttributes.Device. Any other
         // mask, including 0 or Hidden|System, gives true.
         this.IsHideFileWithAttributes = !(this.HideFilesWithAttributes == FileAttributes.Device);

         this.ShowLogoHeader = ReadBool("showLogoHeader", true);
         this.EnableFromUrlUploader = ReadBool("enableFromUrlUploader", false);

         this.EnableDownloadToDropbox = ReadBool("enableDownloadToDropbox", false);
         this.DropboxConsumerKey = ReadString("dropboxConsumerKey", "YOUR_DROPBOX_CONSUMER_KEY");
         this.DropboxConsumerSecret = ReadString("dropboxConsumerSecret", "YOUR_DROPBOX_CONSUMER_SECRET");
         this.DropboxAPIVersionNumber = ReadInt("dropboxAPIVersionNumber", 0);
         // Negative numbers are clamped to 0 and others pass unchanged, so -3 becomes 0 and 1
         // stays 1.
         if (this.DropboxAPIVersionNumber < 0)
            this.DropboxAPIVersionNumber = 0;
         this.DropboxAPIBaseUrl = ReadString("dropboxAPIBaseUrl", "https://www.dropbox.com/").TrimEnd(new char[] { '/', ' ' }) + "/";
         // Same trailing-slash normalization as the base URL above.
         this.DropboxAPIContentUrl = ReadString("dropboxAPIContentUrl", "https://api-content.dropbox.com/").TrimEnd(new char[] { '/', ' ' }) + "/";
         this.GoogleDocsMetadataUrl = ReadString("googleDocsMetadataUrl", "https://docs.google.com/feeds/metadata/default");
         this.GoogleDriveApiUrl = ReadString("googleDriveApiUrl", "https://www.googleapis.com/drive/v2/files");
         this.GoogleDriveUploadUrl = ReadString("googleDriveUploadUrl", "https://www.googleapis.com/upload/drive/v2/files?uploadType=resumable");

         this.DoubleClickAction = GetDoubleClickAction();
         this.ShowWelcomeWindow = ReadBool("showWelcomeWindow", false);
         // Clamped into the range 0 to 2: -1 becomes 0, 5 becomes 2, and 0, 1 or 2 are kept.
         this.EnableSendEmail = ReadInt("enableSendEmail", 2);
         if (this.EnableSendEmail < 0)
            this.EnableSendEmail = 0;
         else if (this.EnableSendEmail > 2)
            this.EnableSendEmail = 2;

         this.EnableEditAsTextFile = ReadBool("enableEditAsTextFile", true);
         this.EnableLinkToFile = ReadBool("enableLinkToFile", true);
         this.EnableDnDUploader = ReadBool("enableDnDUploader", true);

         this.EnableADUsersGroupsEdit = ReadBool("enableADUsersGroupsEdit", false);

         this.ShowImagesThumbnail = ReadBool("showImagesThumbnail", true);
         this.IsDemoMode = ReadBool("isDemoMode", false);
         this.DefaultGridView = GetDefaultGridView();
         this.ThumbnailsTempFolder = GetThumbnailsTempFolder();
         this.EnableThumbnailViewImagesLoading = ReadBool("enableThumbnailViewImagesLoading", true);
         this.Send401AtNonIEWinAuthLogout = ReadBool("send401AtNonIEWinAuthLogout", false);
         this.SilverlightUploaderTempFolder = GetSilverlightUploaderTempFolder();

         // AllowedFoldersPaths comes from a helper, while ListAllowedFoldersPaths is a separate
         // integer read from its own key right after it.
         this.AllowedFoldersPaths = GetAllowedFoldersPaths();
         this.ListAllowedFoldersPaths = ReadInt("listAllowedFoldersPaths", 0);         
      }
   }
}
