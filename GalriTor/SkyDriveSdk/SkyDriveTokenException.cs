using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Thrown from SkyDriveService constructor when the access token is null or empty.
  /// </summary>
  [Serializable]
  public sealed class SkyDriveTokenException : Exception, ISerializable
  {
    /// <summary>
    /// Set only by the (message, token) constructor; null for every other constructor.
    /// </summary>
    private string token;

    /// <summary>
    /// Token provided to the ctor
    /// </summary>
    public string Token { get { return this.token; } }

    /// <summary>
    /// Default constructor
    /// </summary>
    public SkyDriveTokenException() : base() { }

    /// <summary>
    /// Constructor with message param
    /// </summary>
    /// <param name="message"></param>
    public SkyDriveTokenException(string message) : base(message) { }

    /// <summary>
    /// Constructor with message and provided token param
    /// </summary>
    /// <param name="message"></param>
    /// <param name="token"></param>
    public SkyDriveTokenException(string message, string token) 
      : base(message) {
        this.token = token;
    }

    /// <summary>
    /// Ctor with message and inner exception
    /// </summary>
    /// <param name="message"></param>
    /// <param name="innerException"></param>
    public SkyDriveTokenException(string message, Exception innerException) 
      : base(message, innerException) {}

    #region Serialization

    /// <summary>
    /// Private because the class is sealed. The formatter calls it when deserializing.
    /// </summary>
    private SkyDriveTokenException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    /// <summary>
    /// ISerializable impl
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        // Only the base Exception state is written. The token is not stored, so Token is null
        // after deserialization.
        base.GetObjectData(info, context);
    }

    #endregion
  }
}
