/*
 * Holds one file-type rule: a RestrictionType, Deny unless set, and a list of extensions, written
 * to JSON as "type" and "extensions".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace HttpCommander
{
    public class FileTypeRestriction
    {
        [JsonProperty("type")]
        public RestrictionType Type = RestrictionType.Deny;

        [JsonProperty("extensions")]
        public List<string> Extensions = new List<string>();

        public FileTypeRestriction() { }
        public FileTypeRestriction(RestrictionType type, IEnumerable<string> extensions)
        {
            this.Type = type;
            // A null sequence keeps the empty default list, so Extensions is never null after
            // construction.
            if (extensions != null)
                this.Extensions = new List<string>(extensions);
        }
    }
}
