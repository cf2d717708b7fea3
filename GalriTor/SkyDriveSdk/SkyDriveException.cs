using System;
using System.Runtime.Serialization;
using System.Net;
using System.Security.Permissions;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// Exceptions reported by authentication or API
  /// </summary>
  [Serializable]
  public class SkyDriveException : Exception, ISerializable
  {
    /// <summary>
    /// Error code
    /// </summary>
    public string ErrorCode { get; protected set; }
    /// <summary>
    /// Response status code
    /// </summary>
    public HttpStatusCode StatusCode { get; protected set; }

    /// <summary>
    /// Inner exception ctor
    /// </summary>
    /// <param name="message"></param>
    /// <param name="innerException"></param>
    public SkyDriveException(string message, Exception innerException) : base(message, innerException) {
        this.ErrorCode = null;
        // OK is the value used across these constructors when no HTTP status was given, so OK here
        // does not mean a response actually succeeded.
        this.StatusCode = HttpStatusCode.OK;
    }

    /// <summary>
    /// Constructor with no params
    /// </summary>
    public SkyDriveException() {
        this.ErrorCode = null;
        this.StatusCode = HttpStatusCode.OK;
    }

    #region error constructors

    public SkyDriveException(SkyDriveError skyDriveError, HttpStatusCode statusCode)
        : base((null!=skyDriveError && null!=skyDriveError.Error) ? skyDriveError.Error.Message : @"Unknown SkyDrive error") {
          // ErrorCode is set only when both the wrapper and its inner Error are present; otherwise
          // it keeps its default of null, and the message falls back to the fixed "Unknown
          // SkyDrive error" text.
          if (null!=skyDriveError && null!=skyDriveError.Error)
              this.ErrorCode = skyDriveError.Error.Code;
          this.StatusCode = statusCode;
    }

    /// <summary>
    /// Delegates with OK, meaning no HTTP status was supplied.
    /// </summary>
    public SkyDriveException(SkyDriveError skyDriveError)
      : this(skyDriveError, HttpStatusCode.OK) { }

    public SkyDriveException(string message, HttpStatusCode statusCode)
        : base(message) {
            this.ErrorCode = null;
            this.StatusCode = statusCode;
    }

    public SkyDriveException(string message)
        : this(message, HttpStatusCode.OK) { }

    #endregion

    #region Serialization

    /// <summary>
    /// ISerializable impl
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    protected SkyDriveException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    /// <summary>
    /// ISerializable impl
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        // Only the base Exception state is written. ErrorCode and StatusCode are not stored, so
        // they do not survive a serialization round trip.
        base.GetObjectData(info, context);
    }

    #endregion
  }
}
