/*
 * Wraps the REST file API for one access token; each request is built by CreateAPIRequest, which
 * adds the "type token" Authorization header. CreateFolder posts a JSON name to a parent folder.
 * If the service reports resource_already_exists, it lists that parent's children and returns the
 * matching folder instead. UploadFile streams a local file with PUT. The static GetSkyDriveError
 * overloads turn error bodies and WebExceptions into SkyDriveException, and both operations and
 * ParseSkyDriveResponse rely on them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Globalization;
using Newtonsoft.Json;

namespace GalriTor.SkyDriveSdk
{
  /// <summary>
  /// SkyDriveService
  /// </summary>
  public sealed class SkyDriveService
  {
    private const string mePartUrl = @"me";
    private const string rootPartUrl = @"me/skydrive";
    private const string slash = @"/";
    private const string filesPartUrl = @"files/";
    private const string rootFilesPartUrl = @"me/skydrive/files";
    private const string baseAPIsUrl = @"https://apis.live.net/v5.0/";
    private const string defaultTokenType = @"bearer";
    private const string libHeaderName = "X-HTTP-Live-Library";
    private const string libHeaderValue = "HTTPCommander SkyDrive SDK 1.1";
    private const string acceptHeader = @"*/*";
    private const string jsonContentType = @"application/json; charset=UTF-8";
    /// <summary>
    /// Composite format template whose doubled braces become literal braces, so the name a gives
    /// {"name":"a"}; the name must already be escaped by PrepareLiteralString.
    /// </summary>
    private const string jsonFolderNameTemplate = @"{{""name"":""{0}""}}";
    /// <summary>
    /// Appended to every upload URL, asking the service to choose a new name when the target name
    /// is taken.
    /// </summary>
    private const string overwriteQuery = @"?overwrite=ChooseNewName";
    /// <summary>
    /// Error code that CreateFolder treats as a cue to look up the existing folder rather than
    /// fail.
    /// </summary>
    private const string resourceAlreadyExists = @"resource_already_exists";

    /// <summary>
    /// Upload buffer size, 512 × 1024 bytes; UploadFile shrinks it for smaller files.
    /// </summary>
    private const int chunkUploadSize = 524288;

    private string accessToken;
    private string tokenType;

    /// <summary>
    /// Creates an instance of SkyDriveService
    /// </summary>
    /// <param name="token">Security access token.</param>
    public SkyDriveService(string token) : this(token, null) { }

    /// <summary>
    /// Creates an instance of SkyDriveService
    /// </summary>
    /// <param name="token"></param>
    /// <param name="tokenType"></param>
    public SkyDriveService(string token, string tokenType) {
        // Uses the message-only constructor, so the exception's Token property stays null.
        if (string.IsNullOrEmpty(token))
            throw new SkyDriveTokenException("Access token in null or empty.");
        this.accessToken = token;
        // The assignment inside the condition trims before the length test, so a whitespace-only
        // type falls back to bearer, while " Bearer " is stored as "Bearer".
        if (string.IsNullOrEmpty(tokenType) || (tokenType = tokenType.Trim()).Length == 0)
            this.tokenType = defaultTokenType;
        else
            this.tokenType = tokenType;
    }

    /// <summary>
    /// Tries to parse response text as a SkyDrive error response.
    /// </summary>
    /// <param name="response"></param>
    /// <param name="statusCode"></param>
    /// <returns>SkyDriveException instance if error parsed or null</returns>
    public static SkyDriveException GetSkyDriveError(string response, HttpStatusCode statusCode) {
        if (string.IsNullOrEmpty(response))
            return null;
        // JSON that is not an error object, such as {}, still yields a SkyDriveError whose Error
        // is null, so the result is an exception with the message "Unknown SkyDrive error" rather
        // than null.
        try {
            SkyDriveError sde = JsonConvert.DeserializeObject<SkyDriveError>(response);
            if (sde != null)
                return new SkyDriveException(sde, statusCode);
        }
        catch (JsonSerializationException) {
            // Only JsonSerializationException lands here, with the raw body kept as the message;
            // malformed text raises a reader exception instead, falls to the next catch and yields
            // null.
            return new SkyDriveException(response, statusCode);
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Tries to parse response text as a SkyDrive error response.
    /// </summary>
    /// <param name="response"></param>
    /// <returns>SkyDriveException instance if error parsed or null</returns>
    public static SkyDriveException GetSkyDriveError(string response) {
        // Status defaults to OK, the same default the SkyDriveException constructors use.
        return GetSkyDriveError(response, HttpStatusCode.OK);
    }

    /// <summary>
    /// Parses SkyDrive error from provided WebException instance.
    /// </summary>
    /// <param name="webException"></param>
    /// <returns>SkyDriveException if found an error or null</returns>
    public static SkyDriveException GetSkyDriveError(WebException webException) {
        // Only HTTP responses have a status and body to parse; a WebException without a response
        // gives null.
        if (webException != null && webException.Response != null) {
            HttpWebResponse response = webException.Response as HttpWebResponse;
            if (response != null) {
                try {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream())) {
                        // Reading consumes the error stream, and any read failure is swallowed so
                        // the result is null.
                        return GetSkyDriveError(sr.ReadToEnd(), response.StatusCode);
                    }
                }
                catch {}
            }
        }
        return null;
    }

    /// <summary>
    /// Downloads file by url.
    /// </summary>
    /// <param name="url"></param>
    /// <returns>Downloaded file content</returns>
    public Stream DownloadFile(string url) {
        // The caller owns the returned stream and must dispose it to release the response; errors
        // surface as a plain WebException, untranslated.
        HttpWebRequest request = this.CreateGETRequest(url);
        WebResponse response = request.GetResponse();
        return response.GetResponseStream();
    }

    /// <summary>
    /// Creates a folder in the specific folder location.
    /// </summary>
    /// <param name="url">Files or upload_location URL of the parent folder.</param>
    /// <param name="folderName">Name of the folder which will be created.</param>
    /// <returns>Returns the folder that was created or null if folder already exists.</returns>
    public SkyDriveItem CreateFolder(string url, string folderName) {
        if (string.IsNullOrEmpty(url))
            throw new ArgumentNullException("url", "Url for create folder is null or empty.");

        bool exists = false;

        // Normalizes to the folder resource itself: .../folder.X/files first gets a slash, then
        // loses "files/", ending as .../folder.X/.
        if (!url.EndsWith(slash, StringComparison.OrdinalIgnoreCase))
            url += slash;
        if (url.EndsWith(filesPartUrl, StringComparison.OrdinalIgnoreCase))
            url = url.Remove(url.Length - filesPartUrl.Length);
        HttpWebRequest request = this.CreatePOSTRequest(url);
        request.ContentType = jsonContentType;
        
        // A null name passes through unchanged and formats as empty, giving {"name":""}.
        string json = string.Format(CultureInfo.InvariantCulture, jsonFolderNameTemplate, PrepareLiteralString(folderName));

        byte[] postContent = Encoding.UTF8.GetBytes(json);
        // ContentLength has to be set before the request stream is opened.
        request.ContentLength = postContent.Length;

        using (Stream stream = request.GetRequestStream()) {
            stream.Write(postContent, 0, postContent.Length);
        }

      HttpWebResponse response = null;
      try {
        response = (HttpWebResponse)request.GetResponse();
        // Any other success status falls through and ends as a null result.
        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created) {
            return ParseSkyDriveResponse<SkyDriveItem>(response);
        }
      }
      catch (WebException we) {
        // resource_already_exists becomes a lookup; other parsed errors are thrown as
        // SkyDriveException, and unparsed ones rethrow the original WebException.
        SkyDriveException sde = GetSkyDriveError(we);
        if (sde != null && string.Equals(resourceAlreadyExists, sde.ErrorCode, StringComparison.OrdinalIgnoreCase))
          exists = true;
        else if (sde != null)
          throw sde;
        else
          throw;
      }
      finally { response?.Close(); }
      if (exists) {
        // Lists the parent's children by adding "files/" back to the normalized URL and returns
        // the first folder or album whose name matches ignoring case.
        using (var list = (HttpWebResponse)this.CreateGETRequest(url + filesPartUrl).GetResponse())
          foreach (var child in Newtonsoft.Json.Linq.JObject.Parse(new StreamReader(list.GetResponseStream()).ReadToEnd())["data"].ToObject<SkyDriveItem[]>())
            if (child.IsFolder && string.Equals(child.Name, folderName, StringComparison.OrdinalIgnoreCase)) return child;
      }
      // When no child matches, returns a stub carrying only Name and UploadLocation set to the
      // parent URL plus "files/"; other fields keep their defaults, Count being -1.
      if (exists) return new SkyDriveItem { Name = folderName, UploadLocation = url + filesPartUrl };
      return null;
    }
    
    /// <summary>
    /// Uploads a file in the specific location
    /// </summary>
    /// <param name="url">Upload_location URL of the containing folder.</param>
    /// <param name="filePath">File to upload.</param>
    /// <returns>Returns the file that was uploaded.</returns>
    /// <remarks>SkyDrive has a limitation on file size - 2 GB for one file.</remarks>
    public SkyDriveItem UploadFile(string url, string filePath) {
        if (string.IsNullOrEmpty(url))
            throw new ArgumentNullException("url", "Upload url is null or empty");

        string fileName = Path.GetFileName(filePath);
        SkyDriveItem uploadedFile=null;

        if (!url.EndsWith(@"/", StringComparison.OrdinalIgnoreCase)) url += @"/";
        // The file name is percent-encoded so spaces and reserved characters survive in the path.
        HttpWebRequest req = this.CreatePUTRequest(url + Uri.EscapeDataString(fileName) + overwriteQuery);
        req.AllowAutoRedirect = false;
        // With write buffering off, the body streams straight out instead of being held in memory,
        // which requires ContentLength to be known before writing; it is taken from the file
        // length below.
        req.AllowWriteStreamBuffering = false;

        // get the file content
        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None)) {
            // FileShare.None blocks other opens of the file during the upload, so the declared
            // length matches the bytes read.
            req.ContentLength = fs.Length;
            using (Stream stream = req.GetRequestStream()) {
                int read = 0;
                // Buffer is the smaller of 512 KiB and the file length; a 1000-byte file gets a
                // 1000-byte buffer, and an empty file gets a zero-length one, so Read returns 0
                // and nothing is written.
                byte[] bytes = new byte[Math.Min(chunkUploadSize, fs.Length)];
                while ((read = fs.Read(bytes, 0, bytes.Length)) > 0) {
                    stream.Write(bytes, 0, read);
                    stream.Flush();
                }
            }
        }

        // parse the response
        HttpWebResponse response = null;
        try {
        response = (HttpWebResponse)req.GetResponse();
        // Other success statuses return the still-null uploadedFile.
        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created) {
            return ParseSkyDriveResponse<SkyDriveItem>(response);
        }
        }
        catch (WebException we) {
            SkyDriveException ex = GetSkyDriveError(we);
            if (ex != null)
                throw ex;
            else
                throw;
        }
        finally { response?.Close(); }
        return uploadedFile;
    }

    // Static methods

    private static T ParseSkyDriveResponse<T>(HttpWebResponse response) {
      // Stays default(T) for a null response or a body that deserializes to null, such as JSON
      // null.
      T t=default(T);
      if (response != null) {
          using (StreamReader sr = new StreamReader(response.GetResponseStream())) {
              string result = sr.ReadToEnd();
              try {
                  t = JsonConvert.DeserializeObject<T>(result);
              }
              catch (JsonSerializationException) {
                  // Reparses the body as an error object; a parsed error replaces the
                  // serialization exception.
                  SkyDriveException se = GetSkyDriveError(result);
                  if (se != null)
                    throw se;
                  else
                    throw;
              }
          }
      }
      return t;
    }

    // private methods

    private HttpWebRequest CreateAPIRequest(string url, string method) {
      HttpWebRequest request = WebRequest.Create(new Uri(url)) as HttpWebRequest;

      request.Method = method;
      request.AllowAutoRedirect = true;
      request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
      request.KeepAlive = false;
      request.ReadWriteTimeout = -1;
      // Both -1 values mean infinite, so neither the whole request nor individual reads and writes
      // time out.
      request.Timeout = -1;

      // Header value is the token type, a space and the token, for example "bearer abc".
      request.Headers[HttpRequestHeader.Authorization] = string.Format(CultureInfo.InvariantCulture, @"{0} {1}", this.tokenType, this.accessToken);
      request.Accept = acceptHeader;

      return request;
    }

    private HttpWebRequest CreateGETRequest(string url) {
        return this.CreateAPIRequest(url, @"GET");
    }

    private HttpWebRequest CreatePUTRequest(string url) {
        return this.CreateAPIRequest(url, @"PUT");
    }

    private HttpWebRequest CreatePOSTRequest(string url) {
        return this.CreateAPIRequest(url, @"POST");
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: a"b becomes a\"b.
    /// </summary>
    private static string PrepareLiteralString(string input) {
        if (!string.IsNullOrEmpty(input)) {
          return input.Replace(System.Environment.NewLine, @"\r\n"). // cascading escape of new lines
                      Replace(@"\", @"\\").       // cascading escape of \ char
                      Replace("\"", "\\\"");      // finally we escape the ""
        }
        // Null or empty input is returned unchanged.
        return input;
    }
  }
}
