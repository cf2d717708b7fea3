namespace GalriTor.Office365Sdk.Models
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Office 365 items structure with file system metadata items.
    /// </summary>
    internal sealed class Office365FileSystemItemsResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Office365FileSystemItemsResponse"/> class.
        /// </summary>
        /// <param name="d">File system items structure</param>
        public Office365FileSystemItemsResponse(Office365FileSystemItemsResults d)
        {
            D = d;
        }

        /// <summary>
        /// Gets or sets file system items.
        /// </summary>
        [JsonProperty("d")]
        public Office365FileSystemItemsResults D { get; set; }

        /// <summary>
        /// Gets list of file system items.
        /// </summary>
        [JsonIgnore]
        public List<Office365FileSystemItem> Items 
        { 
            // Returns null, not an empty list, when "d" is missing. Callers must test for null
            // before iterating.
            get
            {
                if(D != null)
                    return D.Results;

                return null;
            }
        }

        /// <summary>
        /// Structure with list of file system items.
        /// </summary>
        internal sealed class Office365FileSystemItemsResults
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Office365FileSystemItemsResults"/> class.
            /// </summary>
            /// <param name="results">File system items</param>
            [JsonConstructor]
            public Office365FileSystemItemsResults(List<Office365FileSystemItem> results)
            {
                Results = results;
            }

            /// <summary>
            /// Gets list of file system items.
            /// </summary>
            [JsonProperty("results")]
            public List<Office365FileSystemItem> Results { get; private set; }
        }
    }
}
