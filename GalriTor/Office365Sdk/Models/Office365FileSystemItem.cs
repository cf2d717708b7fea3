namespace GalriTor.Office365Sdk.Models
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Structure, that describes files or folders on Office 365 file system.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class Office365FileSystemItem
    {
        /// <summary>
        /// Separator used to tell nested ids from direct children in IsDeepChildren.
        /// </summary>
        private const string pathSep = "/";

        /// <summary>
        /// Gets or sets unique item identifier
        /// </summary>
        [JsonProperty("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets entity tag for file
        /// </summary>
        [JsonProperty("ETag")]
        public string ETag { get; set; }

        /// <summary>
        /// Gets or sets file name
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets file size
        /// </summary>
        [JsonProperty("Size")]
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets URL to view file
        /// </summary>
        [JsonProperty("Url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets name-value pairs
        /// </summary>
        [JsonProperty("__metadata")]
        public Office365MetadataItem Metadata { get; set; }

        /// <summary>
        /// Gets or sets created by info
        /// </summary>
        [JsonProperty("CreatedBy")]
        public Office365OwnerInfo CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets last modified by info
        /// </summary>
        [JsonProperty("LastModifiedBy")]
        public Office365OwnerInfo LastModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets created date
        /// </summary>
        [JsonProperty("TimeCreated")]
        public DateTime TimeCreated { get; set; }

        /// <summary>
        /// Gets or sets last modified date
        /// </summary>
        [JsonProperty("TimeLastModified")]
        public DateTime TimeLastModified { get; set; }

        /// <summary>
        /// Gets or sets number of children
        /// </summary>
        [JsonProperty("ChildrenCount")]
        public long? ChildrenCount { get; set; }

        /// <summary>
        /// Gets or sets children info
        /// </summary>
        [JsonProperty("Children")]
        public Office365Children Children { get; set; }

        /// <summary>
        /// Gets true, if this element is file, otherwise false.
        /// </summary>
        [JsonIgnore]
        public bool IsFile
        {
            // Metadata type wins when present. Without it, an item counts as a folder only if both
            // ChildrenCount and Children were supplied, and as a file otherwise.
            get
            {
                if(Metadata != null)
                {
                    return Metadata.IsFile;
                }

                if(ChildrenCount.HasValue && Children != null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets true, if element is deep children.
        /// </summary>
        /// <param name="parentId">Parent id</param>
        /// <returns>True or false</returns>
        public bool IsDeepChildren(string parentId)
        {
            if(string.IsNullOrEmpty(Id))
            {
                return false;
            }

            if(string.IsNullOrEmpty(parentId))
            {
                return this.Id.Contains(pathSep);
            }

            // An id no longer than parentId cannot lie below it, and this check also keeps
            // Substring in range.
            if(Id.Length <= parentId.Length)
            {
                return false;
            }

            // Skips parentId and one separator character. With parentId "A", "A/B/c" leaves "B/c"
            // and returns true, while "A/c" leaves "c" and returns false.
            return Id.Substring(parentId.Length+1).Contains(pathSep);
        }
    }
}
