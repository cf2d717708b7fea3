/*
 * Comparers for sorting the file list. Each FileSystemInfoComparer subclass supplies only a
 * primary key in CompareKeys. Compare breaks ties by name, ordinal and case-insensitive, then
 * negates the whole result for a descending variant. Each Desc class is its Asc class built
 * through the protected constructor with true. MetaDataTitleComparer stands apart and compares
 * plain strings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HttpCommander
{
    /// <summary>Orders of the file list: by name, dates, type (extension) and size, ascending and descending.</summary>
    public abstract class FileSystemInfoComparer : IComparer<FileSystemInfo>
    {
        /// <summary>
        /// Set once per instance, so one comparer object always sorts in a single direction.
        /// </summary>
        private readonly bool descending;

        protected FileSystemInfoComparer(bool descending)
        {
            this.descending = descending;
        }

        protected abstract int CompareKeys(FileSystemInfo x, FileSystemInfo y);

        public int Compare(FileSystemInfo x, FileSystemInfo y)
        {
            // Example: two files of 10 bytes each, "b.txt" and "a.txt", tie on size and fall back
            // to their names, so a.txt comes first ascending and b.txt first descending, since the
            // tie-break is negated too.
            int result = CompareKeys(x, y);
            if (result == 0)
                result = string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            return descending ? -result : result;
        }

        protected static long Size(FileSystemInfo fsi)
        {
            var file = fsi as FileInfo;
            // Directories count as size 0, so under size ordering they gather with empty files and
            // are ordered among them by name.
            return file != null ? file.Length : 0;
        }
    }

    public class NameComparerAsc : FileSystemInfoComparer
    {
        public NameComparerAsc() : this(false) { }
        protected NameComparerAsc(bool descending) : base(descending) { }
        /// <summary>
        /// There is no primary key, so the name order comes entirely from the tie-break in Compare.
        /// </summary>
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return 0; }
    }

    public class NameComparerDesc : NameComparerAsc
    {
        public NameComparerDesc() : base(true) { }
    }

    public class DateComparerAsc : FileSystemInfoComparer
    {
        public DateComparerAsc() : this(false) { }
        protected DateComparerAsc(bool descending) : base(descending) { }
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return x.LastWriteTime.CompareTo(y.LastWriteTime); }
    }

    public class DateComparerDesc : DateComparerAsc
    {
        public DateComparerDesc() : base(true) { }
    }

    public class DateCreatedComparerAsc : FileSystemInfoComparer
    {
        public DateCreatedComparerAsc() : this(false) { }
        protected DateCreatedComparerAsc(bool descending) : base(descending) { }
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return x.CreationTime.CompareTo(y.CreationTime); }
    }

    public class DateCreatedComparerDesc : DateCreatedComparerAsc
    {
        public DateCreatedComparerDesc() : base(true) { }
    }

    public class DateAccessedComparerAsc : FileSystemInfoComparer
    {
        public DateAccessedComparerAsc() : this(false) { }
        protected DateAccessedComparerAsc(bool descending) : base(descending) { }
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return x.LastAccessTime.CompareTo(y.LastAccessTime); }
    }

    public class DateAccessedComparerDesc : DateAccessedComparerAsc
    {
        public DateAccessedComparerDesc() : base(true) { }
    }

    public class TypeComparerAsc : FileSystemInfoComparer
    {
        public TypeComparerAsc() : this(false) { }
        protected TypeComparerAsc(bool descending) : base(descending) { }
        /// <summary>
        /// Extension is empty for names without a dot, so such entries come first in ascending
        /// order.
        /// </summary>
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return string.Compare(x.Extension, y.Extension, StringComparison.OrdinalIgnoreCase); }
    }

    public class TypeComparerDesc : TypeComparerAsc
    {
        public TypeComparerDesc() : base(true) { }
    }

    public class SizeComparerAsc : FileSystemInfoComparer
    {
        public SizeComparerAsc() : this(false) { }
        protected SizeComparerAsc(bool descending) : base(descending) { }
        protected override int CompareKeys(FileSystemInfo x, FileSystemInfo y) { return Size(x).CompareTo(Size(y)); }
    }

    public class SizeComparerDesc : SizeComparerAsc
    {
        public SizeComparerDesc() : base(true) { }
    }

    /// <summary>Orders metadata values (the keys of Array.Sort) as text.</summary>
    public class MetaDataTitleComparer : IComparer<string>
    {
        private readonly bool descending;

        public MetaDataTitleComparer(bool descending)
        {
            this.descending = descending;
        }

        public int Compare(string x, string y)
        {
            // Uses the current culture and ignores case, unlike the ordinal name tie-break above;
            // string.Compare places null before any string, so entries without a value come first
            // in ascending order.
            int result = string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
            return descending ? -result : result;
        }
    }
}
