/*
 * Searches a folder tree, reached through a virtual path, for files and folders whose names match
 * a wildcard pattern, and appends each hit as a JSON object to a caller-supplied JArray. The
 * caller calls init and then run; run walks the tree depth-first without recursion, using
 * pathComponents as an explicit stack of PathPart entries that hold each folder's sorted listings
 * and cursors. A search can resume next to a previously returned entry (baseFilePath), run forward
 * or backward, and stops once maxFileNumber entries have been added. Entries are filtered by root
 * permissions, hidden and dot-name settings, allowed extensions, and optionally by content,
 * metadata details and dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;
using System.Security.AccessControl;

namespace HttpCommander
{
    class SearchFiles
    {
        /// <summary>
        /// Physical folder of the search root, set by checkTopFolder.
        /// </summary>
        private string physicalPath;
        /// <summary>
        /// Holds the virtual path passed to init until checkTopFolder rebuilds it without empty
        /// segments.
        /// </summary>
        private string virtualPath;
        /// <summary>
        /// Anchored, case-insensitive name regex; it is null for an empty or failed pattern, and
        /// then run does nothing.
        /// </summary>
        private Regex searchRegex;
        private string detailsPattern;
        private string contentPattern;
        /// <summary>
        /// Inclusive bounds; null leaves that side open.
        /// </summary>
        private DateTime? dateFrom = null;
        private DateTime? dateTo = null;
        /// <summary>
        /// Only copied, as a string, into each result's topFolder property.
        /// </summary>
        private int topFolder;
        /// <summary>
        /// Virtual path of the entry a previous page ended on; the walk resumes right after it, or
        /// right before it when going backward.
        /// </summary>
        private string baseFilePath;
        /// <summary>
        /// Limit on the number of entries added; processedFileNumber counts them.
        /// </summary>
        private int maxFileNumber;
        /// <summary>
        /// True visits each folder's entries before its subfolders, both ascending; false gives the
        /// exact reverse order.
        /// </summary>
        private bool forward;
        /// <summary>
        /// Output array supplied by the caller; entries are only ever appended to it.
        /// </summary>
        private JArray result;
        private SearchTypes type;
        private int processedFileNumber;
        /// <summary>
        /// Permissions of the search root; every subfolder is filtered with these same permissions.
        /// </summary>
        private Permission perms;

        /// <summary>
        /// Path consists of components.
        /// Example 1a. pathComponents[..i].physPath = "D:\aaa" for i = 1, 2, 3 (D:\aaa\bbb\ccc\ddd).
        /// Example 1b. pathComponents[..i].physPath = "D:\aaa\bbb\ccc\ddd" for i = 4 (D:\aaa\bbb\ccc\ddd).
        /// Example 1c. pathComponents[..i].physPath = "D:\" for i = 1 (D:\)
        /// Example 2a. pathComponents[..i].virtPath = "/" for i = 1, 2, 3 (D:\aaa\bbb\ccc\ddd).
        /// Example 2b. pathComponents[..i].virtPath = "/bbb/ccc/ddd" for i = 4 (D:\aaa\bbb\ccc\ddd).
        /// Example 2c. pathComponents[..i].virtPath = "/" for i = 1 (D:\)
        /// Example 3. pathComponents[i].folders = ["/sibling1", "/sibling2"] for i = 1, 2, 3 (D:\aaa\bbb\sibling1, D:\aaa\bbb\sibling2).
        /// Example 4. pathComponents[i].files = ["/sibling3", "/sibling4"] for i = 1, 2, 3 (D:\aaa\bbb\sibling3, D:\aaa\bbb\sibling4).
        /// Example 5a. pathComponents[i].folderInd = 0 for i = 1, 2, 3 (pathComponents[1,2,3].folders[0] = /sibling1).
        /// Example 5b. pathComponents[i].folderInd = 1 for i = 1, 2, 3 (pathComponents[1,2,3].folders[1] = /sibling2).
        /// Example 5c. pathComponents[i].folderInd = -2 for i = 1, 2, 3 (folders not loaded).
        /// Example 5d. pathComponents[i].folderInd = -1 for i = 1, 2, 3 (before all folders).
        /// Example 6. pathComponents[i].fileInd similar to pathComponents[i].folderInd.
        /// Example 7. pathComponents[i].folderName = "/folder1" for i = 1, 2, 3 (start from pathComponents[1,2,3].folders = ["/folder0.5", "/folder1.5"]: find folders that path begins with /folder1).
        /// Example 8. pathComponents[i].fileName similar to pathComponents[i].folderName.
        /// Example 9. baseFilePath = "/xxx/yyy/folderc/filec.txt" and forward = false.
        /// Pass starts from D: and ends in bbb: pathComponents[0,1,2,3].virtPath = "/"; pathComponents[4].virtPath = "/aaa"; pathComponents[5].virtPath = "/aaa/bbb"; pathComponents.fileName = "/xxx"; pathComponents[7].folderName = "/folderc";
        /// Example 10. baseFilePath = "xxx/yyy/folderc/filec.txt" and forward = true.
        /// Pass starts from D:\ and ends in bbb: pathComponents[0..7].virtPath = "/"; pathComponents[8].virtPath = "/aaa"; pathComponents[9].virtPath = "/aaa/bbb"; pathComponents[9].filesDone = true; pathComponents.folderName = "/xxx"; pathComponents[10].folderName = "/folderc"; pathComponents[10].filesDone = true;
        /// </summary>
        private class PathPart
        {
            /// <summary>
            /// Sorted full physical paths of the matching entries in this folder; folder entries
            /// end with a backslash. Null until loaded.
            /// </summary>
            public string[] files;
            /// <summary>
            /// Sorted full physical paths of every subfolder; null until loaded.
            /// </summary>
            public string[] folders;
            public string virtPath;
            public string physPath;
            /// <summary>
            /// Subfolder name to resume from; findFolderByName consumes it and clears it.
            /// </summary>
            public string folderName;
            /// <summary>
            /// Entry name to resume after, written with backslashes (a folder entry ends with one)
            /// to match files. findFileByName consumes it.
            /// </summary>
            public string fileName;
            /// <summary>
            /// -2 means not loaded; -1, or files.Length when going backward, means before the first
            /// step; any other value is the last visited index.
            /// </summary>
            public int fileInd;
            public int folderInd;
            /// <summary>
            /// Set once this listing has been fully handled, so returning from a subfolder does not
            /// visit it again.
            /// </summary>
            public bool filesDone;
            public bool foldersDone;
            public PathPart()
            {
                this.files = null;
                this.folders = null;
                this.virtPath = null;
                this.physPath = null;
                this.folderName = null;
                this.fileName = null;
                this.fileInd = -2;
                this.folderInd = -2;
                this.filesDone = false;
                this.foldersDone = false;
            }
        }

        /// <summary>
        /// First - paths with trailing backslash (folders), then the others (files)
        /// </summary>
        private class FilePathComparer : IComparer<string>
        {
            /// <summary>
            /// Nulls sort first, then any path ending in a backslash (a folder entry) comes before
            /// any other path, and the rest is case-insensitive ordinal order after trailing
            /// backslashes are trimmed. Example: "D:\x\b\" sorts before "D:\x\a.txt".
            /// </summary>
            public int Compare(string x, string y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                if (x.EndsWith("\\") && !y.EndsWith("\\"))
                {
                    return -1;
                }
                if (!x.EndsWith("\\") && y.EndsWith("\\"))
                {
                    return 1;
                }
                x = x.TrimEnd('\\');
                y = y.TrimEnd('\\');
                return String.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Shared by loadFiles and findFileByName; BinarySearch is valid only with the same
        /// comparer the array was sorted with.
        /// </summary>
        private static FilePathComparer filePathComparer = new FilePathComparer();

        /// <summary>
        /// Restart - do backtracking (move to nesting/parent folder).
        /// Stop - exit from pass.
        /// Next - do next step to the nesting/parent folder.
        /// </summary>
        private enum Action
        {
            /// <summary>
            /// Returned only by folders after it pushes a subfolder, so run starts again on the new
            /// top of the stack.
            /// </summary>
            Restart,
            Stop,
            /// <summary>
            /// Lets run go on to the other half of the current folder; when both halves return
            /// Next, the folder is popped.
            /// </summary>
            Next,
        }

        /// <summary>
        /// Stack of folders from the search root (index 0) down to the folder being processed (the
        /// last item).
        /// </summary>
        private List<PathPart> pathComponents;

        /// <summary>
        /// Null when no content search is wanted; otherwise created once in initFileContentSearch
        /// and reused for every file.
        /// </summary>
        private FileContentSearch contentSearcher;

        /// <summary>
        /// Resets all per-search state and must be called before run. Dates are parsed only when
        /// the Date criterion is enabled in user settings.
        /// </summary>
        public void init(string virtualPath, string searchPattern, string detailsPattern, string contentPattern, int topFolder, string baseFilePath, int maxFileNumber, bool forward, JArray result, string dateFromPattern, string dateToPattern, SearchTypes typeSearch)
        {
            this.physicalPath = null;
            this.virtualPath = virtualPath;
            this.searchRegex = SearchFiles.ConvertFileSearchPatternToRegex(searchPattern);
            this.detailsPattern = detailsPattern;
            this.contentPattern = contentPattern;
            if ((Utils.UserSettings.UI.SearchCriterionsOfFiles.Value & SearchCriterions.Date) != 0)
            {
                ParseDates(dateFromPattern, dateToPattern);
            }
            this.type = typeSearch;
            this.topFolder = topFolder;
            this.baseFilePath = baseFilePath;
            this.maxFileNumber = maxFileNumber;
            this.forward = forward;
            this.result = result;
            this.processedFileNumber = 0;
            this.perms = null;
            this.pathComponents = new List<PathPart>();
            this.contentSearcher = null;
        }

        /// <summary>
        /// Escapes the whole pattern, then turns * back into .* and ? into a single-character
        /// match. Example: "*.txt" escapes to "\*\.txt" and becomes "^.*\.txt$", which also matches
        /// "Notes.TXT". Singleline lets . match a newline too. Failures are logged and give null.
        /// </summary>
        private static Regex ConvertFileSearchPatternToRegex(string searchPattern)
        {
            if (String.IsNullOrEmpty(searchPattern))
            {
                return null;
            }
            try
            {
                string pattern = Regex.Escape(searchPattern);
                pattern = pattern.Replace(@"\*", ".*");
                pattern = pattern.Replace(@"\?", ".");
                pattern = "^" + pattern + "$";
                return new Regex(pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            }
            catch (Exception exc)
            {
                ErrorLog.Add(exc);
                return null;
            }
        }

        /// <summary>
        /// The from-date becomes the start of its day and the to-date the last second of its day,
        /// so one date used for both covers that whole day. A null result from
        /// Utils.GetDateUTCFromSpecString leaves that bound open.
        /// </summary>
        private void ParseDates(string dateFromPattern, string dateToPattern)
        {
            dateFrom = null;
            dateTo = null;
            if (!String.IsNullOrEmpty(dateFromPattern))
            {
                dateFrom = Utils.GetDateUTCFromSpecString(dateFromPattern);
                if (dateFrom != null)
                {
                    dateFrom = ((DateTime)dateFrom).Date;
                }
            }
            if (!String.IsNullOrEmpty(dateToPattern))
            {
                dateTo = Utils.GetDateUTCFromSpecString(dateToPattern);
                if (dateTo != null)
                {
                    dateTo = ((DateTime)dateTo).Date.AddDays(1).AddSeconds(-1);
                }
            }
        }

        /// <summary>
        /// Input:
        ///   virtualPath = "/virtFolder1/virtFolder2"
        ///   virtFolder2 - folder to search
        /// Output:
        ///   false - if virtualPath or part of it does not exist, is not solid or not acceptable directory name
        ///   true and updated: this.physicalPath, this.virtualPath, this.perms
        /// </summary>
        private bool checkTopFolder()
        {
            if (String.IsNullOrEmpty(this.virtualPath))
            {
                return false;
            }
            // The first segment is resolved as given. Each later non-empty segment is appended
            // with "/" and resolved again, so empty segments from doubled or trailing slashes are
            // dropped.
            string[] virtFolders = this.virtualPath.Split('/');
            this.virtualPath = virtFolders[0];
            this.physicalPath = Utils.GetFullPath(this.virtualPath, false);
            if (!Directory.Exists(this.physicalPath))
            {
                return false;
            }
            // These permissions come from the first resolved folder and gate each step down; run
            // fetches them again for the final folder.
            perms = Utils.GetCurrentPermission(this.physicalPath);
            for (int i = 1; i < virtFolders.Length; ++i)
            {
                if (!String.IsNullOrEmpty(virtFolders[i]))
                {
                    if (!perms.ListFolders)
                    {
                        return false;
                    }
                    this.virtualPath += "/" + virtFolders[i];
                    this.physicalPath = Utils.GetFullPath(this.virtualPath, false);
                    if (!Directory.Exists(this.physicalPath))
                    {
                        return false;
                    }
                    // Each later folder must also pass isFolderAllowed, so a search cannot start
                    // inside a hidden or excluded folder.
                    if (!this.isFolderAllowed(this.physicalPath))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Pushes the search root as the bottom of the stack with no cursors set, so its listings
        /// load on the first visit.
        /// </summary>
        private void addTopFolder() {
            PathPart pathPart = new PathPart();
            pathPart.physPath = this.physicalPath;
            pathPart.virtPath = this.virtualPath;
            this.pathComponents.Add(pathPart);
        }

        /// <summary>
        /// Turns baseFilePath into a chain of PathPart entries from the root to the folder holding
        /// the base entry, with cursors set so the walk resumes next to that entry. Does nothing
        /// when baseFilePath is empty, lies outside the search root, or needs subfolders without
        /// ListFolders permission.
        /// </summary>
        private void addBaseFileFolders()
        {
            if (String.IsNullOrEmpty(this.baseFilePath))
            {
                return;
            }
            string fileName = null;
            string folderPath = null;
            string virtFolderPath = this.virtualPath.EndsWith("/") ? this.virtualPath : (this.virtualPath + "/");
            // The search for the last '/' starts before any trailing slash, so a folder path keeps
            // its own name. Example: "/root/a/c.txt" gives "c.txt" and "/root/a/"; "/root/a/sub/"
            // gives "sub/" and "/root/a/".
            int sInd = this.baseFilePath.Length + (this.baseFilePath.EndsWith("/") ? -2 : -1);
            int delimInd = this.baseFilePath.LastIndexOf('/', sInd);
            if (delimInd < 0)
            {
                return;
            }
            fileName = this.baseFilePath.Substring(delimInd + 1);
            folderPath = this.baseFilePath.Substring(0, delimInd + 1);
            if (String.IsNullOrEmpty(folderPath))
            {
                return;
            }
            if (!folderPath.EndsWith("/"))
            {
                folderPath += '/';
            }
            if (fileName == "/")
            {
                fileName = null;
            }
            // Case-insensitive prefix test against the root's virtual path plus a trailing slash;
            // a base path outside the root leaves the walk to start from the beginning.
            if (!folderPath.StartsWith(virtFolderPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string addVirtFolderPath = "";
            // Relative folder part without its trailing slash. Example: root "/root/" and
            // folderPath "/root/x/y/" give "x/y".
            if (folderPath.Length > virtFolderPath.Length)
            {
                addVirtFolderPath = folderPath.Substring(virtFolderPath.Length, folderPath.Length - virtFolderPath.Length - 1);
            }
            if (!String.IsNullOrEmpty(addVirtFolderPath) && !this.perms.ListFolders)
            {
                return;
            }
            if (!String.IsNullOrEmpty(addVirtFolderPath))
            {
                string[] folderNames = addVirtFolderPath.Split('/');
                string folderPhysPath = this.physicalPath;
                foreach(string folderName in folderNames)
                {
                    folderPhysPath = Path.Combine(folderPhysPath, folderName);
                    // A disallowed folder ends the chain and drops the entry position, so the walk
                    // continues from the last folder pushed.
                    if (!this.isFolderAllowed(folderPhysPath))
                    {
                        fileName = null;
                        break;
                    }
                    PathPart pathPart = new PathPart();
                    pathPart.virtPath = SearchFiles.combinePath(this.pathComponents[this.pathComponents.Count - 1].virtPath, folderName, "/");
                    pathPart.physPath = SearchFiles.combinePath(this.pathComponents[this.pathComponents.Count - 1].physPath, folderName, "\\");
                    // Once the pushed child is popped, the parent resumes its subfolder scan at
                    // this name.
                    this.pathComponents[this.pathComponents.Count - 1].folderName = folderName;
                    if (this.forward)
                    {
                        // Going forward, a folder's entries come before its subfolders, so the
                        // parent's entries were already returned on an earlier page.
                        this.pathComponents[this.pathComponents.Count - 1].filesDone = true;
                    }
                    this.pathComponents.Add(pathPart);
                }
            }
            if(!String.IsNullOrEmpty(fileName))
            {
                // Slashes become backslashes so a folder entry name such as "sub/" matches the
                // "...\sub\" form stored in files.
                this.pathComponents[this.pathComponents.Count - 1].fileName = fileName.Replace('/', '\\');
                if (!this.forward)
                {
                    // Going backward, subfolders come before entries, so this folder's subfolders
                    // were already returned.
                    this.pathComponents[this.pathComponents.Count - 1].foldersDone = true;
                }
            }
        }

        /// <summary>
        /// Content search is off unless the Content criterion is enabled and a pattern was given.
        /// </summary>
        private void initFileContentSearch()
        {
            if ((Utils.UserSettings.UI.SearchCriterionsOfFiles.Value & SearchCriterions.Content) == 0)
            {
                contentPattern = null;
            }
            if (!String.IsNullOrEmpty(this.contentPattern))
            {
                this.contentSearcher = new FileContentSearch(this.contentPattern);
            }
        }

        /// <summary>
        /// Lists the folder once and keeps entries of the requested kind whose name matches
        /// searchRegex. Folder entries get a trailing backslash so the comparer and
        /// findMatchingFilesInFolder can tell them apart. Sorting with filePathComparer fixes the
        /// walk order.
        /// </summary>
        private void loadFiles(PathPart pathPart)
        {
            DirectoryInfo dInfo = new DirectoryInfo(pathPart.physPath);
            List<string> files = new List<string>();
            switch (this.type)
            {
                case SearchTypes.OnlyFiles:
                    foreach (FileInfo fInfo in dInfo.GetFiles())
                    {
                        if (this.searchRegex.IsMatch(fInfo.Name))
                        {
                            files.Add(fInfo.FullName);
                        }
                    }
                    break;
                case SearchTypes.OnlyFolders:
                    foreach (DirectoryInfo subdInfo in dInfo.GetDirectories())
                    {
                        if (this.searchRegex.IsMatch(subdInfo.Name))
                        {
                            files.Add(subdInfo.FullName + "\\");
                        }
                    }
                    break;
                case SearchTypes.BothFilesAndFolders:
                    foreach (FileSystemInfo fsInfo in dInfo.GetFileSystemInfos())
                    {
                        if (this.searchRegex.IsMatch(fsInfo.Name))
                        {
                            if (fsInfo is FileInfo)
                            {
                                files.Add((fsInfo as FileInfo).FullName);
                            }
                            else if (fsInfo is DirectoryInfo)
                            {
                                files.Add((fsInfo as DirectoryInfo).FullName + "\\");
                            }
                        }
                    }
                    break;
            }
            pathPart.files = files.ToArray();
            Array.Sort<string>(pathPart.files, SearchFiles.filePathComparer);
        }

        /// <summary>
        /// Places fileInd so the next step lands just past the base entry. An exact hit points at
        /// the entry itself, which the pre-incrementing loop then skips. Otherwise ~ind is the
        /// insertion point, decremented when going forward. Example: files [A, C] with base B give
        /// insertion point 1; forward sets cursor 0 so C comes next, and backward sets cursor 1 so
        /// A comes next.
        /// </summary>
        private void findFileByName(PathPart pathPart)
        {
            this.loadFiles(pathPart);
            string fullName = Path.Combine(pathPart.physPath, pathPart.fileName);
            int ind = Array.BinarySearch<string>(pathPart.files, fullName, SearchFiles.filePathComparer);
            if (ind < 0)
            {
                ind = ~ind;
                if (this.forward)
                {
                    --ind;
                }
            }
            pathPart.fileInd = ind;
            pathPart.fileName = null;
        }

        /// <summary>
        /// Moves the cursor before reading each entry and stops at the end of the listing or at the
        /// limit. The cursor stays on the last examined entry. Entries that fail a check, or throw
        /// while being checked, are skipped and not counted.
        /// </summary>
        private void findMatchingFilesInFolder(PathPart pathPart)
        {
            int dir = this.forward ? 1 : -1;
            while ((this.forward && (pathPart.fileInd + 1 < pathPart.files.Length) ||
                    !this.forward && (0 < pathPart.fileInd)) &&
                   this.processedFileNumber < this.maxFileNumber) {
                pathPart.fileInd += dir;
                string physPath = pathPart.files[pathPart.fileInd];
                string fileExt = null;
                FileType fType = null;
                bool isDir = physPath.EndsWith(@"\");
                physPath = physPath.TrimEnd('\\');
                string name = Path.GetFileName(physPath);
                // Folder entries need ListFolders permission and file entries need ListFiles
                // permission on the search root.
                if ((isDir && !perms.ListFolders) || (!isDir && !perms.ListFiles)) {
                    continue;
                }
                try
                {
                    FileSystemInfo fsInfo = null;
                    if (isDir)
                    {
                        fsInfo = new DirectoryInfo(physPath);
                    }
                    else
                    {
                        fsInfo = new FileInfo(physPath);
                    }
                    // check whether hide files or not
                    if (Utils.UserSettings.Runtime.IsHideFileWithAttributes && (fsInfo.Attributes & Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue) != 0)
                    {
                        continue;
                    }
                    if (Utils.UserSettings.Main.HideFilesStartingWithDot.Value && name.TrimStart().StartsWith("."))
                    {
                        continue;
                    }
                    // check file properties
                    if (!isDir)
                    {
                        fileExt = fsInfo.Extension;
                        if (!Utils.IsExtensionAllowed(this.perms, fileExt, false))
                        {
                            continue;
                        }
                        // check file content
                        if (!this.isFileContentMatches(physPath))
                        {
                            continue;
                        }
                    }
                    // check details
                    if (!this.isFileDetailsMatches(physPath))
                    {
                        continue;
                    }
                    // check date
                    if (!this.isFileDateMatches(fsInfo))
                    {
                        continue;
                    }
                    // get type
                    if (!isDir)
                    {
                        fType = Utils.PropertiesManager.GetFileType(fileExt);
                    }
                }
                catch
                {
                    continue;
                }
                // found file
                this.result.Add(new JObject(new[] {
                    new JProperty("path", pathPart.virtPath),
                    new JProperty("name", name),
                    new JProperty("icon", isDir ? "Images/folder.png" : "Images/ext/" + fType.getIcon()),
                    new JProperty("icon_normal", isDir ? Utils.GetPathToIcon("folder") : "Images/ext/" + fType.getNormalIcon()),
                    new JProperty("topFolder", topFolder.ToString()),
                    new JProperty("isFolder", isDir)
                }));
                // Only entries actually added count toward maxFileNumber.
                this.processedFileNumber++;
            }
        }

        /// <summary>
        /// Full paths of subfolders sorted ignoring case; unlike loadFiles there is no name filter,
        /// since the walk must enter every allowed folder.
        /// </summary>
        private void loadFolders(PathPart pathPart)
        {
            pathPart.folders = Directory.GetDirectories(pathPart.physPath);
            Array.Sort<string>(pathPart.folders, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same resume positioning as findFileByName, applied to the folders listing.
        /// </summary>
        private void findFolderByName(PathPart pathPart)
        {
            this.loadFolders(pathPart);
            string fullName = Path.Combine(pathPart.physPath, pathPart.folderName);
            int ind = Array.BinarySearch<string>(pathPart.folders, fullName, StringComparer.OrdinalIgnoreCase);
            if (ind < 0)
            {
                ind = ~ind;
                if (this.forward)
                {
                    --ind;
                }
            }
            pathPart.folderInd = ind;
            pathPart.folderName = null;
        }

        /// <summary>
        /// Moves folderInd past disallowed subfolders, pushes the first allowed one and returns
        /// true; returns false when the listing is used up. folderInd stays on the pushed
        /// subfolder, so the scan continues after it once the child is popped.
        /// </summary>
        private bool nextFolder(PathPart pathPart)
        {
            int dir = this.forward ? 1 : -1;
            while ((this.forward && (pathPart.folderInd + 1 < pathPart.folders.Length) ||
                    !this.forward && (0 < pathPart.folderInd)))
            {
                pathPart.folderInd += dir;
                string subfolderPath = pathPart.folders[pathPart.folderInd];
                if (this.isFolderAllowed(subfolderPath))
                {
                    string subfolderName = Path.GetFileName(subfolderPath);
                    PathPart subPathPart = new PathPart();
                    subPathPart.physPath = SearchFiles.combinePath(pathPart.physPath, subfolderName, "\\");
                    subPathPart.virtPath = SearchFiles.combinePath(pathPart.virtPath, subfolderName, "/");
                    this.pathComponents.Add(subPathPart);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pops the current folder; the parent's cursors are unchanged, so it continues where it
        /// stopped.
        /// </summary>
        private void moveToParentFolder()
        {
            if (this.pathComponents.Count > 0)
            {
                this.pathComponents.RemoveAt(this.pathComponents.Count - 1);
            }
        }

        /// <summary>
        /// Avoids a doubled separator. Example: "/" and "aaa" give "/aaa", and "D:\" and "aaa" give
        /// "D:\aaa".
        /// </summary>
        private static string combinePath(string path1, string path2, string separator)
        {
            if (path1.EndsWith(separator))
            {
                return path1 + path2;
            }
            return path1 + separator + path2;
        }

        /// <summary>
        /// Rejects folders with hidden attributes or a dot-prefixed name when those settings are
        /// on, and folders that Utils.IsVersionsDir flags. Any exception counts as a rejection.
        /// </summary>
        private bool isFolderAllowed(string folderPhysPath)
        {
            try
            {
                // A bare drive such as "D:" would name the current directory on that drive, so a
                // backslash is added to mean its root.
                if (folderPhysPath.EndsWith(":"))
                {
                    folderPhysPath += "\\";
                }
                DirectoryInfo dInfo = new DirectoryInfo(folderPhysPath);
                if (Utils.UserSettings.Runtime.IsHideFileWithAttributes && (dInfo.Attributes & Utils.UserSettings.Main.HideFilesWithAttributes.EnumValue) != 0)
                {
                    return false;
                }
                if (Utils.UserSettings.Main.HideFilesStartingWithDot.Value && Path.GetFileName(dInfo.Name).TrimStart().StartsWith("."))
                {
                    return false;
                }
                if (Utils.IsVersionsDir(folderPhysPath))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches when the Details criterion is off or no pattern is set. Otherwise it reads the
        /// "Metadata" alternate stream as a JSON array and matches if any element's "value"
        /// contains the pattern, case-sensitively. Missing metadata, bad JSON or any exception
        /// means no match.
        /// </summary>
        private bool isFileDetailsMatches(string filePhysPath)
        {
            if ((Utils.UserSettings.UI.SearchCriterionsOfFiles.Value & SearchCriterions.Details) == 0 || String.IsNullOrEmpty(this.detailsPattern))
            {
                return true;
            }
            try
            {
                string metaData = Utils.GetAlternateStreamText(filePhysPath, "Metadata");
                if (String.IsNullOrEmpty(metaData))
                {
                    return false;
                }
                JArray arr = JArray.Parse(metaData);
                if (arr == null)
                {
                    return false;
                }
                Utils.FixMetaDataArray(ref arr);
                bool result = false;
                foreach (JToken el in arr)
                {
                    string value = (string)el["value"];
                    if (!String.IsNullOrEmpty(value) && value.Contains(this.detailsPattern))
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// With no bounds every entry matches. Otherwise either the creation time or the last-write
        /// time (UTC) must fall within the inclusive range, so a file created earlier but written
        /// during the range still matches.
        /// </summary>
        private bool isFileDateMatches(FileSystemInfo fsInfo)
        {
            if (dateFrom == null && dateTo == null)
            {
                return true;
            }
            if (fsInfo == null)
            {
                return false;
            }
            try
            {
                bool creationInRange = (this.dateFrom == null || fsInfo.CreationTimeUtc >= this.dateFrom) && (this.dateTo == null || fsInfo.CreationTimeUtc <= this.dateTo);
                bool writeInRange = (this.dateFrom == null || fsInfo.LastWriteTimeUtc >= this.dateFrom) && (this.dateTo == null || fsInfo.LastWriteTimeUtc <= this.dateTo);
                bool result = creationInRange || writeInRange;
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any error while reading counts as no match, so unreadable files are left out whenever a
        /// content pattern is set.
        /// </summary>
        private bool isFileContentMatches(string filePhysPath)
        {
            // check file content pattern
            if (this.contentSearcher == null)
            {
                return true;
            }
            try
            {
                return this.contentSearcher.search(filePhysPath) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public int ProcessedFileNumber
        {
            get { return this.processedFileNumber; }
        }

        /// <summary>
        /// Handles the current folder's entry listing. On the first visit it loads the listing and
        /// places the cursor before the first entry (forward) or after the last (backward), unless
        /// findFileByName already placed it. Returns Stop at the limit, leaving filesDone false.
        /// Errors are swallowed and the listing is marked done.
        /// </summary>
        private Action files() {
            PathPart pathPart = this.pathComponents[this.pathComponents.Count - 1];
            // check files
            if (!pathPart.filesDone) {
                try {
                    if(pathPart.fileName != null)
                    {
                        this.findFileByName(pathPart);
                    }
                    if (pathPart.files == null)
                    {
                        this.loadFiles(pathPart);
                        pathPart.fileInd = this.forward ? -1 : pathPart.files.Length;
                    }
                    if ((this.forward && (pathPart.fileInd + 1 < pathPart.files.Length) ||
                         !this.forward && (0 < pathPart.fileInd)))
                    {
                        this.findMatchingFilesInFolder(pathPart);
                        // if found the limit number of files
                        if (this.processedFileNumber >= maxFileNumber)
                        {
                            return Action.Stop;
                        }
                    }
                }
                catch {
                    // skip errors
                }
                pathPart.filesDone = true;
            }
            return Action.Next;
        }

        /// <summary>
        /// Handles the subfolder listing: returns Restart after pushing the next allowed subfolder,
        /// or marks the listing done and returns Next. Without ListFolders permission on the root,
        /// no subfolder is entered.
        /// </summary>
        private Action folders() {
            PathPart pathPart = this.pathComponents[this.pathComponents.Count - 1];
            // check folders
            if (this.perms.ListFolders && !pathPart.foldersDone) {
                try {
                    if (pathPart.folderName != null)
                    {
                        this.findFolderByName(pathPart);
                    }
                    if (pathPart.folders == null)
                    {
                        this.loadFolders(pathPart);
                        pathPart.folderInd = this.forward ? -1 : pathPart.folders.Length;
                    }
                    if (this.nextFolder(pathPart)) {
                        return Action.Restart;
                    }
                }
                catch {
                    // skip errors
                }
                pathPart.foldersDone = true;
            }
            return Action.Next;
        }

        /// <summary>
        /// Returns at once if the limit is already reached, the pattern is empty or failed, the
        /// root is not found, or the root's permissions do not allow the requested kind of entry.
        /// The walk ends when the stack empties or on Stop.
        /// </summary>
        public void run() {
            if (this.processedFileNumber >= this.maxFileNumber) {
                return;
            }
            if (this.searchRegex == null) {
                return;
            }
            if (!this.checkTopFolder())
            {
                return;
            }
            this.perms = Utils.GetCurrentPermission(this.physicalPath);
            if (!this.perms.ListFiles && !this.perms.ListFolders ||
                this.type == SearchTypes.OnlyFiles && !this.perms.ListFiles ||
                this.type == SearchTypes.OnlyFolders && !this.perms.ListFolders)
            {
                return;
            }
            this.addTopFolder();
            this.addBaseFileFolders();
            this.initFileContentSearch();
            while (this.pathComponents.Count > 0) {
                // Forward handles entries first and then subfolders; backward handles subfolders
                // first and then entries, giving the exact reverse order.
                Action action = this.forward ? this.files() : this.folders();
                if (action != Action.Restart) {
                    if (action == Action.Stop) {
                        return;
                    }
                    action = this.forward ? this.folders() : this.files();
                    if (action != Action.Restart) {
                        if (action == Action.Stop) {
                            return;
                        }
                        // Both halves of this folder are done, so it is popped and the parent
                        // continues.
                        this.moveToParentFolder();
                    }
                }
            }
        }
    }
}
