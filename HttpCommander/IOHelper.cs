using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpCommander
{
    /// <summary>
    /// Contains path and name of file or folder.
    /// </summary>
    public class PathInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PathInfo"/> class.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        public PathInfo(string folder, string name)
        {
            // Both parts must be non-null, since Path.Combine throws otherwise. FullPath is fixed
            // here because the setters are private.
            ParentFolderPath = folder;
            Name = name;

            FullPath = Path.Combine(ParentFolderPath, Name);
        }

        /// <summary>
        /// Gets the full path.
        /// </summary>
        /// <value>The full path.</value>
        public string FullPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the parent folder path.
        /// </summary>
        /// <value>The parent folder path.</value>
        public string ParentFolderPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Contains helper methods for IO <seealso cref="HttpCommander" />.
    /// </summary>
    public static class IOHelper
    {
        #region private readonly static fields
        /// <summary>
        /// Trim characters pattern.
        /// </summary>
        private static readonly char[] TrimPathChars = new char[] { ' ', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        
        /// <summary>
        /// This UNC prefix is for windows shares.
        /// </summary>
        private const string sharePrefix1 = @"\\";
        
        /// <summary>
        /// This UNC prefix may be passed on to libc.
        /// </summary>
        private const string sharePrefix2 = @"//";
        #endregion

        #region readonly constants
        /// <summary>
        /// Size of Windows folders locations.
        /// </summary>
        public static readonly int MAX_PATH = 260;

        /// <summary>
        /// Size of Windows file names.
        /// </summary>
        public static readonly int MAX_FILE_NAME = 256;
        #endregion

        #region private methods

        /// <summary>
        /// Trims the path chars.
        /// </summary>
        /// <param name="str">The string will trimmed.</param>
        /// <returns>The Trimmed string.</returns>
        private static string TrimPathCharacters(this string str)
        {
            // Null passes through as null, and callers test for it.
            if(str == null) { return null; }

            // Whitespace is trimmed at both ends, then trailing spaces and separators are removed;
            // a leading "\\" or "//" stays. For example, " C:\Docs\ " gives "C:\Docs".
            string result = str.Trim().TrimEnd(TrimPathChars);
            if(result.StartsWith(sharePrefix1) || result.StartsWith(sharePrefix2))
                return result;

            return result;
        }

        /// <summary>
        /// Verifies the path for validation and returns path info. Returns full path.
        /// </summary>
        /// <param name="path">The path to verify.</param>
        /// <param name="title">The path title.</param>
        /// <param name="forceVerifyAbsolutePhysicalPath">if set to <c>true</c> then absolute path will be verifyed.</param>
        /// <returns>The path info.</returns>
        private static PathInfo VerifyAndGetPathInfo(string path, string title, bool forceVerifyAbsolutePhysicalPath)
        {
            string t = TrimPathCharacters(path);
            // Null, empty, or only spaces and separators all count as a missing path.
            if(string.IsNullOrEmpty(t)) { throw new ArgumentNullException(title ?? "Path"); }

            // do not allow invalid drives like "c" in the root documents path.
            if(t[t.Length - 1] == Path.VolumeSeparatorChar)
                t += Path.DirectorySeparatorChar;
            
            if(forceVerifyAbsolutePhysicalPath && !Utils.VerifyAbsolutePhysicalPath(path))
                throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", path));

            // For example, "C:\Docs\a.txt" gives the folder "C:\Docs" and the name "a.txt";
            // trailing spaces of the name are dropped.
            return new PathInfo(Path.GetDirectoryName(t), Path.GetFileName(t).TrimEnd()); 
        }
        # endregion

        #region methods
        /// <summary>
        /// Any failure of the lookup, or a blank text, falls back to "Copy".
        /// </summary>
        private static string FileNameCopySuffix
        {
            get
            {
                string res = null;

                try
                { res = Utils.LocalizationsManager.GetString("ServerFileNameCopySuffix"); }
                catch(Exception) { }

                if(res == null || (res = res.Trim()).Length == 0)
                    res = "Copy";

                return res;
            }
        }

        /// <summary>
        /// Determines whether a specified file or folder exists.
        /// </summary>
        /// <param name="path">The path to file or folder.</param>
        /// <returns>True if exists, otherwise false.</returns>
        private static bool Exists(string path)
        {
            // True for a file or a folder, so a new name clashes with neither.
            if(File.Exists(path))
                return true;

            if(Directory.Exists(path))
                return true;

            return false;
        }

        /// <summary>
        /// Validates file or folder new name length.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <param name="name">The name.</param>
        /// <returns>True if length is valid, otherwise false.</returns>
        private static bool IsValidLength(string fullPath, string name)
        {
            // check for length validity
            if((name ?? string.Empty).Length < MAX_FILE_NAME &&
                (fullPath ?? string.Empty).Length < MAX_PATH)
                return true;

            // Both limits are exclusive: a 256-character name or a 260-character path fails.
            return false;
        }

        /// <summary>
        /// The lazy prefix makes the first "(digits)" group win: in "a (2) (5)" the index is 2.
        /// </summary>
        private static readonly Regex fileNameCopyWithIndexPattern = new Regex(@"^.*?\((?<index>\d+)\).*$", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Gets the new path for saving of file or folder (renameing, rewriting or clear new name).
        /// </summary>
        /// <param name="folderPath">The parent folder path.</param>
        /// <param name="fileOrFolderName">The file or folder new name.</param>
        /// <param name="isFolder">
        /// If set to <c>true</c> then <paramref name="fileOrFolderName"/> is folder name otherwise file name.
        /// </param>
        /// <param name="forThisFolderPath">
        /// If set to <c>false</c> then the new file or folder in destination folder will be duplicated
        /// and returned path for saving of new file name otherwise <paramref name="folderPath"/> will
        /// be added (rewrite).
        /// </param>
        /// <returns>The new path to file or folder for saving.</returns>
        /// <exception cref="IOException">
        /// throws when folder already exists for file name or vice versa.
        /// </exception>
        public static string GetNewPath(string folderPath, string fileOrFolderName, bool isFolder, bool forThisFolderPath)
        {
            // full path
            string fullPath = Path.Combine(folderPath, fileOrFolderName);

            // assume there are no duplicate file names are allowed
            // but there may be a folder with same name as a file name.
            // in this case there will be exception as this approach is not supported.
            bool isFileExists = false;
            // A file where a folder is wanted, or a folder where a file is wanted, is refused. The
            // assignment inside the condition keeps the result for the check below.
            if((isFileExists = File.Exists(fullPath)) && isFolder)
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFileWithSameNameAsFolderNameAlreadyExists") ?? "There is already a file with the same name \"{0}\" as the folder name you specified", fileOrFolderName));

            bool isFolderExists = false;
            if((isFolderExists = Directory.Exists(fullPath)) && !isFolder)
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFolderWithSameNameAsFileNameAlreadyExists") ?? "There is already a folder with the same name \"{0}\" as the file name you specified", fileOrFolderName));
            
            // A free name is returned as it is.
            if(!isFileExists && !isFolderExists)
                return fullPath;

            // search origin file extension. set origin name without extension.

            // full with extension
            string originFullName = fileOrFolderName;

            // extenstion behind the full name for files but empty string for folder names
            string fileExt = isFolder ? "" : Path.GetExtension(fileOrFolderName) ?? "";

            // origin only name without extension  (do not use for folder names, can override file extensions and cause the issue)
            string originName = isFolder ? fileOrFolderName : Path.GetFileNameWithoutExtension(fileOrFolderName);

            // When the name is taken in this same folder, the first choice is a copy name, e.g.
            // "a.txt" becomes "a - Copy.txt" with the suffix taken from localization. If that name
            // is taken too, numbering continues from it.
            if(forThisFolderPath)
            {
                // try with copy
                var fileNameSuffix = $" - {FileNameCopySuffix}";
                string n = string.Format("{0}{1}{2}", originName, fileNameSuffix, fileExt);
                fullPath = Path.Combine(folderPath, n);
                // A copy name that would be too long is dropped, and numbering starts from the
                // original name.
                if(IsValidLength(fullPath, n))
                {
                    // check exists
                    if(!Exists(fullPath))
                        return fullPath;

                    // The copy name is taken, so numbers attach to it: "a - Copy (2).txt".
                    originName = $"{originName}{fileNameSuffix}";
                    originFullName = n;
                }
            }

            // default values.
            int index = 2;
            // Without "(n)" numbering starts at 2: "a.txt" becomes "a (2).txt".
            string name = originName + " (";
            string ext = ")";

            // try find exists index.
            Match m = fileNameCopyWithIndexPattern.Match(originName);
            // A name that already holds "(n)" keeps its text around the number and counts on from
            // n + 1, e.g. "a (3)" gives "a (4)" and "a (3) x" gives "a (4) x".
            if(m.Success)
            {
                var g = m.Groups["index"];
                // rewrite.
                name = originName.Substring(0, g.Index);
                ext = originName.Substring(g.Index + g.Value.Length);
                // "(0)" and "(1)" both go to 2. When the digits overflow int, TryParse sets index
                // to 0 and the count starts there.
                if(int.TryParse(g.Value, out index))
                {
                    // at least next.
                    if(++index < 2)
                        index = 2;
                }
            }

            // increment it if exists.
            do
            {
                // ext is ")" or the text after the found number; fileExt is the file extension,
                // which is empty for folders.
                originFullName = $"{name}{index}{ext}{fileExt}";
                // The name is never shortened. A name or path at or over its limit throws, which
                // matches the exclusive limits of IsValidLength.
                if(originFullName.Length >= MAX_FILE_NAME)
                    throw new PathTooLongException(string.Format(@"Length of a name " + (isFolder ? "folder" : "file") + @" ""{0}"" is too long. Maximum value: {1}", originFullName, MAX_FILE_NAME));

                fullPath = Path.Combine(folderPath, originFullName);
                if(fullPath.Length >= MAX_PATH)
                    throw new PathTooLongException(string.Format(@"Length of a path ""{0}"" is too long. Maximum value: {1}", fullPath, MAX_PATH));

                // Counts up until a name is found that is neither a file nor a folder.
                index++;
            } while(Exists(fullPath));

            return fullPath;
        }

        /// <summary>
        /// Clears read only attribute from files and folders recursively.
        /// </summary>
        /// <param name="path">The folder or file path.</param>
        public static void ClearReadOnly(string path)
        {
            if(File.Exists(path))
            {
                try
                {
                    // Normal clears all attributes of the file, hidden and system included. A file
                    // that cannot be changed is skipped silently.
                    File.SetAttributes(path, FileAttributes.Normal);
                }
                catch { }
            }
            else if(Directory.Exists(path))
            {
                try
                {
                    // Only files are changed; folders keep their own attributes.
                    foreach(string entry in Directory.GetFileSystemEntries(path))
                    {
                        ClearReadOnly(entry);
                    }
                }
                catch(Exception excp)
                {
                    // An error is logged and ends the walk of this folder only; the caller does
                    // not see it.
                    ErrorLog.Add(excp);
                }
            }
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="sourceFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        /// <returns>The full path of file moved.</returns>
        public static string FileMove(string sourceFilePath, string destFilePath)
        {
            // Calls the overload without path verification.
            return FileMove(sourceFilePath, destFilePath, false);
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="sourceFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        /// <param name="forceVerifyAbsolutePhysicalPath">
        /// If set to <c>true</c> then verify that <c>source</c> and <c>dest</c> path are physical absolute pathes and throw exception otherwise.
        /// </param>
        /// <returns>The full path of file moved.</returns>
        public static string FileMove(string sourceFilePath, string destFilePath, bool forceVerifyAbsolutePhysicalPath)
        {
            // verify and check for valid path
            // get file info (path to source folder and source file name)
            // must be at least one separator in name, so parent folder will be equals drive name.
            PathInfo pathSource = VerifyAndGetPathInfo(sourceFilePath, "Source file path", forceVerifyAbsolutePhysicalPath);

            // get folder info (path to dest folder and new file name in destination folder)
            // could be duplicate and path to destination folder could be the same as file folder new name too. 
            PathInfo pathDest = VerifyAndGetPathInfo(destFilePath, "Destination file path", forceVerifyAbsolutePhysicalPath);

            string path, destPath;

            // case-insensitive path comparision, then case-sensitive name check to find difference in names (useful on case-sensitive file systems)
            if(string.Equals(pathSource.FullPath, pathDest.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                // Identical name: nothing is moved and the source is not checked.
                if(string.Equals(pathSource.Name, pathDest.Name, StringComparison.Ordinal))
                {
                    return pathDest.FullPath;
                }
                else
                {
                    // A rename that changes only letter case is done in two moves through a
                    // temporary unique name in the same folder. The loop skips names already in
                    // use and any name equal to the target.
                    do
                    {
                        path = Guid.NewGuid().ToString();
                        destPath = Path.Combine(pathDest.ParentFolderPath, path);
                    }
                    while(Exists(destPath) || string.Equals(path, pathDest.Name, StringComparison.OrdinalIgnoreCase)); // another guid may generated the same as request name

                    try
                    {
                        // Setting Normal clears every attribute of the file, not only ReadOnly.
                        File.SetAttributes(pathSource.FullPath, FileAttributes.Normal);
                        File.Move(pathSource.FullPath, destPath);
                    }
                    catch(Exception e)
                    {
                        // A failed first move leaves no temporary file behind.
                        if(File.Exists(destPath))
                        {
                            try { File.Delete(destPath); } catch { }
                        }
                        // The message names the requested path, never the temporary one.
                        throw new Exception(e.Message.Replace(destPath, pathDest.FullPath), e);
                    }

                    try
                    {
                        try
                        {
                            File.Move(destPath, pathDest.FullPath);
                        }
                        catch(Exception e)
                        {
                            // clear destination for retry (if requested once more)
                            if(File.Exists(pathDest.FullPath))
                            {
                                // When the second move fails, a partial target is removed and the
                                // file goes back to its old name, so the request can be repeated.
                                try { File.Delete(pathDest.FullPath); } catch { }
                            }

                            // move the temporary file back
                            if(File.Exists(destPath))
                            {
                                try { File.Move(destPath, pathSource.FullPath); }
                                catch { }
                            }

                            throw new Exception(e.Message.Replace(destPath, pathDest.FullPath), e);
                        }
                    }
                    finally
                    {
                        // clear temp
                        if(File.Exists(destPath))
                            try { File.Delete(destPath); } catch { }
                    }

                    return pathDest.FullPath;
                }
            }

            File.SetAttributes(pathSource.FullPath, FileAttributes.Normal);

            // Never overwrites. GetNewPath picks a free name: the copy name when moving within one
            // folder, a numbered name otherwise. The path actually used is returned and may differ
            // from destFilePath.
            path = GetNewPath(pathDest.ParentFolderPath, pathDest.Name, false, pathDest.ParentFolderPath.Equals(pathSource.ParentFolderPath, StringComparison.OrdinalIgnoreCase));
            File.Move(pathSource.FullPath, path);
            return path;
        }

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <param name="sourceFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        /// <returns>The full path of file copied.</returns>
        public static string FileCopy(string sourceFilePath, string destFilePath)
        {
            return FileCopy(sourceFilePath, destFilePath, false);
        }

        /// <summary>
        /// Copies the file.
        /// </summary>
        /// <param name="sourceFilePath">The source file path.</param>
        /// <param name="destFilePath">The destination file path.</param>
        /// <param name="forceVerifyAbsolutePhysicalPath">
        /// If set to <c>true</c> then verify that <c>source</c> and <c>dest</c> path are physical absolute pathes and throw exception otherwise.
        /// </param>
        /// <returns>The full path of file copied.</returns>
        public static string FileCopy(string sourceFilePath, string destFilePath, bool forceVerifyAbsolutePhysicalPath)
        {
            // verify and check for valid path
            // get file info (path to source folder and source file name)
            // must be at least one separator in name, so parent folder will be equals drive name.
            PathInfo pathSource = VerifyAndGetPathInfo(sourceFilePath, "Source file path", forceVerifyAbsolutePhysicalPath);
            PathInfo pathDest = VerifyAndGetPathInfo(destFilePath, "Destination file path", forceVerifyAbsolutePhysicalPath);

            // get folder info (path to dest folder and new file name in destination folder)
            // could be duplicate and path to destination folder could be the same as file folder new name too. 
            string path = GetNewPath(pathDest.ParentFolderPath, pathDest.Name,
                false,
                pathDest.ParentFolderPath.Equals(pathSource.ParentFolderPath, StringComparison.OrdinalIgnoreCase));

            // No overwrite flag is passed; the path was free when GetNewPath checked it.
            File.Copy(pathSource.FullPath, path);
            return path;
        }

        /// <summary>
        /// Renames the file or folder.
        /// </summary>
        /// <param name="folderPath">The parent folder path.</param>
        /// <param name="oldFileName">The old file name.</param>
        /// <param name="newFileName">The new file name.</param>
        /// <returns>The path of new file name.</returns>
        public static string FileRename(string folderPath, string oldFileName, string newFileName)
        {
            return FileRename(folderPath, oldFileName, newFileName, false);
        }

        /// <summary>
        /// Renames the file or folder.
        /// </summary>
        /// <param name="folderPath">The parent folder path.</param>
        /// <param name="oldFileName">The old file name.</param>
        /// <param name="newFileName">The new file name.</param>
        /// <param name="forceVerifyAbsolutePhysicalPath">
        /// If set to <c>true</c> then verify that <c>source</c> and <c>dest</c> path are physical absolute pathes and throw exception otherwise.
        /// </param>
        /// <returns>The path of new file name.</returns>
        public static string FileRename(string folderPath, string oldFileName, string newFileName, bool forceVerifyAbsolutePhysicalPath)
        {
            // The folder path is fully trimmed; the names lose only trailing whitespace.
            string path = TrimPathCharacters(folderPath);
            string oldName = oldFileName == null ? null : oldFileName.TrimEnd();
            string newName = newFileName == null ? null : newFileName.TrimEnd();

            if(string.IsNullOrEmpty(path)) { throw new ArgumentNullException("Parent folder"); }
            if(string.IsNullOrEmpty(oldName)) { throw new ArgumentNullException("Old file name"); }
            if(string.IsNullOrEmpty(newName)) { throw new ArgumentNullException("New file name"); }

            if(forceVerifyAbsolutePhysicalPath)
            {
                if(!Utils.VerifyAbsolutePhysicalPath(path))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", path));

                // Name checks run only when verification is on.
                Utils.VerifyFileNameWithException(oldName);
                Utils.VerifyFileNameWithException(newName);
            }

            // The move runs without verification. If newName is taken, the copy name is used, e.g.
            // "b - Copy.txt", and that path is returned.
            return FileMove(Path.Combine(path, oldName), Path.Combine(path, newName));
        }

        /// <summary>
        /// Renames the folder.
        /// </summary>
        /// <param name="parentFolderPath">The parent folder path.</param>
        /// <param name="oldFolderName">The old folder name.</param>
        /// <param name="newFolderName">The new folder name.</param>
        public static void FolderRename(string parentFolderPath, string oldFolderName, string newFolderName)
        {
            FolderRename(parentFolderPath, oldFolderName, newFolderName, false);
        }

        /// <summary>
        /// Renames the folder.
        /// </summary>
        /// <param name="parentFolderPath">The parent folder path.</param>
        /// <param name="oldFolderName">The old folder name.</param>
        /// <param name="newFolderName">The new folder name.</param>
        /// <param name="withVerifyPathsAndName">
        /// If set to <c>true</c> then verify that <paramref name="parentFolderPath"/> path are absolute physical and valid file name.
        /// </param>
        public static void FolderRename(string parentFolderPath, string oldFolderName, string newFolderName, bool withVerifyPathsAndName)
        {
            string path = TrimPathCharacters(parentFolderPath);
            string oldName = oldFolderName == null ? null : oldFolderName.TrimEnd();
            string newName = newFolderName == null ? null : newFolderName.TrimEnd();

            if(string.IsNullOrEmpty(path)) { throw new ArgumentNullException("Parent folder"); }
            if(string.IsNullOrEmpty(oldName)) { throw new ArgumentNullException("Old folder name"); }
            if(string.IsNullOrEmpty(newName)) { throw new ArgumentNullException("New folder name"); }

            // "d:" => "d:/"
            if(path[path.Length - 1] == Path.VolumeSeparatorChar)
                path += Path.DirectorySeparatorChar;

            if(withVerifyPathsAndName)
            {
                if(!Utils.VerifyAbsolutePhysicalPath(path))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", path));

                Utils.VerifyFileNameWithException(oldName);
                Utils.VerifyFileNameWithException(newName);
            }

            string source = Path.Combine(path, oldName);
            // Names equal when case is ignored: an exact match does nothing, and a case-only
            // change goes through a temporary folder.
            if(newName.Equals(oldName, StringComparison.OrdinalIgnoreCase))
            {
                // we need case sensative check, to be allowed for systems that accaunts case-sensitive
                if(!newName.Equals(oldName, StringComparison.Ordinal))
                {
                    // clear default destination
                    string dest = Path.Combine(path, newName);
                    string clear, destPath;

                    do
                    {
                        clear = Guid.NewGuid().ToString();
                        destPath = Path.Combine(path, clear);
                    }
                    while(Exists(destPath) || string.Equals(clear, newName, StringComparison.OrdinalIgnoreCase)); // another guid may generated the same as request name

                    try
                    {
                        // Clears file attributes inside the folder before it is moved.
                        ClearReadOnly(source);
                        Directory.Move(source, destPath);
                    }
                    catch(Exception e)
                    {
                        if(Directory.Exists(destPath))
                        {
                            // Delete without recursion removes only an empty folder, and a failure
                            // is ignored.
                            try { Directory.Delete(destPath); } catch { }
                        }
                        throw new Exception(e.Message.Replace(destPath, dest), e);
                    }

                    try
                    {
                        try
                        {
                            Directory.Move(destPath, dest);
                        }
                        catch(Exception e)
                        {
                            // move the temporary folder back
                            if(Directory.Exists(destPath))
                            {
                                // The folder goes back to its old name first, and only then is a
                                // partial target removed.
                                try { Directory.Move(destPath, source); }
                                catch { }
                            }

                            // clear destination folder for retry (if requested once more)
                            if(Directory.Exists(dest))
                            {
                                try { Directory.Delete(dest); } catch { }
                            }

                            throw new Exception(e.Message.Replace(destPath, dest), e);
                        }
                    }
                    finally
                    {
                        // clear temp
                        if(Directory.Exists(destPath))
                            try { Directory.Delete(destPath); } catch { }
                    }
                }
                return;
            }

            // A different name: if a folder of that name exists, the contents are merged into it.
            MoveDirectory(source, Path.Combine(path, newName), true);
        }

        /// <summary>
        /// Moves the folder.
        /// </summary>
        /// <param name="sourcePath">The source folder path.</param>
        /// <param name="destPath">The destination folder path.</param>
        public static void FolderMove(string sourcePath, string destPath)
        {
            FolderMove(sourcePath, destPath, false);
        }

        /// <summary>
        /// Moves the folder.
        /// </summary>
        /// <param name="sourcePath">The source folder path.</param>
        /// <param name="destPath">The destination folder path.</param>
        /// <param name="withVerifyPaths">If set to <c>true</c> then verify that <c>source</c> and <c>dest</c> path are absolute physical paths.</param>
        public static void FolderMove(string sourcePath, string destPath, bool withVerifyPaths)
        {
            string source = TrimPathCharacters(sourcePath);
            string target = TrimPathCharacters(destPath);

            // sanity checks
            if (String.IsNullOrEmpty(source))
                throw new ArgumentNullException("Source folder path");

            if (String.IsNullOrEmpty(target))
                throw new ArgumentNullException("Destination folder path");

            // "D:" becomes "D:\", the root of the drive rather than its current folder.
            if (source[source.Length - 1] == Path.VolumeSeparatorChar)
                source += Path.DirectorySeparatorChar;

            if (target[target.Length - 1] == Path.VolumeSeparatorChar)
                target += Path.DirectorySeparatorChar;

            if (withVerifyPaths)
            {
                if (!Utils.VerifyAbsolutePhysicalPath(source))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", source));

                if (!Utils.VerifyAbsolutePhysicalPath(target))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", target));
            }

            // The same path is refused. The message shows the last segment, or the whole path for
            // a root.
            if (String.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFolderMoveAlreadeExists") ?? "The destination folder \"{0}\" is the same as the source folder", string.IsNullOrEmpty(Path.GetFileName(target)) ? target : Path.GetFileName(target)));

            // Merge mode; the check against moving into a subfolder happens there.
            MoveDirectory(source, target, true);
        }

        /// <summary>
        /// Moves the directory with checking of device id. If devices are different will be needed to copy items and delete original folder.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        static void MoveDirectoryWithCheckVolumeID(string source, string dest)
        {
            // compare volume id (actual volume names or GUIDs)
            if (String.Equals(Utils.GetVolumeGUID(source), Utils.GetVolumeGUID(dest), StringComparison.OrdinalIgnoreCase))
            {
                // Directory.Move works only within one volume, so across volumes the tree is
                // copied and the source is deleted recursively. The destination must not exist
                // here.
                Directory.Move(source, dest);
            }
            else
            {
                // copy
                CopyDirectory(source, dest, false); // caller guarantees ensures proper path trims
                // delete
                Directory.Delete(source, true); // recursive
            }
        }

        /// <summary>
        /// Moves the directory with merging.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        public static void MoveDirectoryWithMerge(string source, string dest)
        {
            MoveDirectory(source, dest, true);
        }

        /// <summary>
        /// Moves the directory with replacing.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        public static void MoveDirectoryWithReplace(string source, string dest)
        {
            MoveDirectory(source, dest, false);
        }

        /// <summary>
        /// Moves the directory with remove all items of destionation and merging new items.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        /// <param name="mergeOrOverwrite">
        /// If set to <c>true</c> when <paramref name="dest"/> folder is already exists,
        /// items from <paramref name="source"/> will be merged into it, otherwise destination folder will be removed and replaced by source folder.
        /// </param>
        /// <exception cref="IOException">Destination folder is exists and contains file with the same name as folder name.</exception>
        /// <exception cref="PasteToSubfolderException">Copying or moving folder to it's subfolder and will create circular link.</exception>
        public static void MoveDirectory(string source, string dest, bool mergeOrOverwrite)
        {
            MoveDirectory(source, dest, mergeOrOverwrite, false);
        }

        /// <summary>
        /// Moves the directory with remove all items of destionation and merging new items.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        /// <param name="mergeOrOverwrite">
        /// If set to <c>true</c> when <paramref name="dest"/> folder is already exists,
        /// items from <paramref name="source"/> will be merged into it, otherwise destination folder will be removed and replaced by source folder.
        /// </param>
        /// <param name="needTrimAndCompare">If set to <c>true</c> then <c>source</c> and <c>dest</c> will be trimmed and compared.</param>
        /// <exception cref="IOException">Destination folder is exists and contains file with the same name as folder name.</exception>
        /// <exception cref="PasteToSubfolderException">Copying or moving folder to it's subfolder and will create circular link.</exception>
        public static void MoveDirectory(string source, string dest, bool mergeOrOverwrite, bool needTrimAndCompare)
        {
            // With needTrimAndCompare, the trimmed dest is stored by this check and used from here
            // on.
            if (File.Exists(needTrimAndCompare ? (dest = TrimPathCharacters(dest)) : dest))
            {
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFileWithSameNameAsFolderNameAlreadyExists") ?? "There is already a file with the same name \"{0}\" as the folder name you specified", string.IsNullOrEmpty(Path.GetFileName(dest)) ? dest : Path.GetFileName(dest)));
            }

            // Because of the short-circuit, source is trimmed only when needTrimAndCompare is
            // true.
            if (needTrimAndCompare && String.Equals(source = TrimPathCharacters(source), dest, StringComparison.OrdinalIgnoreCase))
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFolderMoveAlreadeExists") ?? "The destination folder \"{0}\" is the same as the source folder", string.IsNullOrEmpty(Path.GetFileName(dest)) ? dest : Path.GetFileName(dest)));

            // copy&paste to subfolder prohibition check
            if (dest.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new PasteToSubfolderException();

            if (needTrimAndCompare)
            {
                if (source[source.Length - 1] == Path.VolumeSeparatorChar)
                    source += Path.DirectorySeparatorChar;

                if (dest[dest.Length - 1] == Path.VolumeSeparatorChar)
                    dest += Path.DirectorySeparatorChar;
            }

            // Replace mode removes the whole destination first, read-only files included.
            if (Directory.Exists(dest) && !mergeOrOverwrite)
            {
                ClearReadOnly(dest);
                Directory.Delete(dest, true);
            }

            // A missing destination takes the whole tree in a single move.
            if (!Directory.Exists(dest))
            {
                MoveDirectoryWithCheckVolumeID(source, dest);
                return;
            }
            string targetFile;
            foreach (string fsItem in Directory.GetFileSystemEntries(source))
            {
                targetFile = Path.Combine(dest, Path.GetFileName(fsItem));
                if (Directory.Exists(fsItem))
                {
                    // Subfolders recurse with the same mode and no trimming.
                    MoveDirectory(fsItem, targetFile, mergeOrOverwrite, false);
                }
                else if (File.Exists(fsItem))
                {
                    if (mergeOrOverwrite)
                    {
                        // Merge never overwrites: a taken name gets a number, so "a.txt" arrives
                        // as "a (2).txt".
                        FileMove(fsItem, targetFile);
                    }
                    else
                    {
                        // remove the destination file if it exists before replacing it.
                        if(File.Exists(targetFile))
                        {
                            File.SetAttributes(targetFile, FileAttributes.Normal);
                            File.Delete(targetFile);
                        }

                        File.Move(fsItem, targetFile);
                    }
                }
            }

            // This delete is not recursive, so it throws if anything is still inside source.
            if (Directory.Exists(source))
            {
                ClearReadOnly(source);
                Directory.Delete(source);
            }
        }

        /// <summary>
        /// Copies the folder.
        /// </summary>
        /// <param name="sourcePath">The source folder path.</param>
        /// <param name="destpath">The destination folder path.</param>
        public static void FolderCopy(string sourcePath, string destpath)
        {
            FolderCopy(sourcePath, destpath, false);
        }

        /// <summary>
        /// Copies the folder.
        /// </summary>
        /// <param name="sourcePath">The source folder path.</param>
        /// <param name="destPath">The destination folder path.</param>
        /// <param name="forceVerifyAbsolutePhysicalPath">
        /// If set to <c>true</c> then verify that <c>source</c> and <c>dest</c> path are physical absolute pathes and throw exception otherwise.
        /// </param>
        public static void FolderCopy(string sourcePath, string destPath, bool forceVerifyAbsolutePhysicalPath)
        {
            string source = TrimPathCharacters(sourcePath);
            string target = TrimPathCharacters(destPath);

            // sanity checks

            if (String.IsNullOrEmpty(source))
                throw new ArgumentNullException("Source folder path");

            if (String.IsNullOrEmpty(target))
                throw new ArgumentNullException("Destination folder path");

            if (source[source.Length - 1] == Path.VolumeSeparatorChar)
                source += Path.DirectorySeparatorChar;

            if (target[target.Length - 1] == Path.VolumeSeparatorChar)
                target += Path.DirectorySeparatorChar;

            if (forceVerifyAbsolutePhysicalPath)
            {
                if (!Utils.VerifyAbsolutePhysicalPath(source))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", source));

                if (!Utils.VerifyAbsolutePhysicalPath(target))
                    throw new ArgumentException(string.Format(Utils.LocalizationsManager?.GetString("ServerInvalidAbsolutePath") ?? "Invalid absolute path \"{0}\"", target));
            }

            // comparision check is embedded in the copy folder method.
            CopyDirectory(source, target, true, true);
        }

        /// <summary>
        /// Copy the destination folder directory keeping the destination folder entirely (removing old first).
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        public static void CopyDirectoryWithReplace(string source, string dest)
        {
            CopyDirectory(source, dest, false);
        }

        /// <summary>
        /// Copy the destination folder overwriting it's items
        /// to the destination folder.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        public static void CopyDirectoryWithMerge(string source, string dest)
        {
            CopyDirectory(source, dest, true);
        }


        /// <summary>
        /// Copies the directory.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        /// <param name="mergeOrOverwrite">
        /// If set to <c>true</c> when <paramref name="dest"/> folder is already exists.
        /// New items from <paramref name="source"/> will be added to it skipping ReadOnly attribute for existin files and rewriting them (if any),
        /// otherwise destination folder will be entirely removed and it's items deleted.
        /// Files from source with changed content will overwrite destination, those existed already but were read-only
        /// will replace them and while read-only attributes will be preserved.
        /// </param>
        /// <exception cref="IOException">Destination folder is exists and contains file with the same name as folder name.</exception>
        /// <exception cref="PasteToSubfolderException">Copying or moving folder to it's subfolder and will create circular link.</exception>
        public static void CopyDirectory(string source, string dest, bool mergeOrOverwrite)
        {
            CopyDirectory(source, dest, mergeOrOverwrite, false);
        }

        /// <summary>
        /// Copies the directory.
        /// </summary>
        /// <param name="source">The source folder path.</param>
        /// <param name="dest">The destination folder path.</param>
        /// <param name="mergeOrOverwrite">
        /// If set to <c>true</c> when <paramref name="dest"/> folder is already exists.
        /// New items from <paramref name="source"/> will be added to it skipping ReadOnly attribute for existin files and rewriting them (if any),
        /// otherwise destination folder will be entirely removed and it's items deleted.
        /// Files from source with changed content will overwrite destination, those existed already but were read-only
        /// will replace them and while read-only attributes will be preserved.
        /// </param>
        /// <param name="needTrimAndCompare">If set to <c>true</c> then <c>source</c> and <c>dest</c> will be trim and compared and for merging the folder with the same name will created.</param>
        /// <exception cref="IOException">Destination folder is exists and contains file with the same name as folder name.</exception>
        /// <exception cref="PasteToSubfolderException">Copying or moving folder to it's subfolder and will create circular link.</exception>
        public static void CopyDirectory(string source, string dest, bool mergeOrOverwrite, bool needTrimAndCompare)
        {
            // common checks
            if(File.Exists(needTrimAndCompare ? (dest = TrimPathCharacters(dest)) : dest))
                throw new IOException(string.Format(Utils.LocalizationsManager?.GetString("ServerFileWithSameNameAsFolderNameAlreadyExists") ?? "There is already a file with the same name \"{0}\" as the folder name you specified", Path.GetFileName(dest)));

            // The trimmed source is used for this check but is stored only below.
            if(dest.StartsWith((needTrimAndCompare ? TrimPathCharacters(source) : source) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new PasteToSubfolderException();

            if(needTrimAndCompare)
            {
                source = TrimPathCharacters(source);

                // same folder case - merge copy should be done with dest path name reallocation
                if(string.Equals(source, dest, StringComparison.OrdinalIgnoreCase))
                {
                    // Copying a folder onto itself: merge mode creates "X - Copy" or "X - Copy
                    // (n)", while replace mode does nothing.
                    if(mergeOrOverwrite)
                    {
                        // simple validity check of source folder.
                        if(source[source.Length - 1] == Path.VolumeSeparatorChar)
                            source += Path.DirectorySeparatorChar;

                        if(dest[dest.Length - 1] == Path.VolumeSeparatorChar)
                            dest += Path.DirectorySeparatorChar;

                        // "some folder - copy" or "some folder - copy (n+1)"
                        dest = GetNewPath(Path.GetDirectoryName(dest), Path.GetFileName(dest), true, true);

                        // The new path does not exist, so the copy makes a fresh folder.
                        CopyDirectory(source, dest, mergeOrOverwrite);
                    }
                    // return in either case
                    return;
                }

                if(source[source.Length - 1] == Path.VolumeSeparatorChar)
                    source += Path.DirectorySeparatorChar;

                if(dest[dest.Length - 1] == Path.VolumeSeparatorChar)
                    dest += Path.DirectorySeparatorChar;
            }
            
            // Replace mode deletes the destination tree first, read-only files included.
            if(Directory.Exists(dest) && !mergeOrOverwrite)
            {
                ClearReadOnly(dest);
                Directory.Delete(dest, true);
            }

            if(!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            string destFilePath;
            foreach(string fsItem in Directory.GetFileSystemEntries(source))
            {
                destFilePath = Path.Combine(dest, Path.GetFileName(fsItem));
                if(Directory.Exists(fsItem))
                    CopyDirectory(fsItem, destFilePath, mergeOrOverwrite, false);
                else if(File.Exists(fsItem))
                {
                    if(mergeOrOverwrite)
                    {
                        // Merge never overwrites: a taken name gets a number, e.g. "a (2).txt".
                        FileCopy(fsItem, destFilePath);
                    }
                    else
                    {
                        // Replace mode allows overwriting.
                        File.Copy(fsItem, destFilePath, true);
                    }
                }
            }
        }
        #endregion public methods

        #region Exceptions
        /// <summary>
        /// Exception will threw in the instanse when required copy and paste folders to subfolder named the same
        /// and will create the circular link.
        /// </summary>
        public class PasteToSubfolderException : Exception
        {
            /// <summary>
            /// Carries no message; callers tell this case apart by its type.
            /// </summary>
            public PasteToSubfolderException() : base() { }
        }
        #endregion Exceptions
    }
}
