/*
 * Loads two flat XML string tables into dictionaries at construction, one overriding and one
 * fallback, and serves lookups that prefer the overriding table. It can also write the fallback
 * table's keys, with values resolved through that lookup, as an object literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;

namespace HttpCommander
{
    public class LocalizationManager
    {
        private string currentFile;
        private string commonFile;
        /// <summary>
        /// These locks are static, so all instances share them; they guard only loading, not reads.
        /// </summary>
        static object lockCommonObject = new object();
        static object lockCurrentObject = new object();
        private Dictionary<string, string> common = new Dictionary<string, string>();
        private Dictionary<string, string> current = new Dictionary<string, string>();

        public LocalizationManager(string currentFilePath, string commonFilePath)
        {
            currentFile = currentFilePath;
            commonFile = commonFilePath;

            LoadStore();
        }


        private void LoadStore()
        {
            try
            {
                lock (lockCurrentObject)
                    DeserializeDictionary(current, currentFile);
                lock (lockCommonObject)
                    DeserializeDictionary(common, commonFile);
            }
            catch (Exception er)
            {
                Utils.LogError(er);
            }
        }

        private void DeserializeDictionary(IDictionary<string, string> data, string filePath)
        {
            // A missing file leaves the dictionary as it was instead of failing.
            if (!File.Exists(filePath)) return;
            XDocument doc = XDocument.Load(filePath);
            data.Clear();
            foreach (var el in doc.Root.Elements())
            {
                // Each child of the root becomes one entry keyed by its local name; a duplicate
                // name makes Add throw, which LoadStore logs, ending the load there.
                data.Add(el.Name.LocalName, el.Value);
            }
        }

        public string GetString(string name)
        {
            if (current.ContainsKey(name))
                return current[name];
            else if (common.ContainsKey(name))
                return common[name];
            // Null when neither table holds the key.
            return null;
        }

        public string SerializeToJson()
        {
            StringBuilder sb = new StringBuilder("{");

            foreach (string key in common.Keys)
            {
                //ignore construct e.g. ServerEnumResourceType.Folder
                if (!key.StartsWith("Server", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Backslashes are escaped first so those added for quotes and newlines are not
                    // doubled; a"b becomes a\"b.
                    string value = GetString(key).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
                    sb.AppendFormat("{0}:\"{1}\",", key, value);
                }
            }
            if (sb.Length > 1)
            {
                // Drops the trailing comma; with no keys written the result is "{}".
                sb.Remove(sb.Length - 1, 1);
            }
            sb.Append("}");
            return sb.ToString();
        }


    }
}
