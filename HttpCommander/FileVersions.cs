/*
 * Keeps a version history for a single file as copies in a ".versions" folder beside it. Each copy
 * is named after the file plus a suffix that encodes the version kind, a fourteen-digit timestamp
 * and the user, and its notes live in an alternate data stream called Notes. FileVersionInfo
 * models one suffix, written by ToString and read back by ParseVersion. A FileVersions instance
 * scans the folder when built, keeping standard versions in a list and the earliest check-out copy
 * apart, and its instance methods act on that cached state. The static CheckOut, UnCheckOut and
 * CheckIn work straight on disk: check-out copies the file aside, undo moves that copy back, and
 * check-in turns the copy into a standard version and snapshots the current file.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Web;

namespace HttpCommander
{
    #region FileVersionInfo
    sealed class FileVersionInfo : IComparable<FileVersionInfo>, IEquatable<FileVersionInfo>
    {
        public System.DateTime Date { get; private set; }
        public string User { get; private set; }
        public FileVersionsTypes Type { get; private set; }
        public long Size { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// None is rejected, so every instance maps to a file suffix. An empty user becomes the
        /// friendly current user name; any other name is trimmed.
        /// </summary>
        public FileVersionInfo(DateTime date, string user, FileVersionsTypes type)
        {
            if (type == FileVersionsTypes.None)
                throw new ArgumentException("Type of version don't must be 'None'", "type");

            Date = date;
            User = (string.IsNullOrEmpty(user)) ? AccountUtils.CurrentUserNameUserFriendly : user.Trim();
            Type = type;
        }

        public FileVersionInfo(DateTime date, string user)
            : this(date, user, FileVersionsTypes.Standard)
        { }

        /// <summary>
        /// A Standard version stamped now for the current account.
        /// </summary>
        public FileVersionInfo()
            : this(DateTime.Now, AccountUtils.CurrentUserName)
        { }

        /// <summary>
        /// Returns next format: [v|checkOut]_yyyyMMddHHmmss_fqUserName.replace('\', '+').replace('/', '=')
        /// </summary>
        public override string ToString()
        {
            if (Type == FileVersionsTypes.None)
                return string.Empty;

            // The directory separator in the user name becomes + and the alternate separator
            // becomes =, so the name fits in a file name; ParseVersion reverses this. Example: a
            // Standard version for user host\name gives v_, the fourteen date digits, then
            // _host+name.
            return string.Format("{0}_{1}_{2}", FileVersions.GetVersionTypePattern(Type), Date.ToString("yyyyMMddHHmmss"), User.Replace(Path.DirectorySeparatorChar, '+').Replace(Path.AltDirectorySeparatorChar, '='));
        }

        /// <summary>
        /// Any failure is ignored, so a failure reading Notes keeps the Size already read.
        /// </summary>
        public void FillSizeAndNotes(string versionFilePath)
        {
            if (string.IsNullOrEmpty(versionFilePath))
                return;

            try
            {
                FileInfo inf = new FileInfo(versionFilePath);
                Size = inf.Length;
                Notes = Utils.GetAlternateStreamText(versionFilePath, "Notes");
            }
            catch
            {
            }
        }

        #region IComparable<FileVersionInfo> Members

        /// <summary>
        /// Orders by Type with the higher enum value first, then by Date newest first, then by user
        /// name ascending, ignoring case and surrounding spaces. Example: for two Standard versions
        /// by one user, the older returns 1 against the newer, so sorting puts the newer first.
        /// </summary>
        public int CompareTo(FileVersionInfo other)
        {
            if (Type != other.Type)
            {
                if (Type <= other.Type)
                    return 1;
                else
                    return -1;
            }

            if (Date != other.Date)
            {
                if (Date <= other.Date)
                    return 1;
                else
                    return -1;
            }

            return string.Compare(User.Trim(), other.User.Trim(), true);
        }

        /// <summary>
        /// Equal means CompareTo returns 0, ignoring Size and Notes. List.IndexOf relies on this,
        /// so a new FileVersionInfo with the same type, date and user finds a cached entry.
        /// </summary>
        public bool Equals(FileVersionInfo other)
        {
            return CompareTo(other) == 0;
        }

        #endregion
    }
    #endregion

    /// <summary>
    /// Content Versions. Work with alternate streams of file. 
    /// Don't save version of file previous CheckOut
    /// </summary>
    public sealed class FileVersions
    {
        static readonly string _checkOut = "checkOut";
        static readonly string _standardVersion = "v";
        /// <summary>
        /// Suffix grammar: underscore, exactly fourteen digits for the date, underscore, then the
        /// encoded user up to the end. The regexes prefix it with the kind, ignore case, and are
        /// not anchored at the start.
        /// </summary>
        static readonly string _basePattern = @"_(?<date>\d{14})_(?<user>.+)$";
        static readonly Regex _checkOutRegex = new Regex(@"(?<type>" + _checkOut + ")" + _basePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex _allVersionsPattern = new Regex(@"(?<type>" + _checkOut + "|" + _standardVersion + ")" + _basePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Wildcard forms of the same suffix: fourteen ? for the date digits and ?* for at least
        /// one character of user name or, in the all-versions form, of kind.
        /// </summary>
        static readonly string _findBaseFileVersionPattern = @"_??????????????_?*";
        static readonly string _findCheckOutVersionPattern = _checkOut + _findBaseFileVersionPattern;
        static readonly string _findAllVersionPattern = @"?*" + _findBaseFileVersionPattern;

        static readonly string _versionsDirName = ".versions";

        string _file;
        List<FileVersionInfo> _versions;
        FileVersionInfo _checkOutVersionInfo;
        string _versionsDir;

        /// <summary>
        /// Versionable when standard versions exist and CheckedOut when a check-out copy exists.
        /// AllowCheckIn is added when the friendly current user name matches the check-out owner
        /// ignoring case, or when the setting does not reserve full version control for
        /// administrators, or when the current user is an administrator.
        /// </summary>
        internal FileVersionStates State
        {
            get
            {
                FileVersionStates state = FileVersionStates.None;

                if (_versions != null && _versions.Count > 0)
                    state = FileVersionStates.Versionable;

                if (this.IsCheckedOut())
                {
                    state |= FileVersionStates.CheckedOut;
                    if (CheckOutVersionInfo.User.Equals(AccountUtils.CurrentUserNameUserFriendly, System.StringComparison.OrdinalIgnoreCase))
                        state |= FileVersionStates.AllowCheckIn;
                    else if (!Utils.UserSettings.UI.AllowFullVersionControlOnlyForAdmins.Value || AccountUtils.IsAdministrator)
                       state |= FileVersionStates.AllowCheckIn;
                }

                return state;
            }
        }

        internal string File
        {
            get { return _file; }
            private set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("File");

                _file = value;
            }
        }

        public static string VersionsDirName
        {
            get { return _versionsDirName; }
        }

        internal FileVersionInfo CheckOutVersionInfo
        {
            get { return _checkOutVersionInfo; }
        }

        internal bool IsVersionable
        {
            get
            {
                return (_versions != null && _versions.Count > 0) || this.IsCheckedOut();
            }
        }

        public FileVersions(string filePath)
            : this(filePath, false)
        {
        }

        public FileVersions(string filePath, bool fillSizesAndNotes)
        {
            File = filePath;
            _versionsDir = GetVersionsDir(File);

            LoadAllVersions(fillSizesAndNotes);
        }

        /// <summary>
        /// Trailing separators are dropped, the parent is cut at the last separator, and .versions
        /// is appended. Example: C:\data\report.txt gives C:\data\.versions. A path with no
        /// separator gives null.
        /// </summary>
        private static string GetVersionsDir(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            string pathDir = filePath.TrimEnd(Path.DirectorySeparatorChar);
            int pos = pathDir.LastIndexOf(Path.DirectorySeparatorChar);

            if (pos < 0)
                return null;

            string curDir = pathDir.Remove(pos).TrimEnd(Path.DirectorySeparatorChar);

            return curDir + Path.DirectorySeparatorChar + VersionsDirName;
        }

        /// <summary>
        /// Parse filePath with Checked Out pattern
        /// </summary>
        private static FileVersionInfo ParseVersion(string filePath, bool checkOutOrLatest)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            Match mr = null;
            // The whole path is split on dots, and a candidate suffix grows leftwards one part at
            // a time until the regex matches, so user names with dots still parse. Example: for
            // a.txt.v_, the date digits, then _host+u.x, the part x fails and v_…_host+u.x then
            // matches. A path with no dot yields null.
            string[] fileParts = filePath.Split('.');

            string adsName = fileParts[fileParts.Length - 1];
            int pos = fileParts.Length - 2;

            while (pos >= 0)
            {
                //try match alternate stream name
                mr = _allVersionsPattern.Match(adsName);

                if (mr.Success)
                    break;

                adsName = fileParts[pos] + "." + adsName;
                pos--;
            }

            if (mr == null || !mr.Success)
                return null;

            FileVersionsTypes verType = FileVersionsTypes.None;
            string typeString = mr.Groups["type"].Value.ToLower();

            // Only a check-out match with checkOutOrLatest true gives a result; a standard
            // version, or any match when the flag is false, returns null.
            if (checkOutOrLatest && string.Compare(typeString, _checkOut, true) == 0)
            {
                verType = FileVersionsTypes.CheckOut;
            }
            else
            {
                return null;
            }

            string dateString = mr.Groups["date"].Value;
            DateTime date;

            if (!DateTime.TryParseExact(dateString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;

            string user = mr.Groups["user"].Value ?? "";

            // The + and = placeholders turn back into directory separators, reversing ToString.
            FileVersionInfo version = new FileVersionInfo(date, user.Replace('=', Path.AltDirectorySeparatorChar).Replace('+', Path.DirectorySeparatorChar), verType);

            return version;
        }

        /// <summary>
        /// Parse filePath with version pattern
        /// </summary>
        private static FileVersionInfo ParseVersion(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            Match mr = null;
            string[] fileParts = filePath.Split('.');

            string adsName = fileParts[fileParts.Length - 1];
            int pos = fileParts.Length - 2;

            while (pos >= 0)
            {
                //try match alternate stream name
                mr = _allVersionsPattern.Match(adsName);

                if (mr.Success)
                    break;

                adsName = fileParts[pos] + "." + adsName;
                pos--;
            }

            if (mr == null || !mr.Success)
                return null;

            FileVersionsTypes verType = FileVersionsTypes.None;
            string typeString = mr.Groups["type"].Value.ToLower();

            // Unlike the overload above, both kinds are accepted.
            if (string.Compare(typeString, _checkOut, true) == 0)
                verType = FileVersionsTypes.CheckOut;
            else if (string.Compare(typeString, _standardVersion, true) == 0)
                verType = FileVersionsTypes.Standard;
            else
                return null;

            string dateString = mr.Groups["date"].Value;
            DateTime date;

            if (!DateTime.TryParseExact(dateString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;

            string user = mr.Groups["user"].Value ?? "";

            FileVersionInfo version = new FileVersionInfo(date, user.Replace('=', Path.AltDirectorySeparatorChar).Replace('+', Path.DirectorySeparatorChar), verType);

            return version;
        }

        /// <summary>
        /// Refills the standard-version list from copies named after the current file, skipping
        /// names that fail ParseVersion. Of several check-out copies, the earliest-dated is kept,
        /// and the stored check-out info is not reset before the scan. Size and Notes are read only
        /// on request, since that touches every copy.
        /// </summary>
        private void LoadAllVersions(bool loadSizeAndNotes)
        {
            if (_versions != null)
                _versions.Clear();
            else
                _versions = new List<FileVersionInfo>();

            if (!Directory.Exists(_versionsDir))
                return;

            string searchPattern = Path.GetFileName(File) + "." + _findAllVersionPattern;

            foreach (string path in Directory.GetFiles(_versionsDir, searchPattern))
            {
                var version = ParseVersion(path);

                if (version != null)
                {
                    if (loadSizeAndNotes)
                    {
                        FileInfo fi = new FileInfo(path);
                        version.Size = fi.Length;
                        version.Notes = Utils.GetAlternateStreamText(fi.FullName, "Notes");
                    }

                    switch (version.Type)
                    {
                        case FileVersionsTypes.Standard:
                            _versions.Add(version);
                            break;
                        case FileVersionsTypes.CheckOut:
                            if (_checkOutVersionInfo == null || _checkOutVersionInfo.Date > version.Date)
                                _checkOutVersionInfo = version;
                            break;
                    }
                }
            }
        }

        private static string GetVersionFileName(string originalFile, FileVersionInfo fvInfo)
        {
            if (string.IsNullOrEmpty(originalFile) || fvInfo == null)
                return (null);

            return Path.GetFileName(originalFile) + "." + fvInfo.ToString();
        }

        private string GetVersionFileName(FileVersionInfo fvInfo)
        {
            if (fvInfo == null)
                return (null);

            return Path.GetFileName(File) + "." + fvInfo.ToString();
        }

        private static string GetVersionFullPath(string originalFile, FileVersionInfo fvInfo)
        {
            string verDir = GetVersionsDir(originalFile);

            if (string.IsNullOrEmpty(verDir))
                return null;

            // Creates the versions folder as a side effect, even for a lookup such as FindVersion.
            if (!Directory.Exists(verDir))
                Directory.CreateDirectory(verDir);

            return Path.Combine(verDir, GetVersionFileName(originalFile, fvInfo));
        }

        private string GetVersionFullPath(FileVersionInfo fvInfo)
        {
            if (string.IsNullOrEmpty(_versionsDir))
                return null;

            if (!Directory.Exists(_versionsDir))
                Directory.CreateDirectory(_versionsDir);

            return Path.Combine(_versionsDir, GetVersionFileName(fvInfo));
        }

        /// <summary>
        /// Repoints the instance without rescanning; the cached version info stays usable because
        /// paths are rebuilt from it on demand.
        /// </summary>
        private void SetNewFilePath(string newFilePath)
        {
            File = newFilePath;
            _versionsDir = GetVersionsDir(File);
        }

        /// <summary>
        /// Renames the check-out copy to a standard version with the same date and user, replacing
        /// any file of that name, and tags it with the localized check-out notes. The content saved
        /// at check-out thus becomes an ordinary history entry.
        /// </summary>
        private static void CheckInBase(string filePath, FileVersionInfo checkOutInfo)
        {
            if (checkOutInfo == null || checkOutInfo.Type != FileVersionsTypes.CheckOut)
                throw new ArgumentException("Is not check out version", "checkOutInfo");

            string checkOutFilePath = GetVersionFullPath(filePath, checkOutInfo);
            string checkInFilePath = GetVersionFullPath(filePath, new FileVersionInfo(checkOutInfo.Date, checkOutInfo.User));

            if (System.IO.File.Exists(checkInFilePath))
                System.IO.File.Delete(checkInFilePath);

            System.IO.File.Move(checkOutFilePath, checkInFilePath);
            Utils.RewriteStream(checkInFilePath, "Notes", Utils.LocalizationsManager.GetString("CheckOutVersionNotes"));
        }

        private static void CreateNewVersion(string filePath, string notes)
        {
            // Copy overwrites, so an existing version by the same user in the same second is
            // replaced.
            string newVerFile = GetVersionFullPath(filePath, new FileVersionInfo());

            System.IO.File.Copy(filePath, newVerFile, true);
            Utils.RewriteStream(newVerFile, "Notes", notes);
        }

        /// <summary>
        /// Also appends the new entry, with its notes and size, to the cached list.
        /// </summary>
        private void CreateNewVersion(string notes)
        {
            FileVersionInfo newVerInfo = new FileVersionInfo();
            string newVerFile = GetVersionFullPath(newVerInfo);

            System.IO.File.Copy(File, newVerFile, true);
            Utils.RewriteStream(newVerFile, "Notes", notes);

            newVerInfo.Notes = notes;
            newVerInfo.Size = new FileInfo(newVerFile).Length;
            _versions.Add(newVerInfo);
        }

        internal static string GetVersionTypePattern(FileVersionsTypes verType)
        {
            switch (verType)
            {
                case FileVersionsTypes.Standard:
                    return _standardVersion;
                case FileVersionsTypes.CheckOut:
                    return _checkOut;
                default:
                    return string.Empty;
            }
        }

        #region public methods

        /// <summary>
        /// Reflects only what the last scan of this instance found.
        /// </summary>
        internal bool IsCheckedOut()
        {
            return _checkOutVersionInfo != null;
        }

        /// <summary>
        /// Scans the versions folder on disk without building an instance and keeps the
        /// earliest-dated check-out copy.
        /// </summary>
        internal static bool IsCheckedOut(string filePath, out FileVersionInfo verInfo)
        {
            verInfo = null;
            if (string.IsNullOrEmpty(filePath))
                return false;

            string searchPattern = Path.GetFileName(filePath) + "." + _findCheckOutVersionPattern;
            string curDir = GetVersionsDir(filePath);

            if (string.IsNullOrEmpty(curDir) || !System.IO.Directory.Exists(curDir))
                return false;

            foreach (string path in System.IO.Directory.GetFiles(curDir, searchPattern))
            {
                FileVersionInfo verInf = ParseVersion(path, true);
                if (verInf != null)
                {
                    if (verInfo == null || verInfo.Date > verInf.Date)
                        verInfo = verInf;
                }
            }

            return verInfo != null;
        }

        /// <summary>
        /// Sorts the cached list in place and returns that same list, so callers share the
        /// instance's state.
        /// </summary>
        internal List<FileVersionInfo> GetVersionHistory()
        {
            if (_versions == null)
                LoadAllVersions(true);

            _versions.Sort();

            return _versions;
        }

        /// <summary>
        /// Copy does not overwrite, so a second check-out by the same user in the same second
        /// throws.
        /// </summary>
        internal static void CheckOut(string filePath)
        {
            FileVersionInfo verInfo = new FileVersionInfo(DateTime.Now, AccountUtils.CurrentUserName, FileVersionsTypes.CheckOut);

            System.IO.File.Copy(filePath, GetVersionFullPath(filePath, verInfo));
        }

        /// <summary>
        /// Discards the working file and moves the check-out copy into its place, returning the
        /// file to its content at check-out.
        /// </summary>
        internal static void UnCheckOut(string filePath, FileVersionInfo checkOutInfo)
        {
            if (checkOutInfo == null || checkOutInfo.Type != FileVersionsTypes.CheckOut)
                throw new ArgumentException("Is not check out version", "checkOutInfo");

            string checkOutFile = GetVersionFullPath(filePath, checkOutInfo);

            System.IO.File.Delete(filePath);
            System.IO.File.Move(checkOutFile, filePath);
        }

        /// <summary>
        /// CheckInBase must run first so the check-out copy becomes a history entry before the
        /// current file is snapshotted. If check-out and check-in fall in the same second for the
        /// same user, both yield one file name and the snapshot replaces that entry.
        /// </summary>
        internal static void CheckIn(string filePath, FileVersionInfo checkOutInfo, string notes)
        {
            CheckInBase(filePath, checkOutInfo);
            CreateNewVersion(filePath, notes);
        }

        /// <summary>
        /// The upload replaces the working file between the two steps, so the new version holds the
        /// uploaded content.
        /// </summary>
        internal static void CheckIn(string filePath, FileVersionInfo checkOutInfo, HttpPostedFile postedFile, string notes)
        {
            CheckInBase(filePath, checkOutInfo);

            if (System.IO.File.Exists(filePath))
                System.IO.File.Delete(filePath);

            postedFile.SaveAs(filePath);
            CreateNewVersion(filePath, notes);
        }

        /// <summary>
        /// Returns file Version info from filePath, dateString and userName
        /// </summary>
        internal static FileVersionInfo GenerateVersionInfo(string filePath, string dateString, string userName)
        {
            // filePath is only checked for emptiness. Any returned info is Standard, and the date
            // must be exactly fourteen digits in yyyyMMddHHmmss form.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(dateString) || string.IsNullOrEmpty(userName))
                return null;

            DateTime date;

            if (!DateTime.TryParseExact(dateString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;

            FileVersionInfo verInfo = new FileVersionInfo(date, userName);

            return verInfo;
        }

        /// <summary>
        /// Returns file Version info from filePath, dateString and userName
        /// and real file version path
        /// </summary>
        internal static FileVersionInfo FindVersion(string filePath, string dateString, string userName, out string versionPath)
        {
            versionPath = null;

            FileVersionInfo verInfo = GenerateVersionInfo(filePath, dateString, userName);
            // The expected path is built from the info and only its existence is checked; the
            // folder is not scanned.
            versionPath = GetVersionFullPath(filePath, verInfo);

            if (System.IO.File.Exists(versionPath))
                return verInfo;

            versionPath = null;
            return null;
        }

        /// <summary>
        /// Returns file Version info from filePath, dateString and userName
        /// </summary>
        internal static FileVersionInfo FindVersion(string filePath, string dateString, string userName)
        {
            string verPath;
            return FindVersion(filePath, dateString, userName, out verPath);
        }

        /// <summary>
        /// Delete version of file in fs or NTFS
        /// </summary>
        /// <param name="fvInfo">Info about desired version</param>
        /// <returns>is Version delete</returns>
        internal bool DeleteVersion(FileVersionInfo fvInfo)
        {
            if (fvInfo == null)
                return false;

            if (_versions == null)
                LoadAllVersions(true);

            // IndexOf matches by type, date and user, so only standard versions can be deleted
            // this way; the check-out copy is never in this list.
            int pos = _versions.IndexOf(fvInfo);
            if (pos < 0)
                return false;

            string path = GetVersionFullPath(fvInfo);

            if (!System.IO.File.Exists(path))
                return false;

            System.IO.File.Delete(path);
            _versions.RemoveAt(pos);

            return true;
        }

        /// <summary>
        /// Restore version of file in fs by path
        /// </summary>
        /// <param name="fvInfo">Info about desired version</param>
        /// <param name="newPath">destination and new version path</param>
        /// <returns>is Version restored</returns>
        internal bool RestoreVersion(FileVersionInfo fvInfo, string newPath)
        {
            if (fvInfo == null || string.IsNullOrEmpty(newPath))
                return false;

            if (_versions == null)
                LoadAllVersions(true);

            int pos = _versions.IndexOf(fvInfo);
            if (pos < 0)
                return false;

            string path = GetVersionFullPath(fvInfo);

            if (!System.IO.File.Exists(path))
                return false;

            // Copies the version to any destination, replacing what is there, without adding
            // history or checking check-out state.
            if (System.IO.File.Exists(newPath))
                System.IO.File.Delete(newPath);

            //restore
            System.IO.File.Copy(path, newPath);
            return true;
        }

        /// <summary>
        /// Restore version of file by fvInfo
        /// </summary>
        /// <param name="fvInfo">Info about desired version</param>
        /// <returns>is Version restored</returns>
        internal bool RestoreVersion(FileVersionInfo fvInfo)
        {
            if (fvInfo == null)
                return false;

            if (_versions == null)
                LoadAllVersions(true);

            if (this.IsCheckedOut())
                return false;

            int pos = _versions.IndexOf(fvInfo);
            if (pos < 0)
                return false;

            string path = GetVersionFullPath(fvInfo);

            if (!System.IO.File.Exists(path))
                return false;

            // The current content is first saved as a new version, with notes naming the restored
            // version's date and user, so the restore itself can be undone; then the working file
            // is replaced. Failures are rethrown wrapped with the same message.
            try
            {
                //store existing version
                this.CreateNewVersion(string.Format(Utils.LocalizationsManager.GetString("RestoreVersionNotes"), fvInfo.Date, fvInfo.User));

                //restore
                System.IO.File.Delete(File);
                System.IO.File.Copy(path, File, true);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Move history with file...
        /// </summary>
        /// <param name="newFilePath"></param>
        public void MoveHistory(string newFilePath)
        {
            // Moves the check-out copy and every standard version into the versions folder of the
            // new path, renamed after the new file name. The old paths come from the current
            // state, so SetNewFilePath has to run last. The working file itself is not moved here.
            if (_versions == null)
                LoadAllVersions(false);

            if (this.IsCheckedOut())
            {
                System.IO.File.Move(this.GetVersionFullPath(this.CheckOutVersionInfo),
                    GetVersionFullPath(newFilePath, this.CheckOutVersionInfo));
            }

            foreach (FileVersionInfo v in _versions)
            {
                System.IO.File.Move(this.GetVersionFullPath(v), GetVersionFullPath(newFilePath, v));
            }

            SetNewFilePath(newFilePath);
        }

        /// <summary>
        /// Delete history of file
        /// </summary>
        public void DeleteHistory()
        {
            // Deletes the check-out copy and every standard-version file on disk; the cached list
            // and check-out info are left unchanged.
            if (_versions == null)
                LoadAllVersions(false);

            if (this.IsCheckedOut())
            {
                System.IO.File.Delete(this.GetVersionFullPath(this.CheckOutVersionInfo));
            }

            foreach (FileVersionInfo v in _versions)
            {
                System.IO.File.Delete(this.GetVersionFullPath(v));
            }
        }
        #endregion
    }
}
