/*
 * Maps one Dropbox metadata entry from JSON onto properties; a folder entry can carry its children
 * in Contents, and Name is derived from Path rather than read from JSON.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

namespace HttpCommander
{
    /// <summary>
    /// OptIn serialization means only members marked with JsonProperty are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class DropboxItem
    {
        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("rev")]
        public string Revision { get; set; }

        /// <summary>
        /// Gets or sets a whether a thumbnail exists.
        /// </summary>
        [JsonProperty("thumb_exists")]
        public bool ThumbExists { get; set; }


        /// <summary>
        /// Gets or sets the total size in bytes.
        /// </summary>
        [JsonProperty("bytes")]
        public long Bytes { get; set; }

        [JsonProperty("modified")]
        public DateTime Modified { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("is_dir")]
        public bool IsDir { get; set; }

        [JsonProperty("mime_type")]
        public string MimeType { get; set; }

        [JsonProperty("size")]
        public string SizeString { get; set; }

        [JsonProperty("root")]
        public string RootType { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("contents")]
        public List<DropboxItem> Contents { get; set; }

        [JsonProperty("is_deleted")]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                    return string.Empty;
                int index = Path.LastIndexOf('/');
                // The last slash must exist and must not be the final character: /Photos/a.jpg
                // gives a.jpg, while /Photos/ or a path with no slash gives an empty string.
                if(index >= 0 && index < Path.Length-1)
                    return Path.Substring(index+1);
                return string.Empty;
            }
        }
    }
}
