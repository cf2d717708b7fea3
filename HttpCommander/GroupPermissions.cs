/*
 * Ties the permissions held by the Permission base to one subject, a group identity or a regular
 * expression, and converts it to and from XML and JSON. In the IdentityName text a regex: prefix
 * selects a pattern and anything else is looked up as a group. ReadXml lets the base class try
 * each element before its own cases, and the nested converter supplies the JSON braces around
 * ReadJson and WriteJson.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Web.UI;

using Newtonsoft.Json;

namespace HttpCommander {
    [PersistChildren(false)]
    [JsonConverter(typeof(GroupPermissions.JsonConverter))]
    [ParseChildren(true)]
    public class GroupPermissions : Permission, IXmlSerializable
    {
        [XmlIgnore, JsonIgnore]
        public IGroupIdentity Identity;
        [XmlIgnore, JsonIgnore]
        public Regex Regex = null;
        [XmlIgnore, Description("Group identity name."), JsonIgnore, DefaultValue((string)null)]
        public String IdentityName
        {
            // Pattern first, then the group's name, else null; the pattern ^sales reads back as
            // regex:^sales.
            get
            {
                if (Regex != null)
                    return String.Concat("regex:", Regex.ToString());
                else if (Identity != null)
                    return Identity.Name;
                return null;
            }
            // A prefix in any letter case, e.g. REGEX:^ops, is cut at six characters to give the
            // case-insensitive pattern ^ops and clears Identity; any other text is resolved by
            // AccountUtils.GetGroupIdentity and clears Regex. A null value throws at StartsWith.
            set
            {
                if (value.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
                {
                    Identity = null;
                    Regex = new Regex(value.Substring(6), RegexOptions.IgnoreCase);
                }
                else
                {
                    Identity = AccountUtils.GetGroupIdentity(value);
                    Regex = null;
                }
            }
        }

        public GroupPermissions()
        {
        }

        public GroupPermissions(IGroupIdentity identity)
        {
            Identity = identity;
        }

        public GroupPermissions(Regex regex)
        {
            Regex = regex;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise identities must agree by
        /// AccountUtils.Equals and patterns by their text alone, so regex options are not compared.
        /// </summary>
        public static bool Equal(GroupPermissions p1, GroupPermissions p2)
        {
            if (p1 == null && p2 == null)
                return true;
            if (p1 == null || p2 == null)
                return false;

            if (!AccountUtils.Equals(p1.Identity, p2.Identity))
                return false;

            if (p1.Regex == null && p2.Regex == null)
                return true;
            if (p1.Regex == null || p2.Regex == null)
                return false;

            return p1.Regex.ToString() == p2.Regex.ToString();
        }

        #region IXmlSerializable

        public void ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                return;
            }

            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
                reader.Skip();

            while (true)
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.Skip();
                    break;
                }

                // Elements the base class recognizes are handled by TryReadXmlElement, and when it
                // reports true the loop re-examines the next node.
                if (TryReadXmlElement(reader))
                    continue;

                switch (reader.Name)
                {
                    case "Identity":
                        Identity = AccountUtils.ReadXmlGroupIdentity(reader);
                        break;
                    case "IdentityName":
                        // Going through the IdentityName setter applies the regex: prefix rule;
                        // Skip then passes the closing tag, or the whole element when it is empty.
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement();
                            IdentityName = reader.ReadContentAsString();
                        }
                        reader.Skip();
                        break;
                    case "Regex":
                        // An empty element clears the pattern; text is always compiled with
                        // IgnoreCase, whatever options the written Regex had.
                        if (reader.IsEmptyElement)
                        {
                            Regex = null;
                        }
                        else
                        {
                            reader.ReadStartElement();
                            var str = reader.ReadContentAsString();
                            Regex = new Regex(str, RegexOptions.IgnoreCase);
                        }
                        reader.Skip();
                        break;
                    default:
                        // Unknown elements, and whitespace between children whose Name is empty,
                        // are skipped here.
                        reader.Skip();
                        break;
                }
            }

            // If both an Identity and a Regex element were read, in either order, only the pattern
            // is kept.
            if (Regex != null)
                Identity = null;
        }

        /// <summary>
        /// Writes the subject, then the base elements; the pattern goes out without its options,
        /// and no IdentityName element is ever written.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            if (Identity != null)
            {
                writer.WriteStartElement("Identity");

                AccountUtils.WriteXmlGroupIdentity(writer, Identity);

                writer.WriteEndElement();
            }

            if (Regex != null)
                writer.WriteElementString("Regex", Regex.ToString());

            base.WriteXml(writer);
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Starts on the first token inside the object, where the converter leaves the reader, and
        /// reads property by property; any non-property token throws.
        /// </summary>
        public virtual void ReadJson(JsonReader reader, JsonSerializer serializer)
        {
            while (true)
            {
                if (reader.TokenType == JsonToken.EndObject)
                {
                    reader.Skip();
                    return;
                }
                else if (reader.TokenType != JsonToken.PropertyName)
                    throw new JsonSerializationException();
                else if ((string)reader.Value == "identityName")
                    IdentityName = ReadJsonStringValue(reader);
                else if (!TryReadJsonProperty(reader, serializer))
                {
                    // An unhandled property is skipped together with its value, nested objects
                    // included, and Read moves to the next token; end of input breaks out to the
                    // throw below.
                    reader.Skip();
                    if (!reader.Read())
                        break;
                }
            }
            throw new JsonSerializationException();
        }

        public override void WriteJson(JsonWriter writer, JsonSerializer serializer)
        {
            var identityName = IdentityName;
            if (identityName != null)
            {
                writer.WritePropertyName("identityName");
                writer.WriteValue(identityName);
            }

            base.WriteJson(writer, serializer);
        }

        /// <summary>
        /// Unlike IdentityName this puts a space after the prefix, so the pattern ^a gives regex:
        /// ^a; with no subject it returns an empty string.
        /// </summary>
        public override String ToString()
        {
            if (Regex != null)
                return "regex: " + Regex.ToString();

            if (Identity != null)
                return "identity: " + Identity.ToString();

            return "";
        }

        #region JsonConverter

        public class JsonConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(GroupPermissions);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Any other token, such as a JSON null, yields null.
                if (reader.TokenType != JsonToken.StartObject)
                    return null;

                // Moves onto the first property; input that ends right after the brace throws.
                if (!reader.Read())
                    throw new JsonSerializationException();

                var value = new GroupPermissions();
                value.ReadJson(reader, serializer);
                return value;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var permissions = (GroupPermissions)value;
                writer.WriteStartObject();
                permissions.WriteJson(writer, serializer);
                writer.WriteEndObject();
            }
        }

        #endregion
    }
}
