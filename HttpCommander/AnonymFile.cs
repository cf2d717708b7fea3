using System;
using System.Collections.Generic;

namespace HttpCommander
{
    /// <summary>A file opened to an outside service (viewer or editor) under a key, with the permission of its owner.</summary>
    public class AnonymFile
    {
        public string Key { get; set; }

        public string FilePath { get; set; }

        /// <summary>The physical root folder the file was opened from.</summary>
        public string RootFolder { get; set; }

        public Permission UserPermission { get; set; }

        public string KeyAsString()
        {
            return Key;
        }
    }

    /// <summary>The files opened to outside services, by key.</summary>
    public sealed class AnonymFileCollection
    {
        /// <summary>
        /// One instance for the process; all access goes through the lock on files.
        /// </summary>
        private static readonly AnonymFileCollection instance = new AnonymFileCollection();
        /// <summary>
        /// Keys ignore case: "ab" and "AB" name the same file.
        /// </summary>
        private readonly Dictionary<string, AnonymFile> files = new Dictionary<string, AnonymFile>(StringComparer.OrdinalIgnoreCase);

        public static AnonymFileCollection Instance
        {
            get { return instance; }
        }

        /// <summary>The file of the key, null when there is none.</summary>
        public AnonymFile GetFile(string key)
        {
            AnonymFile file;
            lock (files)
                return key != null && files.TryGetValue(key, out file) ? file : null;
        }

        public void DeleteFile(string key)
        {
            // Dictionary.Remove throws on null, so null is passed as the empty string instead.
            lock (files)
                files.Remove(key ?? string.Empty);
        }
    }
}
