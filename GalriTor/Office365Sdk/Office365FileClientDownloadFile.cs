namespace GalriTor.Office365Sdk
{
    using System.IO;
    using System.Net;

    /// <summary>
    /// Office 365 file client; download file method implementation.
    /// </summary>
    partial class Office365FileClient
    {
        /// <summary>
        /// Download file suffix path.
        /// </summary>
        private const string downloadSuffix = "_api/files('{0}')/download";

        /// <summary>
        /// Download file from Office 365 file system.
        /// </summary>
        /// <param name="fileId">File id to download</param>
        /// <returns>Stream to read file</returns>
        /// <notes>
        /// User should respect to close this stream, after reading
        /// </notes>
        public Stream DownloadFile(string fileId)
        {
            string        url     = string.Format("{0}/{1}",
                                                  PersonalUrl,
                                                  string.Format(downloadSuffix,UrlEncode(fileId)));
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            request.Method                              = "GET";
            request.Headers[HttpRequestHeader.Authorization] = AuthResult.CreateAuthorizationHeader();

            // Timeouts are disabled so that large downloads are never cut off. A stalled
            // connection therefore waits without limit.
            request.ReadWriteTimeout                    = System.Threading.Timeout.Infinite;
            request.Timeout                             = System.Threading.Timeout.Infinite;

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            return response.GetResponseStream();
        }
    }
}
