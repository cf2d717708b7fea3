using System;
using System.Collections;
using System.Text;

namespace HttpCommander
{
    /// <summary>
    /// Class for working with LDAP paths.
    /// </summary>
    class LdapPath
    {
        /// <summary>
        /// Get object DN by ADsPath.
        /// </summary>
        /// <param name="path">ADsPath.</param>
        public static string GetDNByADsPath(string path)
        {
            string server, objectPath;

            if (ParseLdapPath(path, out server, out objectPath))
                return objectPath;
            else
                return null;
        }

        /// <summary>
        /// Parses LDAP object ADs path into server and path components.
        /// </summary>
        /// <param name="ldapPath">ADsPath for LDAP object.</param>
        /// <param name="server">Variable for server component.</param>
        /// <param name="objectPath">Variable for LDAP object path component.</param>
        /// <returns>Returns true if path is valid, otherwise false.</returns>
        public static bool ParseLdapPath(string ldapPath, out string server, out string objectPath)
        {
            // Initialize
            server = null;
            objectPath = null;

            if (ldapPath == null)
                return false;

            if (!ldapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                return false;

            int pos = "LDAP://".Length;

            // The search starts after the scheme so its own slashes are not taken as the
            // separator.
            int slash = ldapPath.IndexOf('/', pos);
            if (slash == -1)
            {
                if (ldapPath.IndexOf('=', pos) != -1)
                {
                    server = "";
                    objectPath = ldapPath.Substring(pos);
                }
                else
                {
                    server = ldapPath.Substring(pos);
                    objectPath = "";
                }
            }
            else
            {
                server = ldapPath.Substring(pos, slash - pos);
                objectPath = ldapPath.Substring(slash + 1);
            }
            return true;
        }

        /// <summary>
        /// Builds LDAP object ADsPath.
        /// </summary>
        /// <param name="server">Server component.</param>
        /// <param name="objectPath">LDAP object path component.</param>
        /// <returns>Returns LDAP object AdsPath</returns>
        public static string BuildLdapPath(string server, string objectPath)
        {
            string path = "LDAP://";

            if (!string.IsNullOrEmpty(server))
                path += server;

            if (!string.IsNullOrEmpty(objectPath))
            {
                if (!path.EndsWith("/"))
                    path += '/';
                path += objectPath;
            }

            return path;
        }

        /// <summary>
        /// Performs LDAP escape required for the DN component.
        /// </summary>
        /// <param name="data">String to be escaped.</param>
        /// <returns>Returns escaped string.</returns>
        public static string EscapeLdap(string data)
        {
            // These characters are escaped anywhere. A space is escaped only at either end, and
            // '#' only at the start. For example, " a,b " becomes "\ a\,b\ ".
            const string toEscape = ",+\"\\<>;\r\n=/";

            // Sized for the case where every character gets a backslash.
            StringBuilder sb = new StringBuilder(data.Length * 2);

            for (int i = 0; i < data.Length; i++)
            {
                bool isEscape = false;

                if (toEscape.IndexOf(data[i]) != -1)
                {
                    isEscape = true;
                }
                else if (data[i] == ' ' && i == 0)
                {
                    isEscape = true;
                }
                else if (data[i] == '#' && i == 0)
                {
                    isEscape = true;
                }
                else if (data[i] == ' ' && i == data.Length - 1)
                {
                    isEscape = true;
                }

                if (isEscape)
                    sb.Append('\\');

                sb.Append(data[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Performs LDAP unescape required for the DN component.
        /// </summary>
        /// <param name="data">String to be unescaped.</param>
        /// <returns>Returns unescaped string.</returns>
        public static string UnescapeLdap(string data)
        {
            StringBuilder sb = new StringBuilder(data.Length);

            bool lastIsEscape = false;

            // Drops each backslash and keeps the next character verbatim, and a trailing lone
            // backslash is dropped. Hex escapes are not decoded, so "\2C" becomes "2C".
            for (int i = 0; i < data.Length; i++)
            {
                if (lastIsEscape)
                {
                    sb.Append(data[i]);
                    lastIsEscape = false;
                }
                else if (data[i] == '\\')
                {
                    lastIsEscape = true;
                }
                else
                {
                    sb.Append(data[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses RDN.
        /// </summary>
        /// <param name="rdn">RDN</param>
        /// <param name="key">Out: Key</param>
        /// <param name="value">Out: Value</param>
        /// <returns>Returns true if an unescaped '=' was found, otherwise false.</returns>
        public static bool ParseRdn(string rdn, out string key, out string value)
        {
            key = value = null;

            // Find unescaped '='
            bool isEscape = false;
            int equalSignPos = -1;
            int i;
            // Escape tracking keeps "\=" inside a key from being taken as the separator. Only the
            // first unescaped '=' splits, and later ones stay in the value.
            for (i = 0; i < rdn.Length; i++)
            {
                if (isEscape)
                {
                    isEscape = false;
                }
                else
                {
                    if (rdn[i] == '\\')
                        isEscape = true;
                    else if (rdn[i] == '=')
                    {
                        equalSignPos = i;
                        break;
                    }
                }
            }

            // Not found?
            if (equalSignPos == -1)
                return false;

            // Parse
            key = rdn.Substring(0, equalSignPos);
            value = rdn.Substring(equalSignPos + 1);

            // Unescape
            key = UnescapeLdap(key);
            value = UnescapeLdap(value);
            return true;
        }

        /// <summary>
        /// Splits DN into components.
        /// </summary>
        /// <param name="dn">DN to split</param>
        /// <returns>Returns two-dimentional array
        /// [,0] represents key
        /// [,1] represents value
        /// </returns>
        public static string[,] ParseDN(string dn)
        {
            // Returns null for empty input or when any RDN lacks an unescaped '='.
            if (string.IsNullOrEmpty(dn))
                return null;

            // Split DN into RDNs using each unescaped ',' as separator and count them
            int rdnCount = 0;
            bool isEscape = false;
            // The first pass only counts unescaped commas to size the array. "CN=a\,b,DC=c" has
            // one, so it gets two rows.
            foreach (char c in dn)
            {
                if (isEscape)
                    isEscape = false;
                else
                {
                    if (c == '\\')
                        isEscape = true;
                    else if (c == ',')
                        rdnCount++;
                }
            }

            // Allocate components
            string[,] components = new string[rdnCount + 1, 2];

            // Fill RDNs
            int rdnStart = 0;
            int rdnIndex = 0;
            isEscape = false;
            // Must follow the same escape rules as the counting pass, or rdnIndex could run past
            // the allocated rows.
            for (int i = 0; i < dn.Length; i++)
            {
                if (isEscape)
                {
                    isEscape = false;
                }
                else
                {
                    if (dn[i] == '\\')
                        isEscape = true;
                    else if (dn[i] == ',')
                    {
                        string rdn = dn.Substring(rdnStart, i - rdnStart);
                        string key, value;
                        if (!ParseRdn(rdn, out key, out value))
                            return null;
                        components[rdnIndex, 0] = key;
                        components[rdnIndex, 1] = value;
                        rdnIndex++;
                        rdnStart = i + 1;
                    }
                }
            }

            // Last RDN
            string lastRdn = dn.Substring(rdnStart);
            string lastKey, lastValue;
            if (!ParseRdn(lastRdn, out lastKey, out lastValue))
                return null;
            components[rdnIndex, 0] = lastKey;
            components[rdnIndex, 1] = lastValue;
            return components;
        }

        /// <summary>
        /// Performs filter escape as required by LDAP filter.
        /// </summary>
        /// <param name="data">String to be escaped.</param>
        /// <returns>Returns escaped string.</returns>
        public static string EscapeFilter(string data)
        {
            if (string.IsNullOrEmpty(data))
                return data;

            // Each character becomes at most three, as in "\2A".
            StringBuilder sb = new StringBuilder(data.Length * 3);

            // "a*(b)" becomes "a\2A\28b\29". Non-ASCII characters pass through unchanged.
            foreach (char c in data)
            {
                switch (c)
                {
                    case '*':
                        sb.Append(@"\2A");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\\':
                        sb.Append(@"\5C");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    case '/':
                        sb.Append(@"\2F");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Find range attribute in the specified collection.
        /// </summary>
        /// <param name="coll">Collection of strings</param>
        /// <param name="attrName">Attribute name</param>
        /// <returns>Returns full range attribute name (e.g. member;range=0-1499)
        /// or null if not found.
        /// </returns>
        public static string FindRangeAttribute(ICollection coll, string attrName)
        {
            string prefix = attrName + ";range=";
            foreach (object item in coll)
            {
                string s = item as string;
                // StartsWith here is case-sensitive and uses the current culture, so the name must
                // match the case the server returns. The first match wins.
                if (s != null && s.StartsWith(prefix))
                {
                    return s;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Parse Range attribute.
        /// </summary>
        /// <param name="name">
        /// Full attribute name (e.g. "member;range=0-1499"
        /// or "member;range=0-*")
        /// </param>
        /// <param name="start">Output: startIndex</param>
        /// <param name="end">Output: endIndex (== -1 means *)</param>
        /// <returns>Returns true if the range was parsed, otherwise false.</returns>
        public static bool ParseRangeAttribute(string name, out int start, out int end)
        {
            start = end = -1;

            if (string.IsNullOrEmpty(name))
                return false;

            // "member;range=1500-*" gives start 1500 and end -1. "member;range=0-1499" gives 0 and
            // 1499.
            int prefix = name.IndexOf(";range=");
            if (prefix < 0)
                return false;

            prefix += ";range=".Length;

            int dash = name.IndexOf('-', prefix);
            if (dash < 0)
                return false;

            if (!int.TryParse(
                name.Substring(prefix, dash - prefix),
                out start))
                return false;

            if (name.Substring(dash + 1) == "*")
            {
                end = -1;
                return true;
            }

            if (!int.TryParse(
                name.Substring(dash + 1),
                out end))
                return false;

            // Reversed ranges are rejected. On a false result, start may already hold the parsed
            // value.
            if (start > end)
                return false;

            return true;
        }
    }
}
