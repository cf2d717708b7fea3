using System;
using System.Collections.Generic;
using System.Globalization;

namespace HttpCommander
{
    /// <summary>
    /// A language key of the Zoho services ("en", "pt_BR") with its name; without a name, the key must be a culture
    /// and the name is the English name of the culture (else the constructor throws).
    /// </summary>
    public sealed class LangPair
    {
        /// <summary>
        /// Underscore keys such as "pt_BR" become culture names like "pt-BR". An unknown culture
        /// throws here. A null key fails in Replace before the check in the other constructor runs.
        /// </summary>
        public LangPair(string key) : this(key, new CultureInfo(key.Replace('_', '-')).EnglishName)
        {
        }

        public LangPair(string key, string name)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            Key = key;
            Name = name;
        }

        public string Key { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>Language pairs are the same when their keys are.</summary>
    public sealed class LangPairComparer : IEqualityComparer<LangPair>
    {
        /// <summary>
        /// Ordinal and case-insensitive, so "pt_br" equals "pt_BR". GetHashCode must use the same
        /// comparer, or dictionaries and Distinct break.
        /// </summary>
        public bool Equals(LangPair x, LangPair y)
        {
            return string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(LangPair obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key);
        }
    }
}
