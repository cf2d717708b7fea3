/*
 * Keeps a per-file history of who created or changed a file, stored as XML in an NTFS alternate
 * data stream named "Modifications" on the file itself. OnCreate and OnChange build a
 * FileModificationItem for the current user, the file length and a virtual path. They add it to a
 * collection that is either passed in or read by Load, then write the whole collection back with
 * Save. FileModificationsCollection keeps items sorted newest first whatever order they arrive in.
 * OnCreate, OnChange and AddModification do nothing when the WriteFileModificationsMetadata
 * setting is off, and Load and Save log failures to ErrorLog instead of throwing them.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using HttpCommander;
using System.Globalization;
using Trinet.Core.IO.Ntfs;
using System.Collections;
using System.IO;

namespace HttpCommander
{
    public class FileModificationItem
    {
        /// <summary>
        /// Gives a Created entry stamped now with size 0 and no path; XmlSerializer needs a public
        /// parameterless constructor to rebuild items before it sets the public properties.
        /// </summary>
        public FileModificationItem() : this(AccountUtils.CurrentUserName,
            FileModificationsTypes.Created, DateTime.Now, 0, null)
        { }

        public FileModificationItem(string userName, FileModificationsTypes type, long size, string path)
            : this(userName, type, DateTime.Now, size, path)
        { }

        public FileModificationItem(string userName, FileModificationsTypes type, DateTime date, long size, string path)
        {
            // A null or empty user name falls back to the user-friendly form of the current
            // account name.
            UserName = (string.IsNullOrEmpty(userName)) ? AccountUtils.CurrentUserNameUserFriendly : userName;
            Type = type;
            Date = date;
            Size = size;
            Path = path;
        }

        public string UserName { get; set; }
        public FileModificationsTypes Type { get; set; }
        public DateTime Date { get; set; }
        public long Size { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// The ordering operators compare only Date. The null checks are reference checks because
        /// == is not overloaded, and a null item counts as earlier than any item: null &lt; x and
        /// null &lt;= x are true, x &gt; null and x &gt;= null are true, and two nulls are equal
        /// for &lt;= and &gt;=.
        /// </summary>
        public static bool operator <(FileModificationItem lhs, FileModificationItem rhs)
        {
            if (lhs == null)
                return !(rhs == null);

            if (rhs == null)
                return false;

            return lhs.Date < rhs.Date;
        }

        public static bool operator >(FileModificationItem lhs, FileModificationItem rhs)
        {
            if (lhs == null)
                return !(rhs == null) && false;

            if (rhs == null)
                return true;

            return lhs.Date > rhs.Date;
        }

        public static bool operator <=(FileModificationItem lhs, FileModificationItem rhs)
        {
            if (lhs == null)
                return (rhs != null) || true;

            if (rhs == null)
                return false;

            return lhs.Date <= rhs.Date;
        }

        public static bool operator >=(FileModificationItem lhs, FileModificationItem rhs)
        {
            if (lhs == null)
                return (rhs == null);

            if (rhs == null)
                return true;

            return lhs.Date >= rhs.Date;
        }

        public enum FileModificationsTypes
        {
            Created,
            Modified,
        }
    }

    public class FileModificationsCollection : IEnumerable<FileModificationItem>
    {
        /// <summary>
        /// Kept in descending Date order, so First is the newest entry and Last the oldest.
        /// </summary>
        LinkedList<FileModificationItem> coll = new LinkedList<FileModificationItem>();

        public FileModificationsCollection()
        {
        }

        /// <summary>
        /// A record not older than the head goes to the front, so among equal dates the latest
        /// addition comes first. Otherwise the scan skips every newer node and inserts before the
        /// first node with an equal or older date, or appends when none is left. Example with dates
        /// 10, 8, 5: adding 7 skips 10 and 8 and lands before 5; adding 3 finds no node and is
        /// appended.
        /// </summary>
        public void Add(FileModificationItem rec)
        {
            if (coll.Count == 0)
            {
                coll.AddFirst(rec);
                return;
            }

            if (coll.First.Value <= rec)
            {
                coll.AddFirst(rec);
                return;
            }

            LinkedListNode<FileModificationItem> item = coll.First;
            while (item != null && item.Value > rec)
                item = item.Next;

            if (item == null)
            {
                coll.AddLast(rec);
                return;
            }

            coll.AddBefore(item, rec);
        }

        public int Count
        {
            get
            {
                return coll.Count;
            }
        }

        /// <summary>
        /// Returns the oldest entry, or null when the collection is empty.
        /// </summary>
        public FileModificationItem Last
        {
            get
            {
                if (coll != null && coll.Count > 0)
                    return coll.Last.Value;

                return null;
            }
        }

        /// <summary>
        /// XmlSerializer writes the list through this enumerator and reads it back through the
        /// public Add, so deserialized items are sorted again by Add.
        /// </summary>
        public IEnumerator<FileModificationItem> GetEnumerator()
        {
            return coll.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return coll.GetEnumerator();
        }
    }

    public static class FileModifications
    {
        static FileModifications()
        {
        }

        public static FileModificationsCollection Load(string filePath)
        {
            Exception error;

            return Load(filePath, out error);
        }

        /// <summary>
        /// Returns null, with the exception in error and in the log, when the file is missing or
        /// any step throws. Returns an empty collection when the stream text is null or empty.
        /// </summary>
        public static FileModificationsCollection Load(string filePath, out Exception error)
        {
            error = null;
            FileModificationsCollection coll = null;

            try
            {
                if (File.Exists(filePath))
                {
                    string xmlModifications = Utils.GetAlternateStreamTextWithExceptions(filePath, "Modifications");
                    coll = new FileModificationsCollection();

                    if (!string.IsNullOrEmpty(xmlModifications))
                    {
                        using (StringReader reader = new StringReader(xmlModifications))
                        {
                            XmlSerializer ser = new XmlSerializer(typeof(FileModificationsCollection));
                            // The empty collection created above is replaced here and remains only
                            // when there is no XML to read.
                            coll = (FileModificationsCollection)ser.Deserialize(reader);
                        }
                    }
                }
                else
                {
                    error = new FileNotFoundException(Utils.LocalizationsManager.GetString("ServerPathNotFound"), filePath);
                    ErrorLog.Add(error);
                }
            }
            catch (Exception ex)
            {
                error = ex;
                ErrorLog.Add(ex);
            }

            return coll;
        }

        /// <summary>
        /// An empty or null collection deletes the stream instead of writing it, so an empty
        /// history leaves no stream behind. The XML is written with the invariant culture. A
        /// missing file and any exception are only logged, so callers never see an error from here.
        /// </summary>
        private static void Save(string filePath, FileModificationsCollection coll)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    if (coll == null || coll.Count == 0)
                    {
                        Utils.DeleteAlternateStreamTextWithExceptions(filePath, "Modifications");
                    }
                    else
                    {
                        XmlSerializer ser = new XmlSerializer(typeof(FileModificationsCollection));
                        StringBuilder sb = new StringBuilder();

                        using (StringWriter writer = new StringWriter(sb, CultureInfo.InvariantCulture))
                        {
                            ser.Serialize(writer, coll);
                        }

                        Utils.RewriteStreamWithExceptions(filePath, "Modifications", sb.ToString());
                    }
                }
                else
                {
                    ErrorLog.Add(new FileNotFoundException(Utils.LocalizationsManager.GetString("ServerPathNotFound"), filePath));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }
        }

        /// <summary>
        /// coll is passed by reference so that a collection created here for a null input reaches
        /// the caller, which then saves it.
        /// </summary>
        private static void AddModification(ref FileModificationsCollection coll, FileModificationItem rec)
        {
            if (!Utils.UserSettings.UI.WriteFileModificationsMetadata.Value)
                return;

            try
            {
                if (coll == null)
                    coll = new FileModificationsCollection();

                coll.Add(rec);
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }
        }

        public static void OnCreate(string filePath, string virtualPath)
        {
            OnCreate(filePath, virtualPath, null);
        }

        public static void OnCreate(string filePath, string virtualPath, FileModificationsCollection modifications)
        {
            if (!Utils.UserSettings.UI.WriteFileModificationsMetadata.Value)
                return;

            FileInfo fi = null;

            try
            {
                fi = new FileInfo(filePath);
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
                return;
            }

            // A collection passed in is changed in place and saved. When Load returns null because
            // the history could not be read, AddModification starts a new collection and Save
            // writes only this entry.
            FileModificationsCollection coll = (modifications != null) ? modifications : Load(fi.FullName);

            // Records the file length at this moment and the virtual path, not the physical
            // filePath.
            AddModification(ref coll,
                new FileModificationItem(
                    AccountUtils.CurrentUserName,
                    FileModificationItem.FileModificationsTypes.Created,
                    fi.Length,
                    virtualPath));

            Save(fi.FullName, coll);
        }

        public static void OnChange(string filePath, string virtualPath)
        {
            OnChange(filePath, virtualPath, null);
        }

        /// <summary>
        /// Same flow as OnCreate, recording a Modified entry instead.
        /// </summary>
        public static void OnChange(string filePath, string virtualPath, FileModificationsCollection modifications)
        {
            if (!Utils.UserSettings.UI.WriteFileModificationsMetadata.Value)
                return;

            FileInfo fi = null;

            try
            {
                fi = new FileInfo(filePath);
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
                return;
            }

            FileModificationsCollection coll = (modifications != null) ? modifications : Load(fi.FullName);

            AddModification(ref coll,
                new FileModificationItem(
                    AccountUtils.CurrentUserName,
                    FileModificationItem.FileModificationsTypes.Modified,
                    fi.Length,
                    virtualPath));

            Save(fi.FullName, coll);
        }
    }
}
