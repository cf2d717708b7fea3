/*
 * Builds one JavaScript response that assigns a global htcConfig object describing the current
 * user, the application settings and the enabled features for the browser client. ProcessRequest
 * collects values from Utils, Utils.UserSettings, ZohoUtils and GoogleDocsHelper, serializes lists
 * and settings objects with Json.NET, and places all of them into one object literal with
 * string.Format. Values inside quotes in the template are written as strings, and values without
 * quotes are written as raw JSON or JavaScript literals. The session ID is worked out first,
 * because the Dropbox token lookups need it. Any exception is logged instead of being returned to
 * the client.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;
using System.Web.SessionState;


namespace HttpCommander
{
	/// <summary>
	/// IRequiresSessionState makes ASP.NET load the session for this handler, so context.Session is
	/// normally available when the session ID is read.
	/// </summary>
	public class Config : IHttpHandler, IRequiresSessionState
	{


        public void ProcessRequest(HttpContext context)
        {
		    try
		    {
                // The localization JSON is inserted without quotes as the locData value, so it has
                // to be valid JSON on its own.
                string locData = Utils.LocalizationsManager.SerializeToJson();
			    // The client runs this response as a script that defines htcConfig, so the content
			    // type is JavaScript rather than JSON.
			    context.Response.ContentType = "text/javascript";
			    // Identity.Name is used as given, so an anonymous request produces an empty name
			    // here.
			    string currentUser = context.User.Identity.Name;
			    if (currentUser.Contains("\\"))
				    currentUser = currentUser.Substring(currentUser.LastIndexOf('\\') + 1);

                // This whole JSON text is lowercased later when it is placed into the template, so
                // its keys and values reach the client in lower case.
                var mimesTypes = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.PropertiesManager.GetKnownExtensions());
				bool isWinAuth = Utils.UserSettings.AuthMode == AuthenticationMode.Windows;
				// GetLicenseInfo may return null, and in that case licenseInfo is sent as an empty
				// string instead of a user count.
				LicenseInfo lic = Utils.GetLicenseInfo();

			    bool isBasicAuth = Utils.IsBasicAuth();
			    bool isSSLConnection = Utils.IsSSLConnection();

                // The serialized collections below are placed without quotes and become nested
                // arrays or objects in htcConfig.
                string dataFileds = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.MetaDataFields);
			    string metaDataTitles = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.MetaDataTitlesInGrid);
			    string availableMetaDataTitles = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.AvailableMetaDataTitles);

			    string zohoFormats = Newtonsoft.Json.JsonConvert.SerializeObject(ZohoUtils.GetZohoEditorFormats());
			    string displayedDefaultColumnsInList = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.DisplayedDefaultColumnsInList);
			    string avaliableColumnsInList = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.AvaliableColumnsInList);
			    string officeTemplates = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.OfficeTemplates);

				// The session ID comes from the loaded session first, then from the
				// ASP.NET_SessionId cookie, and is empty if neither is present; it is sent to the
				// client and used as the key for the Dropbox token lookups.
				string sessionId = context.Session != null ? context.Session.SessionID : 
					(context.Request.Cookies != null && context.Request.Cookies["ASP.NET_SessionId"] != null) ? context.Request.Cookies["ASP.NET_SessionId"].Value : string.Empty;

                string allowedFoldersPaths = Newtonsoft.Json.JsonConvert.SerializeObject(Utils.UserSettings.AllowedFoldersPaths);

			    string appRootUrl = Utils.AppRootUrl;

			    // Doubled braces in the template produce literal braces, and placeholders 0
			    // through 66 must stay in the same order as the arguments that follow.
			    // bool.ToString returns "True" or "False", so booleans are lowercased to be valid
			    // JavaScript. When adding a key, append the next index and add its argument in the
			    // matching position.
			    string result = string.Format(
	            	@"htcConfig = {{ ""currentUser"": ""{0}"", ""baseDomain"": ""{1}"", ""relativePath"": ""{2}"", ""mimeTypes"": {3}, ""hideTree"": {4}, ""isAdmin"": {5}, ""winAuth"": {6}, ""locData"": {7}, ""language"": ""{8}"", ""chunkedUpload"": {9}, ""autoOpen"": {10}, ""showTrial"": {11}, ""licenseInfo"": ""{12}"", ""toolbar"": {13}, ""uploaders"": {14}, ""folderUpload"": {15}, ""javaDownload"": {16}, ""changePassword"": {17}, ""enableGoogleDocumentsViewer"": {18}, ""appRootUrl"": ""{19}"", ""isEmbeddedtoIFRAME"": {20}, ""enableZohoDocumentsViewer"": {21}, ""identifierWebDav"": ""{22}"", ""useSSLForMSOffice"": {23}, ""showFixBasicAuthAlert"": {24}, ""isBasicAuth"": {25}, ""isSSLConnection"": {26}, ""showMetaDataInList"": {27}, ""metaDataTitles"": {28}, ""availableMDTitles"": {29}, ""isEditingMetadataTitles"": {30}, ""enableZohoDocumentsEditor"": {31}, ""zohoSupportedEditTypes"": {32}, ""metaDataFields"" : {33}, ""googleToken"" : ""{34}"", ""googleExportFormats"" : {35}, ""displayedDefaultColumnsInList"" : {36}, ""anonymousEditingOffice"" : {37}, ""enableDownloadToGoogle"" : {38}, ""enableUploadFromGoogle"" : {39}, ""enableWebFoldersLinks"" : {40}, ""officeTemplates"" : {41}, ""enableMSOfficeEdit"" : {42}, ""enableOpenOfficeEdit"" : {43}, ""logs"": {44}, ""enablePixlrEditor"" : {45}, ""avaliableColumnsInList"" : {46}, ""showLogoHeader"" : {47}, ""version"" : ""{48}"", ""TreeView"" : {49}, ""enableFromUrlUploader"" : {50}, ""enableDownloadToDropbox"" : {51}, ""dropboxToken"" : ""{52}"", ""dropboxTokenSecret"" : ""{53}"", ""doubleClickAction"" : ""{54}"", ""showWelcomeWindow"" : {55}, ""enableSendEmail"" : {56}, ""sessionId"" : ""{57}"", ""enableEditAsTextFile"" : {58}, ""enableLinkToFile"" : {59}, ""enableDnDUploader"" : {60}, ""enableADUsersGroupsEdit"" : {61}, ""showImagesThumbnail"" : {62}, ""defaultGridView"" : ""{63}"", ""enableThumbnailViewImagesLoading"" : {64}, ""allowedFoldersPaths"" : {65}, ""listAllowedFoldersPaths"" : {66} }}",
	            		currentUser,
	            		Utils.UserSettings.BaseDomain,
	            		Utils.UserSettings.RelativePath,
	            		mimesTypes.ToLower(),
	            		Utils.UserSettings.HideTree.ToString().ToLower(),
	            		Utils.IsAdministrator.ToString().ToLower(),
	            		isWinAuth.ToString().ToLower(),
	            		locData,
	            		Utils.CurrentLanguage,
	            		Utils.UserSettings.EnableChunkedUpload.ToString().ToLower(),
	            		Utils.UserSettings.AutoOpenFirstFolder.ToString().ToLower(),
	            		Utils.NeedTrialMessage().ToString().ToLower(),
	            		lic != null ? lic.UserCount.ToString() : string.Empty,
	            		Utils.UserSettings.ToolbarInfo,
	            		Utils.UserSettings.UploadersInfo,
	            		Utils.UserSettings.EnableJavaFoldersUpload.ToString().ToLower(),
	            		Utils.UserSettings.EnableJavaDownloader.ToString().ToLower(),
	            		Utils.UserSettings.EnableChangePassword.ToString().ToLower(),
	            		Utils.UserSettings.EnableGoogleDocumentsViewer.ToString().ToLower(),
                        appRootUrl,
            			Utils.UserSettings.IsEmbeddedtoIFRAME.ToString().ToLower(),
						Utils.UserSettings.EnableZohoDocumentsViewer.ToString().ToLower(),
						Utils.UserSettings.IdentifierWebDav,
						Utils.UserSettings.UseSSLForMSOffice.ToString().ToLower(),
						Utils.UserSettings.ShowFixBasicAuthAlert.ToString().ToLower(),
						isBasicAuth.ToString().ToLower(),
						isSSLConnection.ToString().ToLower(),
						Utils.UserSettings.ShowMetaDataInGrid.ToString().ToLower(),
						metaDataTitles,
						availableMetaDataTitles,
						Utils.UserSettings.Runtime.IsEditingMetadataTitles.ToString().ToLower(),
						Utils.UserSettings.EnableZohoDocumentsEditor.ToString().ToLower(),
						zohoFormats,
						dataFileds,
						Utils.GoogleAuthSubSessionToken,
						GoogleDocsHelper.GetArrayExportFormats(),
						displayedDefaultColumnsInList,
						Utils.UserSettings.IsAnonymousWebDAV4EditInOffice.ToString().ToLower(),
						Utils.UserSettings.EnableDownloadToGoogle.ToString().ToLower(),
						Utils.UserSettings.EnableUploadFromGoogle.ToString().ToLower(),
						Utils.UserSettings.EnableWebFoldersLinks.ToString().ToLower(),
						officeTemplates,
						Utils.UserSettings.EnableMSOfficeEdit.ToString().ToLower(),
						Utils.UserSettings.EnableOpenOfficeEdit.ToString().ToLower(),
						Utils.LogsEnabled.ToString().ToLower(),
						Utils.UserSettings.EnablePixlrEditor.ToString().ToLower(),
						avaliableColumnsInList,
						Utils.UserSettings.ShowLogoHeader.ToString().ToLower(),
						Utils.UserSettings.Version.ToLower(),
						Utils.UserSettings.TreeView.ToString().ToLower(),
						Utils.UserSettings.EnableFromUrlUploader.ToString().ToLower(),
						Utils.UserSettings.EnableDownloadToDropbox.ToString().ToLower(),
						Utils.GetDropboxOAuthToken(sessionId),
						Utils.GetDropboxOAuthTokenSecret(sessionId),
						Enum.GetName(typeof(DoubleClickActions), Utils.UserSettings.DoubleClickAction).ToLower(),
						Utils.UserSettings.ShowWelcomeWindow.ToString().ToLower(),
						Utils.UserSettings.EnableSendEmail.ToString(),
						sessionId,
						Utils.UserSettings.EnableEditAsTextFile.ToString().ToLower(),
						Utils.UserSettings.EnableLinkToFile.ToString().ToLower(),
						Utils.UserSettings.EnableDnDUploader.ToString().ToLower(),
						Utils.UserSettings.EnableADUsersGroupsEdit.ToString().ToLower(),
						Utils.UserSettings.ShowImagesThumbnail.ToString().ToLower(),
						Enum.GetName(typeof(GridViewModes), Utils.UserSettings.DefaultGridView).ToLower(),
						Utils.UserSettings.EnableThumbnailViewImagesLoading.ToString().ToLower(),
                        allowedFoldersPaths,
                        Utils.UserSettings.ListAllowedFoldersPaths.ToString().ToLower());
			    // Write is the last step, so any exception thrown earlier leaves the response body
			    // empty instead of half-written.
			    context.Response.Write(result);
		    }
		    catch (Exception ex)
		    {
				// The error is logged and not rethrown, so the client gets an empty script with no
				// htcConfig defined.
				Utils.LogError(ex);
            }
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
	}
}
