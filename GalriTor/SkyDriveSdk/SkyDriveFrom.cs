using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Info about owner of the item
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveFrom
  {
    /// <summary>
    /// Name of the owner
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// ID of the owner
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }
  }
}
