/*
 * Holds one identity's rights on a folder as boolean flags, each true by default, plus file-type
 * restrictions for listing and creating. Besides the attribute-driven JSON form, it writes and
 * reads these same fields by hand for XML and JSON through the flagNames table and reflection. A
 * derived type's own serializer can hand the shared fields over to it. WriteXml and WriteJson emit
 * all of them at once. TryReadXmlElement and TryReadJsonProperty consume one element or property
 * at a time and return false for any other, so the caller can handle its own data.
 */
using System;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;

namespace HttpCommander
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Permission
    {
        [JsonProperty("identityName")]
        public string IdentityName;

        /// <summary>
        /// Every right starts granted; a permission read from data without a flag keeps it true.
        /// </summary>
        [JsonProperty("create")]
        public bool Create = true;

        [JsonProperty("del")]
        public bool Delete = true;

        [JsonProperty("rename")]
        public bool Rename = true;

        [JsonProperty("upload")]
        public bool Upload = true;

        [JsonProperty("download")]
        public bool Download = true;

        [JsonProperty("zipDownload")]
        public bool ZipDownload = true;

        [JsonProperty("zip")]
        public bool Zip = true;

        [JsonProperty("unzip")]
        public bool Unzip = true;

        [JsonProperty("cut")]
        public bool Cut = true;

        [JsonProperty("copy")]
        public bool Copy = true;

        [JsonProperty("listFiles")]
        public bool ListFiles = true;

        [JsonProperty("listFolders")]
        public bool ListFolders = true;

        [JsonProperty("modify")]
        public bool Modify = true;

        [JsonProperty("listRestriction")]
        public FileTypeRestriction ListRestriction = new FileTypeRestriction();

        [JsonProperty("createRestriction")]
        public FileTypeRestriction CreateRestriction = new FileTypeRestriction();

        [JsonProperty("customField")]
        public string customField = "";

        public Permission()
        {

        }

        public Permission(string UserOrGroupName)
        {
            this.IdentityName = UserOrGroupName;
        }

        /// <summary>The identity the permission is given to: of a user or group permission, else its name.</summary>
        public object Identity
        {
            get
            {
                // A plain Permission, or any other type, falls through to the stored name.
                if (this is UserPermissions)
                    return ((UserPermissions)this).Identity;
                if (this is GroupPermissions)
                    return ((GroupPermissions)this).Identity;
                return IdentityName;
            }
        }

        /// <summary>
        /// These are C# field names, not JSON names. Field() looks them up by exact case, and
        /// WriteXml uses them as element names, so each must match a public bool field.
        /// </summary>
        private static readonly string[] flagNames = { "Create", "Delete", "Rename", "Upload", "Download", "ZipDownload", "Zip", "Unzip", "Cut", "Copy", "ListFiles", "ListFolders", "Modify" };

        /// <summary>
        /// Public fields only. A name that matches none gives null, and the caller's GetValue or
        /// SetValue then throws.
        /// </summary>
        private System.Reflection.FieldInfo Field(string name)
        {
            return typeof(Permission).GetField(name);
        }

        private static string JsonName(System.Reflection.FieldInfo field)
        {
            // Returns the name from the field's JsonProperty attribute, for example "del" for
            // Delete. The attribute must be present, as it is on every field passed here.
            return ((JsonPropertyAttribute)Attribute.GetCustomAttribute(field, typeof(JsonPropertyAttribute))).PropertyName;
        }

        /// <summary>Writes the rights and restrictions as elements, in the form the XmlSerializer gives a Permission.</summary>
        public virtual void WriteXml(XmlWriter writer)
        {
            // Booleans are written as "true" or "false" through XmlConvert, the form
            // ReadElementContentAsBoolean reads back.
            foreach (string name in flagNames)
                writer.WriteElementString(name, XmlConvert.ToString((bool)Field(name).GetValue(this)));
            WriteXmlRestriction(writer, "ListRestriction", ListRestriction);
            WriteXmlRestriction(writer, "CreateRestriction", CreateRestriction);
            // A null customField is written as an empty element so the element is always present.
            writer.WriteElementString("customField", customField ?? string.Empty);
        }

        private static void WriteXmlRestriction(XmlWriter writer, string name, FileTypeRestriction restriction)
        {
            writer.WriteStartElement(name);
            // The enum name is written, for example "Deny". ReadXmlRestriction parses it back
            // ignoring case.
            writer.WriteElementString("Type", restriction.Type.ToString());
            writer.WriteStartElement("Extensions");
            // Each extension becomes a <string> child of <Extensions>, the shape the XmlSerializer
            // gives a List<string>.
            foreach (string ext in restriction.Extensions)
                writer.WriteElementString("string", ext);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>Reads the element at the reader when it is one of the rights or restrictions.</summary>
        protected bool TryReadXmlElement(XmlReader reader)
        {
            string name = reader.Name;
            // Both reading calls leave the reader just past the element's end tag.
            if (Array.IndexOf(flagNames, name) >= 0)
                Field(name).SetValue(this, reader.ReadElementContentAsBoolean());
            else if (name == "customField")
                customField = reader.ReadElementContentAsString();
            else if (name == "ListRestriction" || name == "CreateRestriction")
                Field(name).SetValue(this, ReadXmlRestriction(reader));
            else
                return false;
            // Skips whitespace and text after the element, so the reader stops on the next sibling
            // element or the parent's end tag.
            while (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
                reader.Skip();
            return true;
        }

        private static FileTypeRestriction ReadXmlRestriction(XmlReader reader)
        {
            var restriction = new FileTypeRestriction();
            // ReadFrom takes in the whole restriction element and moves the reader past it.
            var element = (System.Xml.Linq.XElement)System.Xml.Linq.XNode.ReadFrom(reader);
            var type = element.Element("Type");
            if (type != null)
                restriction.Type = (RestrictionType)Enum.Parse(typeof(RestrictionType), type.Value, true);
            var extensions = element.Element("Extensions");
            if (extensions != null)
                foreach (var ext in extensions.Elements())
                    restriction.Extensions.Add(ext.Value);
            return restriction;
        }

        /// <summary>Writes the rights and restrictions as JSON properties (the names of the JsonProperty attributes).</summary>
        public virtual void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            // IdentityName is not written here, so the identity is left to the caller.
            foreach (string name in flagNames.Concat(new[] { "ListRestriction", "CreateRestriction", "customField" }))
            {
                var field = Field(name);
                writer.WritePropertyName(JsonName(field));
                serializer.Serialize(writer, field.GetValue(this));
            }
        }

        /// <summary>Reads the property at the reader when it is one of the rights or restrictions; the reader moves past it.</summary>
        protected bool TryReadJsonProperty(JsonReader reader, JsonSerializer serializer)
        {
            string name = (string)reader.Value;
            // Matches on the JSON name, so "del" finds Delete. IdentityName is excluded so that
            // the caller reads the identity itself.
            var field = typeof(Permission).GetFields().FirstOrDefault(f => f.Name != "IdentityName" &&
                Attribute.IsDefined(f, typeof(JsonPropertyAttribute)) && JsonName(f) == name);
            if (field == null)
                return false;
            // The reader starts on the property name. This moves it onto the value, which
            // Deserialize then consumes.
            reader.Read();
            field.SetValue(this, serializer.Deserialize(reader, field.FieldType));
            // Moves past the value's last token onto the next property or the object's end.
            reader.Read();
            return true;
        }

        /// <summary>Reads the string value of the property at the reader; the reader moves past it.</summary>
        protected static string ReadJsonStringValue(JsonReader reader)
        {
            reader.Read();
            // A JSON null gives null; numbers and booleans are returned as their ToString text.
            string value = reader.Value == null ? null : reader.Value.ToString();
            reader.Read();
            return value;
        }
    }
}
