using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Authentication response for successful authentication.
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveSession
  {
    /// <summary>
    /// Token type. Should be always: bearer
    /// </summary>
    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// Number of seconds until the access token expires.
    /// <para>0 if no specific expiration.</para>
    /// </summary>
    [JsonProperty("expires_in")]
    public long ExpiresIn { get; set; }

    /// <summary>
    /// Permissions associated with the access token. 
    /// <para>May be null if the request had a refresh_token but no scope.</para>
    /// </summary>
    [JsonProperty("scope")]
    public string Scopes { get; set; }

    /// <summary>
    /// An access token for the app.
    /// </summary>
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    /// <summary>
    /// Token for Single Sign On. 
    /// <para>Only if wl.signin was included in the requested scopes.</para>
    /// </summary>
    [JsonProperty("authentication_token")]
    public string AuthenticationToken { get; set; }
  }

  /// <summary>
  /// Can be any resource that was shared with (contains only access flag).
  /// </summary>
  [JsonObject]
  public sealed class SkyDriveWith
  {
    /// <summary>
    /// Access string
    /// </summary>
    [JsonProperty("access")]
    public string Access { get; set; }
  }
}
