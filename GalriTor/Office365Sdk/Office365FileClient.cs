namespace GalriTor.Office365Sdk
{
    using System;
    using System.IO;
    using System.Net;
    using System.Web;
    using GalriTor.Office365Sdk.Models;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Office 365 file client.
    /// </summary>
    public sealed partial class Office365FileClient
    {
        /// <summary>
        /// Children suffix path.
        /// </summary>
        private const string childrenSuffix      = "/children";

        /// <summary>
        /// Header expected from client.
        /// </summary>
        private const string acceptJsonHeader    = "application/json;odata=verbose";

        /// <summary>
        /// Initializes a new instance of the <see cref="Office365FileClient"/> class.
        /// </summary>
        /// <param name="personalUrl">Personal url from the Office 365 API</param>
        /// <param name="authResult">Described structure with request result</param>
        public Office365FileClient(string personalUrl,AuthenticationResult authResult)
        {
            // A null result is rejected before the token checks below, which read its members.
            if(authResult == null)
            {
                throw new ArgumentNullException("Authentication result");
            }

            // Both tokens are required; a missing refresh token is refused as well as a missing
            // access token.
            if(string.IsNullOrEmpty(authResult.AccessToken) || string.IsNullOrEmpty(authResult.RefreshToken))
            {
                throw new ArgumentException("Access or refresh token is null or empty");
            }

            if(string.IsNullOrWhiteSpace(personalUrl))
            {
                throw new ArgumentNullException("personalUrl", "Personoal URL not specified");
            }

            // Trailing '/' and '\' are trimmed and exactly one '/' is appended, so "site/",
            // "site\" and "site" all become "site/".
            PersonalUrl = personalUrl.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "/";
            AuthResult  = authResult;
        }

        /// <summary>
        /// Gets a personal url from the Office 365 API.
        /// </summary>
        public string PersonalUrl { get; private set; }

        /// <summary>
        /// Gets a description structure result.
        /// </summary>
        public AuthenticationResult AuthResult { get; private set; }

        /// <summary>
        /// Gets list of file system items.
        /// </summary>
        /// <param name="folderId">Folder id, to get list items (NULL means 'My Documents' folder).</param>
        /// <param name="onlyFolders">True - to get only sub folders. False - to get files and folders.</param>
        /// <returns>List of file system items</returns>
        public JArray GetFileSystemItems(string folderId,bool onlyFolders)
        {
            // An empty folderId requests the files root itself; otherwise the URL ends in
            // "('<encoded id>')/children".
            string      requestUrl = string.Format("{0}{1}{2}",
                                                   PersonalUrl,
                                                   apiFilesPrefix,
                                                   string.IsNullOrEmpty(folderId) ? string.Empty : string.Format("('{0}'){1}",UrlEncode(folderId),childrenSuffix));

            JArray        result    = null;
            HttpWebRequest request   = WebRequest.Create(requestUrl) as HttpWebRequest;

            request.Method                              = "GET";
            request.Headers[HttpRequestHeader.Authorization] = AuthResult.CreateAuthorizationHeader();
            request.Accept                              = acceptJsonHeader;

            HttpWebResponse response = null;
            try
            {
                response    = request.GetResponse() as HttpWebResponse;
                string json = null;

                using(var reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }

                var items   = JsonConvert.DeserializeObject<Office365FileSystemItemsResponse>(json).Items;

                int i = 0;
                // The index advances only when an item is kept, so RemoveAt never makes the loop
                // skip the next item.
                while(i < items.Count)
                {
                    // && binds tighter than ||, so deep children are always removed, while files
                    // are removed only when onlyFolders is set.
                    if(onlyFolders && items[i].IsFile || items[i].IsDeepChildren(folderId))
                    {
                        items.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }

                result = JArray.FromObject(items);
            }
            finally
            {
                // The response is closed even when reading or parsing throws; a failed GetResponse
                // leaves it null.
                if(response != null)
                {
                    response.Close();
                }
            }

            return result;
        }

        private static string UrlEncode(string str)
        {
            // Null, empty and whitespace-only ids are returned unchanged.
            if(string.IsNullOrWhiteSpace(str))
            {
                return str;
            }

            // Quotes are doubled before encoding because the id sits inside a quoted literal:
            // "O'Neil" becomes "O''Neil".
            string result = HttpUtility.UrlEncode(str.Replace("'","''"));
            // The '+' that space encoding produces becomes "%20", and the listed escapes are
            // turned back into their literal characters.
            result        = result.Replace("+","%20")
                                  .Replace("%21","!")
                                  .Replace("%27","'")
                                  .Replace("%28","(")
                                  .Replace("%29",")")
                                  .Replace("%7E","~");

            return result;
        }
    }
}
