/*
 * Holds admin permissions: for each AdminPrivileges value, the users and groups granted it, plus a
 * list of folders that each carry their own users and groups. AdminFolderCollection wraps a list,
 * matches folders through AdminFolder.Equals and locks on itself while changing it.
 * AdminPermissions reads and writes itself as XML through IXmlSerializable, caching serializers
 * made by XmlSerializerFactory.Create for each element name. A nested Newtonsoft converter writes
 * it as JSON with "permissions" and "folders" arrays. The privilege map is guarded by lockPerms
 * and the folder collection by lockFldrs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Xml.Schema;
using System.Xml;

namespace HttpCommander
{
    /// <summary>
    /// Serialized under the root element AdminFolders, the name WriteXml of AdminPermissions gives
    /// its serializer; ReadXml reads the same element back one folder at a time.
    /// </summary>
    [Serializable]
    [XmlRoot("AdminFolders")]
    public sealed class AdminFolderCollection : IEnumerable<AdminFolder>
    {
        /// <summary>
        /// Backing list. Add, Remove, AddFodler and UpdateFodler lock on the collection instance
        /// while using it, and enumerators come straight from this list.
        /// </summary>
        List<AdminFolder> col = new List<AdminFolder>();

        public AdminFolderCollection()
        {
        }

        /// <summary>
        /// Merges rather than rejects: a null folder is ignored. If an equal folder is already
        /// stored, the incoming one is not added, and Union is called on the stored Users and
        /// Groups with the incoming ones; otherwise the folder is appended. ReadXml adds loaded
        /// folders through this method.
        /// </summary>
        public void Add(AdminFolder folder)
        {
            if (folder != null)
            {
                lock (this)
                {
                    var existing = col.FirstOrDefault(f => f.Equals(folder));
                    if (existing != null && existing != null)
                    {
                        existing.Users.Union(folder.Users);
                        existing.Groups.Union(folder.Groups);
                    }
                    else
                    {
                        col.Add(folder);
                    }
                }
            }
        }

        public void Clear()
        {
            col.Clear();
        }

        /// <summary>
        /// Removes every entry equal to the given folder and reports whether at least one went;
        /// null input returns false. DeleteFolder calls this with an AdminFolder built from just a
        /// path.
        /// </summary>
        public bool Remove(AdminFolder adminFodler)
        {
            if (adminFodler == null || col == null)
            {
                return false;
            }
            bool removed = false;

            lock (this)
            {
                removed = col.RemoveAll(f => f.Equals(adminFodler)) > 0;
            }

            return removed;
        }

        /// <summary>
        /// Stricter than Add: a null folder, or one whose FolderPath is empty or whitespace, is
        /// ignored without error. An equal folder already present throws ArgumentException with a
        /// localized message instead of merging.
        /// </summary>
        public void AddFodler(AdminFolder adminFolder)
        {
            if (adminFolder == null || String.IsNullOrEmpty(adminFolder.FolderPath) || adminFolder.FolderPath.Trim().Length == 0)
            {
                return;
            }

            lock (this)
            {
                if (col.Exists(f => f.Equals(adminFolder)))
                {
                    throw new ArgumentException(Utils.LocalizationsManager.GetString("AdminPermissionsFolderAlreadyExists"));
                }

                col.Add(adminFolder);
            }
        }

        public IEnumerator<AdminFolder> GetEnumerator()
        {
            return col.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return col.GetEnumerator();
        }

        /// <summary>
        /// Replaces the folder stored under path while keeping its position; IndexOf on a new
        /// AdminFolder(path) finds it through Equals. An empty path, or a folder without a
        /// non-blank FolderPath, returns with no change, and an unknown path throws
        /// ArgumentException.
        /// </summary>
        internal void UpdateFodler(string path, AdminFolder folder)
        {
            if (String.IsNullOrEmpty(path) || folder == null || String.IsNullOrEmpty(folder.FolderPath) || folder.FolderPath.Trim().Length == 0)
            {
                return;
            }

            AdminFolder current;
            int index;

            lock (this)
            {
                current = new AdminFolder(path);
                index = col.IndexOf(current);
                if (index < 0)
                {
                    throw new ArgumentException(Utils.LocalizationsManager.GetString("AdminPermissionsFolderNotFound"));
                }

                // RemoveAt followed by Insert at the same index keeps the list order; e.g.
                // replacing the second of three folders leaves the new one second.
                col.RemoveAt(index);
                col.Insert(index, folder);
            }
        }
    }

    /// <summary>
    /// Newtonsoft uses the nested converter for this type, so the instance WriteJson only writes
    /// properties and the converter wraps them in an object.
    /// </summary>
    [Newtonsoft.Json.JsonConverterAttribute(typeof(AdminPermissions.JsonConverter))]
    public sealed class AdminPermissions : IXmlSerializable
    {
        #region JSON

        public void ReadJson(JsonReader reader, JsonSerializer serializer)
        {
        }

        /// <summary>
        /// Writes two properties into an object the caller has already opened. permissions is an
        /// array holding one single-property object per privilege, {"&lt;privilege name&gt;":
        /// accounts}; folders is an array of serialized AdminFolder values. Both arrays are written
        /// even when empty, each under its own lock.
        /// </summary>
        public void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            writer.WritePropertyName("permissions");
            writer.WriteStartArray();

            if (perms != null)
            {
                var eType = typeof(AdminPrivileges);

                lock (lockPerms)
                {
                    foreach (var keyVal in perms)
                    {
                        writer.WriteStartObject();

                        // The property name is the enum member name, not its numeric value.
                        writer.WritePropertyName(Enum.GetName(eType, keyVal.Key));
                        serializer.Serialize(writer, keyVal.Value);

                        writer.WriteEndObject();
                    }
                }
            }

            writer.WriteEndArray();
            
            writer.WritePropertyName("folders");
            writer.WriteStartArray();

            if (fldrs != null)
            {
                lock (lockFldrs)
                {
                    foreach (var folder in fldrs)
                    {
                        serializer.Serialize(writer, folder);
                    }
                }
            }

            writer.WriteEndArray();
        }

        public class JsonConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(AdminPermissions);
            }

            /// <summary>
            /// Returns null unless the reader is on a StartObject. Otherwise it moves one token
            /// past it, throws JsonSerializationException if input ends there, and passes the
            /// reader to the instance ReadJson.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (reader.TokenType != Newtonsoft.Json.JsonToken.StartObject)
                {
                    return null;
                }

                if (!reader.Read())
                {
                    throw new JsonSerializationException();
                }

                var ap = new AdminPermissions();
                ap.ReadJson(reader, serializer);
                return ap;
            }

            /// <summary>
            /// Opens and closes the JSON object around the properties the instance writes.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                var ap = (AdminPermissions)value;
                writer.WriteStartObject();
                ap.WriteJson(writer, serializer);
                writer.WriteEndObject();
            }
        }

        #endregion

        /// <summary>
        /// Maps a privilege to its accounts; after ReadXml finishes its loop, every defined
        /// AdminPrivileges value has an entry.
        /// </summary>
        private Dictionary<AdminPrivileges, AdminAccounts> perms = new Dictionary<AdminPrivileges, AdminAccounts>();
        private AdminFolderCollection fldrs = new AdminFolderCollection();
        /// <summary>
        /// perms is guarded by lockPerms and fldrs by lockFldrs; folder changes also take the
        /// collection's own lock.
        /// </summary>
        private object lockPerms = new object();
        private object lockFldrs = new object();
        /// <summary>
        /// Serializer cache keyed case-insensitively by element name. Each privilege is stored as
        /// an element named after its enum member, so each name needs a serializer with its own
        /// root.
        /// </summary>
        private Dictionary<string, XmlSerializer> adminAccsXSs = new Dictionary<string, XmlSerializer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created on first use: one serializer for a single AdminFolder element and one for the
        /// whole AdminFolders collection.
        /// </summary>
        private XmlSerializer folderXS = null;
        private XmlSerializer foldersXS = null;

        public AdminPermissions()
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the wrapper's children in any order. AdminFolders is read folder by folder into
        /// fldrs; any other element name is parsed as an AdminPrivileges member and deserialized as
        /// AdminAccounts. A failed start element or a bad privilege element is logged and ends the
        /// loop, while a single bad AdminFolder is logged and skipped.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // An empty wrapper element has no end tag, so it is skipped whole and the method
            // returns before the loop that fills in missing privileges.
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                return;
            }

            bool error = false;
            try
            {
                reader.ReadStartElement();
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
                error = true;
            }

            for (; !error && !reader.EOF; )
            {
                // Skips whitespace, comments and text so that the switch sees only element starts
                // or the wrapper's end tag.
                while (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
                {
                    reader.Skip();
                }

                // Reaching the wrapper's end tag consumes it and ends the loop.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.ReadEndElement();
                    break;
                }

                switch (reader.Name)
                {
                    case "AdminFolders":
                        if (reader.IsEmptyElement)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            lock (lockFldrs)
                            {
                                try
                                {
                                    // ReadSubtree keeps ReadToFollowing inside this AdminFolders
                                    // element so it cannot run into later siblings. Closing the
                                    // subreader leaves the main reader on the end tag, which
                                    // ReadEndElement then consumes.
                                    var subreader = reader.ReadSubtree();
                                    if (folderXS == null)
                                    {
                                        folderXS = XmlSerializerFactory.Create(typeof(AdminFolder), "AdminFolder");
                                    }

                                    // Each folder found goes through Add, so duplicate folders in
                                    // the file take its merge path.
                                    while (subreader.ReadToFollowing("AdminFolder"))
                                    {
                                        try
                                        {
                                            var adminFolder = (AdminFolder)folderXS.Deserialize(subreader);
                                            fldrs.Add(adminFolder);
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.Add(ex);
                                        }
                                    }

                                    subreader.Close();
                                    reader.ReadEndElement();
                                }
                                catch (Exception ex)
                                {
                                    ErrorLog.Add(ex);
                                    error = true;
                                }
                            }
                        }

                        break;
                    default:
                        if (reader.IsEmptyElement)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            try
                            {
                                // Enum.Parse is case-sensitive and throws on an unknown element
                                // name; the catch below logs that and stops reading.
                                AdminPrivileges ap = (AdminPrivileges)Enum.Parse(typeof(AdminPrivileges), reader.Name);

                                // The serializer's root must match this element's name, so one is
                                // built per privilege name and reused afterwards.
                                if (!adminAccsXSs.ContainsKey(reader.Name))
                                {
                                    adminAccsXSs.Add(reader.Name, XmlSerializerFactory.Create(typeof(AdminAccounts), reader.Name));
                                }

                                var adminAccsXS = adminAccsXSs[reader.Name];

                                // Deserialize consumes the whole privilege element, leaving the
                                // reader on the following node.
                                var adminAccs = (AdminAccounts)adminAccsXS.Deserialize(reader);

                                if (adminAccs != null)
                                {
                                    lock (lockPerms)
                                    {
                                        // For a privilege seen before, a null entry or one with no
                                        // users and no groups is replaced by the new accounts;
                                        // otherwise Union is called with the new lists. A
                                        // privilege seen for the first time is stored directly.
                                        if (perms.ContainsKey(ap))
                                        {
                                            var existing = perms[ap];
                                            if (existing == null ||
                                                ((existing.Users == null || existing.Users.Count == 0) &&
                                                (existing.Groups == null || existing.Groups.Count == 0)))
                                            {
                                                perms[ap] = adminAccs;
                                            }
                                            else
                                            {
                                                if (adminAccs.Users != null)
                                                {
                                                    existing.Users.Union(adminAccs.Users);
                                                }

                                                if (adminAccs.Groups != null)
                                                {
                                                    existing.Groups.Union(adminAccs.Groups);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            perms[ap] = adminAccs;
                                        }

                                        // Makes Users and Groups non-null on each stored entry, so
                                        // CalculatePermissions and later merges can read them
                                        // without null checks.
                                        if (perms[ap].Users == null)
                                        {
                                            perms[ap].Users = new List<UserIdentityArrayItem>();
                                        }

                                        if (perms[ap].Groups == null)
                                        {
                                            perms[ap].Groups = new List<GroupIdentityArrayItem>();
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Add(ex);
                                error = true;
                            }
                        }
                        break;
                }
            }

            // Runs even when the loop stopped on an error, so every defined privilege has an
            // entry. E.g. a file listing one privilege leaves all others with an empty
            // AdminAccounts.
            lock (lockPerms)
            {
                foreach (var ap in (AdminPrivileges[])Enum.GetValues(typeof(AdminPrivileges)))
                {
                    if (!perms.ContainsKey(ap))
                    {
                        perms[ap] = new AdminAccounts();
                    }
                }
            }
        }

        /// <summary>
        /// Writes each non-null privilege entry as an element named after its enum member, then the
        /// folders as one AdminFolders element. The empty namespace mapping keeps default xmlns
        /// declarations off these elements. A failure on one entry is logged and the rest are still
        /// written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var ns = new XmlSerializerNamespaces();
            ns.Add(String.Empty, String.Empty);

            if (perms != null)
            {
                lock (lockPerms)
                {
                    var privType = typeof(AdminPrivileges);
                    foreach(var p in perms)
                    {
                        if (p.Value != null)
                        {
                            try
                            {
                                string name = Enum.GetName(privType, p.Key);
                                if (!adminAccsXSs.ContainsKey(name))
                                {
                                    adminAccsXSs.Add(name, XmlSerializerFactory.Create(typeof(AdminAccounts), name));
                                }

                                var adminAccsXS = adminAccsXSs[name];

                                adminAccsXS.Serialize(writer, p.Value, ns);
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Add(ex);
                            }
                        }
                    }
                }
            }

            if (fldrs != null)
            {
                lock (lockFldrs)
                {
                    try
                    {
                        if (foldersXS == null)
                        {
                            foldersXS = XmlSerializerFactory.Create(typeof(AdminFolderCollection), "AdminFolders");
                        }

                        foldersXS.Serialize(writer, fldrs, ns);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Add(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces rather than merges the accounts for a privilege; null becomes an empty
        /// AdminAccounts.
        /// </summary>
        public void AddPerms(AdminPrivileges ap, AdminAccounts acc)
        {
            lock (lockPerms)
            {
                perms[ap] = acc ?? new AdminAccounts();
            }
        }

        /// <summary>
        /// Returns the dictionary itself rather than a copy, so changes made through it are what
        /// WriteXml later saves.
        /// </summary>
        public Dictionary<AdminPrivileges, AdminAccounts> GetPrivileges()
        {
            return perms;
        }

        /// <summary>
        /// Returns a new list built from the collection; changing that list does not change the
        /// stored folders.
        /// </summary>
        public List<AdminFolder> GetFolders()
        {
            if (fldrs != null)
            {
                return fldrs.ToList();
            }
            else
            {
                return new List<AdminFolder>();
            }
        }

        /// <summary>
        /// An empty path returns false; otherwise removal matches stored folders against an
        /// AdminFolder built from path.
        /// </summary>
        public bool DeleteFolder(string path)
        {
            if (String.IsNullOrEmpty(path) || fldrs == null)
            {
                return false;
            }

            return fldrs.Remove(new AdminFolder(path));
        }

        /// <summary>
        /// Throws ArgumentException through AddFodler when an equal folder already exists.
        /// </summary>
        public void AddFolder(AdminFolder folder)
        {
            fldrs.AddFodler(folder);
        }

        /// <summary>
        /// Throws ArgumentException through UpdateFodler when no folder matches path.
        /// </summary>
        internal void UpdateFolder(string path, AdminFolder folder)
        {
            fldrs.UpdateFodler(path, folder);
        }
    }
}
