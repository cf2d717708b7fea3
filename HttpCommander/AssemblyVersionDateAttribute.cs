/*
 * Assembly-level attribute, allowed once per assembly, that stores the version-date string passed
 * to its constructor and exposes it read-only through VersionDate.
 */
using System;

namespace HttpCommander {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class AssemblyVersionDateAttribute : Attribute
    {
        private string versionDate;

        public AssemblyVersionDateAttribute(string versionDate)
        {
            this.versionDate = versionDate;
        }

        public string VersionDate
        {
            get
            {
                return this.versionDate;
            }
        }
    }
}
