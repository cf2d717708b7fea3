namespace GalriTor.Office365Sdk.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// This object describes deep children.
    /// </summary>
    public sealed class Office365Children
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Office365Children"/> class.
        /// </summary>
        /// <param name="deferred">Deffered children description</param>
        [JsonConstructor]
        public Office365Children(ChildrenDeferred deferred)
        {
            Deferred = deferred;
        }

        /// <summary>
        /// Gets children deferred structure.
        /// </summary>
        [JsonProperty("__deferred")]
        public ChildrenDeferred Deferred { get; private set; }

        /// <summary>
        /// Gets uri of children.
        /// </summary>
        [JsonIgnore]
        public string Uri 
        { 
            // Returns null when there is no "__deferred" block, so callers need not check Deferred
            // first.
            get
            {
                if(Deferred != null)
                    return Deferred.Uri;

                return null;
            }
        }

        /// <summary>
        /// Describes a structure with uri to all children.
        /// </summary>
        public sealed class ChildrenDeferred
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ChildrenDeferred"/> class.
            /// </summary>
            /// <param name="uri">Uri to query children</param>
            [JsonConstructor]
            public ChildrenDeferred(string uri)
            {
                Uri = uri;
            }

            /// <summary>
            /// Gets uri of children.
            /// </summary>
            [JsonProperty("uri")]
            public string Uri { get; private set; }
        }
    }
}
