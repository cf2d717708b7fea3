using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// User information.
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveUserInfo
  {
    /// <summary>
    /// An ID for the file that is unique among all file types across all users. 
    /// You use this ID when creating optimized URLs targeting data related to this file. 
    /// The ID is the same across every instance of an item.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// The full name of the owner of the folder
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// The first name of the owner of the folder. This field may not always be returned.
    /// </summary>
    [JsonProperty("first_name")]
    public string FirstName { get; set; }

    /// <summary>
    /// The last name of the owner of the folder. This field may not always be returned.
    /// </summary>
    [JsonProperty("last_name")]
    public string LastName { get; set; }

    /// <summary>
    /// A URL that you can provide to users to view the owner's profile. This link redirects to a web application.
    /// </summary>
    [JsonProperty("link")]
    public string Link { get; set; }

    /// <summary>
    /// The gender of the user. This value will be either male or female. This field may not always be returned.
    /// </summary>
    [JsonProperty("gender")]
    public string Gender { get; set; }

    /// <summary>
    /// The locale of the user who owns the folder. This will identify language preference if available.
    /// <para>Locale values:  http://www.iana.org/assignments/language-subtag-registry</para>
    /// </summary>
    [JsonProperty("locale")]
    public string Locale { get; set; }

    /// <summary>
    /// The most recent time a change was made to the folder's metadata (for example, the folder name was changed). This field is formatted as an ISO 8601 timestamp.
    /// </summary>
    [JsonProperty("updated_time")]
    public string UpdatedTime { get; set; }
  }
}
