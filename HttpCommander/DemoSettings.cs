/*
 * Writes two sample settings files, one with isWindowsVersion false and one with it true, to the
 * application path or to a given folder. Each run creates a fresh settings object, fills it with
 * fixed demo values and placeholder keys in PrepareDemoSettings, and saves it with SaveToFile. The
 * two variants differ in the version value, administrator list, data folder, bulk mail view and
 * whether a password is required for public links. Existing settings are never read or changed.
 */
using System;
using HttpCommander.cfg;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Web;

namespace HttpCommander
{
    public static class DemoSettings
    {
        private static void PrepareDemoSettings(ref HttpCommanderSettings s, bool isWindowsVersion)
        {
            // Main
            {
                s.Main.Version.Value = isWindowsVersion ? "ad" : "st";
                // The first list is used when isWindowsVersion is true, the second otherwise.
                s.Main.Administrators.Value = isWindowsVersion ? new List<String>() { "Administrator", "demo", "john" } :
                    new List<String>() { "admin" };
                s.Main.BasicAuthenticationRealm.Value = "DEMOSERVER";
                s.Main.CreateRootFoldersIfNotExists.Value = false;
                s.Main.DataFolderPath.Value = isWindowsVersion ? @"C:\HC7\WindowsSampleData" : @"C:\HC7\FormsSampleData";
                s.Main.HideFilesWithAttributes.Value = new List<FileAttributes>() { FileAttributes.Hidden, FileAttributes.System };
                s.Main.LicenseKey.Value = "YOUR_LICENSE_KEY";
                s.Main.IsDemoMode.Value = true;
            }
            //UI
            {
                s.UI.BulkMailSendSettings.Value = isWindowsVersion ? BulkMailListView.Individual : BulkMailListView.Multiple;
                s.UI.DefaultGridView.Value = GridViewModes.Thumbnails;
                s.UI.EnableConvertingVideo.Value = true;
                s.UI.EnablePlayAudio.Value = true;
                s.UI.EnablePlayVideo.Value = true;
                s.UI.EnableVersionControl.Value = true;
                s.UI.MaxHeightThumbnailInGrid.Value = 121;
                s.UI.MaxWidthThumbnailInGrid.Value = 121;
                s.UI.RequirePasswordOnCreatePublicLink.Value = isWindowsVersion;
                s.UI.SearchCriterionsOfFiles.Value = SearchCriterions.Details | SearchCriterions.Content | SearchCriterions.Date;
                s.UI.ShowVersionsFolderForAdmins.Value = false;
            }
            //Office
            {
                // Placeholder strings are written as they are, to be replaced in the saved file.
                s.Office.DropboxConsumerKey.Value = "YOUR_DROPBOX_CONSUMER_KEY";
                s.Office.DropboxConsumerSecret.Value = "YOUR_DROPBOX_CONSUMER_SECRET";
                s.Office.EnableZohoDocumentsEditor.Value = true;
                s.Office.GoogleClientId.Value = "YOUR_GOOGLE_CLIENT_ID";
                s.Office.LiveConnectAppClientID.Value = "YOUR_LIVE_CONNECT_CLIENT_ID";
                s.Office.ZohoEditorAPIKey.Value = "YOUR_ZOHO_API_KEY";
            }
            // Email Notification
            {
                // One notification group sends upload, modify and download events at session end
                // to one address, for the listed users and groups, filtered by three paths.
                EmailNotifGroup group = new EmailNotifGroup();
                group.Events.Value = EmailNotifEventsEnum.Upload |
                                     EmailNotifEventsEnum.Modify |
                                     EmailNotifEventsEnum.Download;
                group.When.Value = EmailNotifWhenEnum.OnSessionEnd;
                group.Emails.Assign("notify@mail.example");
                group.Users.Assign("admin,john,demo");
                group.Groups.Assign("students,staff");
                // Each AddDefault appends one entry, so indexes 0, 1 and 2 refer to the entries
                // just added; the order of calls must match the indexes.
                group.Paths.AddDefault();
                group.Paths[0].Path = "Demo folder 1\\";
                group.Paths[0].Type = PathFilterElement.TypeEnum.Plain;
                group.Paths.AddDefault();
                group.Paths[1].Path = "Downloads\\";
                group.Paths[1].Type = PathFilterElement.TypeEnum.Plain;
                group.Paths.AddDefault();
                // Regex type, so the doubled backslashes in the C# string become escaped
                // backslashes matching literal path separators.
                group.Paths[2].Path = "^Domain users demo folder\\\\folder1\\\\";
                group.Paths[2].Type = PathFilterElement.TypeEnum.Regex;
                // Clears any groups the new settings object already holds, so the saved file has
                // only this group.
                s.EmailNotification.Clear();
                s.EmailNotification.Add(group);
               
            }
        }
        private static void SaveDemoHttpCommanderSettingsImpl(bool isWindowsVersion, String appFolder)
        {
            // A null or empty folder falls back to the web application's root path; the file name
            // depends on the variant.
            string path = Path.Combine(string.IsNullOrEmpty(appFolder) ? HttpRuntime.AppDomainAppPath : appFolder,
                isWindowsVersion ? "HttpCommanderSettings.demo.windows.config" : "HttpCommanderSettings.demo.forms.config");
            
            HttpCommanderSettings sett = new HttpCommanderSettings();
            // The save runs while holding the object's read lock.
            sett.syncRoot.EnterReadLock();
            try
            {
                PrepareDemoSettings(ref sett, isWindowsVersion);
                sett.SaveToFile(path);
            }
            finally
            {
                sett.syncRoot.ExitReadLock();
            }
        }

        static public void SaveDemoHttpCommanderSettings() 
        {
            SaveDemoHttpCommanderSettings(null);
        }

        /// <summary>
        /// Writes the forms variant first, then the windows variant, to the same folder.
        /// </summary>
        static public void SaveDemoHttpCommanderSettings(String folder)
        {
            SaveDemoHttpCommanderSettingsImpl(false, folder);
            SaveDemoHttpCommanderSettingsImpl(true, folder);
        }

    }
}
