/*
 * Declares option enums used across the application, covering anonymous services, e-mail sending,
 * Google and Zoho service types, view modes, membership reading and login results. It also
 * declares the folder manager contract, which lists folders overall or for a user and groups, and
 * adds, updates or deletes them from a Folder object or from a string.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;

namespace HttpCommander
{
    public enum AnonymServices { GoogleView, ZohoView, ZohoEdit, MSOEdit, OOOEdit, PixlrEdit, Share, PublicFolder }

    public enum SendEmailMode { Disable, LinksOnly, Any }

    /// <summary>
    /// None and Unknown share the value zero. All is 31, the sum of the five type bits 1+2+4+8+16.
    /// </summary>
    [Flags]
    public enum GoogleDocsTypes { None = 0, Unknown = 0, Document = 1, Spreadsheet = 2, Presentation = 4, PDF = 8, Drawing = 16, All = 31 }

    [Flags]
    public enum ZohoServicesTypes
    {
        None = 0,
        Viewer = 1 ,
        Writer = 2 ,
        Sheet = 4 ,
        Show = 8 ,
        /// <summary>
        /// AllEditors is 2|4|8 = 14, and All adds Viewer (1) to give 15.
        /// </summary>
        AllEditors = Writer | Sheet | Show,
        All = Viewer | AllEditors
    }

    public enum ZohoOutputTypes { View, Editor, ViewUrl, Url }

    public enum ZohoEditModes { View=0 , NormalEdit=1, CollabView=2, CollabEdit=3 }

    public enum GridViewModes { Detailed, Thumbnails }

    public enum ReadMembership { None, Service, Com, Current}

    public enum ValidateUserResult { Success, Failure, Blocked }
    public interface IFolderManager
    {
        List<Folder> GetFolders();
        List<Folder> GetFolders(string userName, List<string> groups);

        void DeleteFolder(string folderName);

        void AddFolder(Folder folder);
        void AddFolder(string data);

        void UpdateFolder(Folder folder);
        void UpdateFolder(string data);
    }
}
