/*
 * Edits one language's strings against a reference language: the constructor loads both XML files
 * into key-to-text maps, GetStringsForEdit pairs each reference key with its translation, and Save
 * or SaveToCsv merge the edits back. Saved output is a copy of the reference XDocument, so it
 * keeps the reference's element order and holds only its keys. Translations can also be reloaded
 * from a semicolon-separated CSV before listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

namespace HttpCommander
{
    sealed class LocalizationEditor
    {
        /// <summary>
        /// Static, so loads are serialized across all editors, with separate locks for the
        /// reference file and the translation file.
        /// </summary>
        static Object lockCommonObject = new Object();
        static Object lockCurrentObject = new Object();

        Dictionary<String, String> common = new Dictionary<String, String>();
        Dictionary<String, String> current = new Dictionary<String, String>();
        string currentFile;
        string currentLanguage;
        string commonFile;
        XDocument commonXML;

        /// <summary>
        /// Paths sit under Utils.PhysicalASPPath, e.g. de gives Localization/de.xml; a missing
        /// reference file makes this constructor throw.
        /// </summary>
        public LocalizationEditor(string currentLangName, string commonLangName)
        {
            currentFile = Path.Combine(Utils.PhysicalASPPath, String.Format("Localization/{0}.xml", currentLangName));
            commonFile = Path.Combine(Utils.PhysicalASPPath, String.Format("Localization/{0}.xml", commonLangName));

            currentLanguage = currentLangName;
            LoadStore();
        }

        private void LoadStore()
        {
            lock (lockCommonObject)
            {
                DeserializeCommon();
            }
            lock (lockCurrentObject)
            {
                DeserializeCurrent();
            }
        }

        private void DeserializeCommon()
        {
            commonXML = XDocument.Load(commonFile, LoadOptions.PreserveWhitespace);
            common.Clear();
            // Each root child becomes an entry keyed by its local name; a repeated name throws
            // from Dictionary.Add.
            foreach (XElement elem in commonXML.Root.Elements())
                common.Add(elem.Name.LocalName, elem.Value);
        }

        private void DeserializeCurrent()
        {
            current.Clear();
            // A missing translation file leaves current empty, so every key counts as
            // untranslated.
            if (!File.Exists(currentFile))
                return;
            XDocument currentXml = XDocument.Load(currentFile);
            foreach (XElement elem in currentXml.Root.Elements())
                current.Add(elem.Name.LocalName, elem.Value);

        }

        /// <summary>
        /// Replaces current with the first two cells of each CSV row; a shorter row or a repeated
        /// key throws.
        /// </summary>
        private void DeserializeCurrentCsv()
        {
            string locFilePath = Path.Combine(Utils.PhysicalASPPath, String.Format(@"Localization/{0}.csv", currentLanguage));

            if (!File.Exists(locFilePath))
                throw new FileNotFoundException(Utils.LocalizationsManager.GetString("ServerFilePathNotFound") + " \r\n" + String.Format(@"Localization/{0}.csv", currentLanguage));

            current.Clear();
            List<List<string>> res = CSVHelper.ParseVB(Path.Combine(Utils.PhysicalASPPath, String.Format(@"Localization/{0}.csv", currentLanguage)), ';');
            foreach (var itm in res)
            {
                current.Add(itm[0], itm[1]);
            }
        }

        public JArray GetStringsForEdit(bool fromcsv, out int emptyKeys)
        {
            emptyKeys = 0;
            // This overwrites current, so a later save merges the CSV values.
            if (fromcsv)
                DeserializeCurrentCsv();

            JArray jarr = new JArray();
            bool isAdmin = false;
            foreach (string key in common.Keys)
            {
                // The flag latches: from the first key starting with Admin or Server onward every
                // key is marked, so Title, AdminUsers, Help give false, true, true.
                if (!isAdmin && key.StartsWith("Admin", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Server", StringComparison.OrdinalIgnoreCase))
                    isAdmin = true;
                // Absent keys are sent as empty and counted in emptyKeys along with empty
                // translations.
                var cur = current.ContainsKey(key) ? current[key] : String.Empty;

                if (cur == null || cur.Length == 0)
                    emptyKeys++;

                var curEnVal = common[key];

                jarr.Add(new JObject(new[] { new JProperty("key", key), new JProperty("val", cur), new JProperty("def", curEnVal), new JProperty("isadm", isAdmin) }));
            }
            return jarr;
        }

        /// <summary>
        /// Passes when the texts match ignoring case, when the reference has no {n} placeholder, or
        /// when each reference placeholder occurs equally often in the translation; extra
        /// placeholders are allowed. For reference {0} of {1}, {1} von {0} passes and {0} allein
        /// fails.
        /// </summary>
        private bool ValueTemplateIsValid(string enVal, string val)
        {
            if (String.Equals(enVal, val, StringComparison.InvariantCultureIgnoreCase))
                return true;
            var enWildcards = GetWildcards(enVal);
            if (enWildcards == null || enWildcards.Count == 0)
                return true;

            var valWildcards = GetWildcards(val);
            if (valWildcards == null || valWildcards.Count == 0)
                return false;

            foreach (var wildcard in enWildcards.Keys)
            {
                if (!valWildcards.ContainsKey(wildcard))
                    return false;
                if (valWildcards[wildcard] != enWildcards[wildcard])
                    return false;
            }

            return true;
        }

        private Dictionary<int, int> GetWildcards(string val)
        {
            if (String.IsNullOrEmpty(val))
                return null;

            // Only single digits match, so {10} is not counted; {0} {0} {2} yields 0 twice and 2
            // once, and no match returns null.
            var matches = Regex.Match(val, @"{\d}", RegexOptions.Compiled);
            if (matches.Success)
            {
                var dict = new Dictionary<int, int>();
                do
                {
                    int wild;
                    if (int.TryParse(matches.Value.Trim('{', '}'), out wild))
                    {
                        if (dict.ContainsKey(wild))
                            dict[wild]++;
                        else
                            dict.Add(wild, 1);
                    }
                    matches = matches.NextMatch();
                } while (matches.Success);

                return dict;
            }
            return null;
        }

        public void Save(JArray langStrings)
        {
            Dictionary<String, String> updatedstings = new Dictionary<string, string>();
            // A key repeated in the array keeps its last value; keys absent from the reference are
            // ignored.
            foreach (JObject obj in langStrings)
            {
                updatedstings[(string)obj["key"]] = (string)obj["val"];
            }

            XDocument currentXml = new XDocument(commonXML);
            {
                List<XElement> elementsToRemove = new List<XElement>();
                foreach (XElement elem in currentXml.Root.Elements())
                {
                    string name = elem.Name.LocalName;

                    // A non-empty edit replaces the text and an empty edit deletes the element; an
                    // unedited key keeps its existing translation, and one without a translation
                    // is deleted.
                    if (updatedstings.ContainsKey(name))
                    {
                        string updatedValue = updatedstings[name];
                        if (!String.IsNullOrEmpty(updatedValue))
                        {
                            elem.Value = updatedValue;
                        }
                        else
                            elementsToRemove.Add(elem);
                    }
                    else if (current.ContainsKey(name))
                    {
                        elem.Value = current[name];
                    }
                    else
                        elementsToRemove.Add(elem);
                }

                // Deletion waits until the Elements() walk ends, since removing nodes mid-walk can
                // make the walk skip elements.
                foreach (var remove in elementsToRemove)
                    remove.Remove();

                // Overwrites the translation file; the in-memory current map is not updated.
                currentXml.Save(currentFile, SaveOptions.None);
            }
        }

        /// <summary>
        /// Applies the same merge rules as Save, written as key;value lines in UTF-8 to the
        /// language's CSV file, which is overwritten.
        /// </summary>
        internal void SaveToCsv(JArray langStrings)
        {
            Dictionary<String, String> updatedstings = new Dictionary<string, string>();
            foreach (JObject obj in langStrings)
            {
                updatedstings[(string)obj["key"]] = (string)obj["val"];
            }

            XDocument currentXml = new XDocument(commonXML);

            string key = null;
            string val = null;
            string delimiter = ";";

            using (StreamWriter streamWriter = new StreamWriter(Path.Combine(Utils.PhysicalASPPath, String.Format(@"Localization/{0}.csv", currentLanguage)), false, Encoding.UTF8))
                foreach (XElement elem in currentXml.Root.Elements())
                {
                    key = elem.Name.LocalName;
                    if (updatedstings.ContainsKey(key))
                    {
                        var update = updatedstings[key];
                        if (String.IsNullOrEmpty(update))
                            continue;
                        val = update;
                    }
                    else if (current.ContainsKey(key))
                    {
                        val = current[key];
                    }
                    else
                        continue;

                    // Values containing a quote, semicolon or newline are wrapped in quotes with
                    // inner quotes doubled: a"b;c is written as "a""b;c". Keys are never quoted.
                    if (val.IndexOf("\"") >= 0 || val.IndexOf(";") >= 0 || val.IndexOf("\n") >= 0)
                        val = "\"" + val.Replace("\"", "\"\"") + "\"";

                    streamWriter.WriteLine(String.Join(delimiter, key, val));
                }
        }

    }
}
