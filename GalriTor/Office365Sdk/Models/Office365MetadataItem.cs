namespace GalriTor.Office365Sdk.Models
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Some meta info for Office 365 files.
    /// </summary>
    public sealed class Office365MetadataItem
    {
        private const string fileType   = "MS.FileServices.File";
        private const string folderType = "MS.FileServices.Folder";

        /// <summary>
        /// Initializes a new instance of the <see cref="Office365MetadataItem"/> class.
        /// </summary>
        /// <param name="id">Content entry id</param>
        /// <param name="type">Content entry type</param>
        /// <param name="uri">Data endpoint to retrieve more info</param>
        [JsonConstructor]
        public Office365MetadataItem(string id,string type,string uri)
        {
            Id   = id;
            Uri  = uri;
            Type = type;
        }

        /// <summary>
        /// Gets content entry id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; private set; }

        /// <summary>
        /// Gets data endpoint to retrieve more info.
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; private set; }

        /// <summary>
        /// Gets content entry type.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; private set; }

        /// <summary>
        /// Gets true, if entry is file, otherwise false.
        /// </summary>
        [JsonIgnore]
        public bool IsFile
        {
            // A missing or blank type counts as a file. Otherwise the comparison ignores case, so
            // "ms.fileservices.file" also matches.
            get
            {
                return 
                    string.IsNullOrWhiteSpace(Type) || 
                    string.Equals(fileType,Type,StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
