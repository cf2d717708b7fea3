/*
 * Holds one directory's description (name, authentication flags, physical path and anonymous user)
 * and formats it as a single line.
 */
using System;
using System.Globalization;

namespace IISHelper
{
    public sealed class WebVirtualDir
    {
        string name;
        public string Name
        {
            get { return name; }
            set
            {
                // Blank names are refused, so the constructor also throws ArgumentNullException
                // for null, empty or whitespace names.
                if (String.IsNullOrWhiteSpace(value)) throw new ArgumentNullException("Name");
                name = value;
            }
        }

        public IISAuth Auth { get; set; }

        public String PhysicalPath { get; set; }

        public String AnonymousUserName { get; set; }

        public string GetAuthString()
        {
            return Auth.ToString();
        }

        public override string ToString()
        {
            // Null fields print as empty text and the auth string is quoted, so the line always
            // has four fields separated by "; ".
            return String.Format(CultureInfo.InvariantCulture,
                "{0}; \"{1}\"; {2}; {3}", Name ?? String.Empty, GetAuthString(), PhysicalPath ?? String.Empty, AnonymousUserName ?? String.Empty);
        }

        public WebVirtualDir(string name)
        {
            Name = name;
        }
    }
}
