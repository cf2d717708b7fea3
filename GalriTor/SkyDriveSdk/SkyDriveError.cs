using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Error details
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveErrorObject
  {
    /// <summary>
    /// Description of the error.
    /// </summary>
    [JsonProperty("code")]
    public string Code { get; set; }

    /// <summary>
    /// Additional information about the error.
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; }
  }

  /// <summary>
  /// Error details object
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveError
  {
    /// <summary>
    /// Error details
    /// </summary>
    [JsonProperty("error")]
    public SkyDriveErrorObject Error { get; set; }
  }
}
