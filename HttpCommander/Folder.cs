/*
 * Describes one shared folder: a display name, a location written as "path" in JSON, optional text
 * fields, and the lists of user and group permissions. Only members marked JsonProperty take part
 * in JSON because of the OptIn setting.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpCommander
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Folder : IEquatable<Folder>
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("path")]
        public string Location;

        [JsonProperty("description")]
        public string Description;

        [JsonProperty("customField")]
        public string CustomField;

        [JsonProperty("userPerms")]
        public List<Permission> UserPermissions = new List<Permission>();

        [JsonProperty("groupPerms")]
        public List<Permission> GroupPermissions = new List<Permission>();

        /// <summary>A user/group filter (the query of a group-policy drive); only the users it passes get the folder.</summary>
        [JsonProperty("filter")]
        public string Filter;

        public Folder()
        {

        }

        public Folder(string name, string location)
        {
            this.Name = name;
            this.Location = location;
        }

        /// <summary>
        /// Two folders are equal when their names match ignoring case. List&lt;Folder&gt;.IndexOf
        /// and Contains use this, so the folder manager finds and de-duplicates folders by name
        /// alone.
        /// </summary>
        public bool Equals(Folder other)
        {
            return String.Compare(Name, other.Name, true) == 0;
        }
    }
}
