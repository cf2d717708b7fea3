/*
 * Makes user and group identities storable in XML and JSON lists of admin accounts, and describes
 * an administered folder by a normalized path. The wrapper items expose an identity as a name
 * string for JSON and delegate XML reading and writing to the AccountUtils helpers, which rebuild
 * identities for the current authentication mode. AdminAccounts holds the user and group lists,
 * and AdminFolder adds a folder path that is checked and normalized every time it is set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using HttpCommander;
using Newtonsoft.Json;
using System.Xml.Schema;
using System.Xml;

namespace HttpCommander
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UserIdentityArrayItem : IXmlSerializable
    {
        [JsonIgnore, XmlIgnore]
        public IUserIdentity Identity
        {
            get;
            set;
        }

        /// <summary>
        /// JSON carries only the name. Setting it parses through
        /// AccountUtils.GetUserIdentity(string), so the SID is lost and the configured anonymous
        /// name turns back into an anonymous identity.
        /// </summary>
        [JsonProperty("identityName"), XmlIgnore]
        public string IdentityName
        {
            get
            {
                if (Identity == null)
                {
                    return null;
                }

                return Identity.Name;
            }
            set
            {
                Identity = AccountUtils.GetUserIdentity(value);
            }
        }

        /// <summary>
        /// Expects the reader on this item's own element and leaves it past that element. The sid
        /// and anonymous attributes sit directly on the item element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Identity = AccountUtils.ReadXmlUserIdentity(reader);
        }

        public void WriteXml(XmlWriter writer)
        {
            if (Identity != null)
            {
                AccountUtils.WriteXmlUserIdentity(writer, Identity);
            }
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Unlike the user item, this writes its data inside a nested "Identity" child element, and
    /// ReadXml expects that nesting.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GroupIdentityArrayItem : IXmlSerializable
    {
        [JsonIgnore, XmlIgnore]
        public IGroupIdentity Identity
        {
            get;
            set;
        }

        [JsonProperty("identityName"), XmlIgnore]
        public string IdentityName
        {
            get
            {
                if (Identity == null)
                {
                    return null;
                }

                return Identity.Name;
            }
            set
            {
                Identity = AccountUtils.GetGroupIdentity(value);
            }
        }

        /// <summary>
        /// Skips whitespace and other non-element nodes up to the first child or the closing tag.
        /// It reads the group only from a child named "Identity", skips any remaining siblings,
        /// then consumes the closing tag. An empty or childless item leaves Identity null.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                return;
            }

            reader.ReadStartElement();
            while (!(reader.NodeType == XmlNodeType.Element || reader.NodeType == XmlNodeType.EndElement))
            {
                reader.Skip();
            }

            if (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.Name == "Identity")
                {
                    Identity = AccountUtils.ReadXmlGroupIdentity(reader);
                }
                while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
                {
                    reader.Skip();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            if (Identity != null)
            {
                writer.WriteStartElement("Identity");
                AccountUtils.WriteXmlGroupIdentity(writer, Identity);
                writer.WriteEndElement();
            }
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }

    [JsonObject(MemberSerialization.OptIn), Serializable]
    public class AdminAccounts
    {
        [JsonProperty("users"), XmlArrayItem(ElementName = "Identity", IsNullable = true, Type = typeof(UserIdentityArrayItem))]
        public List<UserIdentityArrayItem> Users { get; set; }

        [JsonProperty("groups"), XmlArrayItem(ElementName = "Identity", IsNullable = true, Type = typeof(GroupIdentityArrayItem))]
        public List<GroupIdentityArrayItem> Groups { get; set; }

        /// <summary>
        /// Both lists start empty so callers can add items without null checks.
        /// </summary>
        public AdminAccounts()
        {
            Users = new List<UserIdentityArrayItem>();
            Groups = new List<GroupIdentityArrayItem>();
        }
    }

    [JsonObject(MemberSerialization.OptIn), Serializable]
    public sealed class AdminFolder : AdminAccounts, IEquatable<AdminFolder>
    {
        public AdminFolder() { }

        public AdminFolder(string path)
        {
            FolderPath = path;
        }

        private string fPath;

        [JsonProperty("path"), XmlAttribute("path")]
        public string FolderPath
        {
            get { return fPath; }
            set
            { 
                // Every assignment, including XML and JSON deserialization, goes through
                // normalization, so a blank path throws ArgumentNullException at load time.
                fPath = CheckAndNormilizePath(value);
            }
        }

        /// <summary>
        /// Steps: trim, replace %APPROOT% with Utils.AppRoot, strip trailing separators, then make
        /// the path absolute. For example "D:\Data\" becomes "D:\Data". A drive root such as "C:\"
        /// is trimmed to "C:" and gets its separator back, because GetFullPath reads a bare "C:" as
        /// the current directory on that drive rather than its root.
        /// </summary>
        private string CheckAndNormilizePath(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || ( folderPath = folderPath.Trim()).Length == 0)
            {
                throw new ArgumentNullException("folderPath", "Folder path is null or empty.");
            }
            if (folderPath.IndexOf("%APPROOT%", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                folderPath = Utils.ReplaceString(folderPath, "%APPROOT%", Utils.AppRoot, true);
            }

            folderPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (folderPath.EndsWith(":"))
            {
                folderPath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(folderPath);            
        }

        /// <summary>
        /// Paths compare case-insensitively after normalization, so "c:\data" and "C:\Data" are
        /// equal. The other folder must be non-null.
        /// </summary>
        public bool Equals(AdminFolder other)
        {
            return string.Equals(FolderPath, other.fPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
