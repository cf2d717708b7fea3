/*
 * Holds listing data for files and folders and orders them for display. FileEntryInfo and
 * DirectoryEntryInfo carry names, dates, an optional metadata value and, for files, a size and a
 * lazily resolved file type. FileSystemEntryInfoComparer sorts a mix of both by a chosen column
 * and direction, always placing folders ahead of files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;

namespace HttpCommander
{
    #region FileSystemEntryInfo
    abstract class FileSystemEntryInfo
    {
        internal string Name;
        internal DateTime DateModified;
        internal DateTime DateCreated;
        internal DateTime DateAccessed;
        /// <summary>
        /// Value of a non-standard detail column, compared as a string when the comparer sorts by a
        /// column outside the well-known list.
        /// </summary>
        internal string MetadataValue;
        internal bool IsShortcut;

        protected internal FileSystemEntryInfo(string name)
        {
            Name = name;
        }

        internal abstract FileType Type
        {
            get;
        }

        internal abstract bool IsFolder
        {
            get;
        }
    }
    #endregion

    #region FileEntryInfo
    sealed class FileEntryInfo : FileSystemEntryInfo
    {
        private FileType type;

        internal long Size;

        internal override bool IsFolder
        {
            get { return false; }
        }

        /// <summary>
        /// Resolved from the extension on first use and cached; a null result is looked up again on
        /// the next call. Folders return null instead.
        /// </summary>
        internal override FileType Type
        {
            get
            {
                if (type == null)
                    type = Utils.PropertiesManager.GetFileType(Path.GetExtension(Name));

                return type;
            }
        }

        internal FileEntryInfo(string name)
            : base(name)
        { }
    }
    #endregion

    #region DirectoryEntryInfo

    sealed class DirectoryEntryInfo : FileSystemEntryInfo
    {
        internal override bool IsFolder
        {
            get { return true; }
        }

        internal override FileType Type
        {
            get { return null; }
        }

        internal DirectoryEntryInfo(string name)
            : base(name)
        { }
    }
    #endregion

    #region FileSystemEntryInfoComparer
    sealed class FileSystemEntryInfoComparer : IComparer<FileSystemEntryInfo>
    {
        internal string Order
        {
            get;
            private set;
        }

        internal bool IsWellKnownOrder
        {
            get;
            private set;
        }

        private int dir = 1;

        /// <summary>
        /// The order is trimmed, lowercased and matched against the well-known columns, and a null
        /// or blank order never matches. Any other value is replaced by GetAvailableDetailTitle of
        /// the untrimmed argument, and an empty result means sorting by name. direction true
        /// negates every column result, giving descending order.
        /// </summary>
        public FileSystemEntryInfoComparer(string order, bool direction)
        {
            if (!string.IsNullOrEmpty(order) && order.Trim().Length > 0)
                Order = order.Trim().ToLower();

            dir = (direction) ? -1 : 1;
            IsWellKnownOrder = wellKnownOrders.Contains(Order, StringComparer.OrdinalIgnoreCase);

            if (!IsWellKnownOrder)
            {
                Order = Utils.UserSettings.Runtime.GetAvailableDetailTitle(order);
            }
        }

        /// <summary>
        /// Folder-versus-file pairs are decided first and ignore direction, so folders stay on top
        /// in both orders. Example with direction true and order name: files a and b compare to -1,
        /// times -1 gives 1, so b sorts first.
        /// </summary>
        public int Compare(FileSystemEntryInfo x, FileSystemEntryInfo y)
        {
            if (x.IsFolder && !y.IsFolder)
                return -1;
            else
            {
                if (y.IsFolder && !x.IsFolder)
                    return 1;
            }

            if (IsWellKnownOrder)
            {
                switch (Order)
                {
                    case "name":
                        return dir * x.Name.CompareTo(y.Name);
                    case "datemodified":
                        return dir * x.DateModified.CompareTo(y.DateModified);
                    case "datecreated":
                        return dir * x.DateCreated.CompareTo(y.DateCreated);
                    case "dateaccessed":
                        return dir * x.DateAccessed.CompareTo(y.DateAccessed);
                    case "type":
                        // Both entries are folders here, since mixed pairs returned earlier, and
                        // folders have no type to compare.
                        if (x.IsFolder)
                            return 0;
                        else
                            return dir * x.Type.Type.CompareTo(y.Type.Type);
                    case "size":
                        if (x is DirectoryEntryInfo || y is DirectoryEntryInfo)
                            return 0;
                        else
                            return dir * (x as FileEntryInfo).Size.CompareTo((y as FileEntryInfo).Size);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(Order))
                {
                    return dir * x.Name.CompareTo(y.Name);
                }
                else
                {
                    //metadata
                    return dir * x.MetadataValue.CompareTo(y.MetadataValue);
                }
            }

            // Reached only when no case of the switch matches.
            return 0;
        }

        static readonly string[] wellKnownOrders = new string[]{
                "name",
                "datemodified",
                "datecreated",
                "dateaccessed",
                "type",
                "size"
            };
    }
    #endregion
}
