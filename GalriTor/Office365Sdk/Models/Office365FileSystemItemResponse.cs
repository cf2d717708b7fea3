namespace GalriTor.Office365Sdk.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Wrapper for single-item replies, where the item sits under the top-level "d" member.
    /// </summary>
    internal sealed class Office365FileSystemItemResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Office365FileSystemItemResponse"/> class.
        /// </summary>
        /// <param name="item">File system item</param>
        [JsonConstructor]
        public Office365FileSystemItemResponse(Office365FileSystemItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Gets file system item.
        /// </summary>
        [JsonProperty("d")]
        public Office365FileSystemItem Item { get; private set; }
    }
}
