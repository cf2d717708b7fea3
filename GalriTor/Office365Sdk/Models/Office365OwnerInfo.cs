namespace GalriTor.Office365Sdk.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Office 365 item owner info.
    /// </summary>
    public sealed class Office365OwnerInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Office365OwnerInfo"/> class.
        /// </summary>
        /// <param name="id">User's unique id number.</param>
        /// <param name="name">Display name of the user.</param>
        /// <param name="puid">The user's PUID as a base-10 string. (Optional)</param>
        [JsonConstructor]
        public Office365OwnerInfo(string id,string name,string puid)
        {
            Id   = id;
            Name = name;
            Puid = puid;
        }

        /// <summary>
        /// Gets user's unique id number.
        /// </summary>
        [JsonProperty("Id")]
        public string Id { get; private set; }

        /// <summary>
        /// Gets display name of the user.
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the user's PUID as a base-10 string. (Optional)
        /// </summary>
        [JsonProperty("Puid")]
        public string Puid { get; private set; }
    }
}
