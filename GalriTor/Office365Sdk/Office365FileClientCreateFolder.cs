/*
 * Creates a folder by posting a small JSON body to the personal files endpoint and returns the
 * server's description of the new item. The folder path is built from the parent id and the name,
 * escaped, placed into a fixed template and sent as UTF-8. The body must be fully written before
 * the response is requested, and the response is read, unwrapped from its "d" wrapper and closed.
 */
namespace GalriTor.Office365Sdk
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;
    using GalriTor.Office365Sdk.Models;
    using Newtonsoft.Json;

    /// <summary>
    /// Office 365 file client; create folder method implementation.
    /// </summary>
    partial class Office365FileClient
    {
        /// <summary>
        /// Folder create payload.
        /// </summary>
        private const string folderCreateTemplate = "{{\"__metadata\":{{\"type\":\"MS.FileServices.Folder\"}},\"Name\":\"{0}\"}}";

        /// <summary>
        /// Creates new folder on target url path.
        /// </summary>
        /// <param name="parentFolderId">Parent folder id, to create new sub folder (NULL means 'My Documents' folder).</param>
        /// <param name="folderName">Folder name to create.</param>
        /// <returns>Created folder structure</returns>
        public Office365FileSystemItem CreateFolder(string parentFolderId,string folderName)
        {
            // A blank parent uses the name alone; otherwise separators at the join are trimmed, so
            // parent "Docs/" and name "/New" give "Docs/New".
            string url          = string.IsNullOrWhiteSpace(parentFolderId) ? folderName : string.Format("{0}/{1}",
                                                                                                        parentFolderId.TrimEnd(Path.DirectorySeparatorChar,
                                                                                                                               Path.AltDirectorySeparatorChar),
                                                                                                        folderName.TrimStart(Path.DirectorySeparatorChar,
                                                                                                                             Path.AltDirectorySeparatorChar));
            // The path is escaped before it goes into the template, because the template puts it
            // inside a quoted JSON string.
            string data         = string.Format(folderCreateTemplate,
                                                PrepareLiteralString(url));
            // PersonalUrl already ends in "/", so the result is ".../_api/files" with no doubled
            // slash.
            string requestUrl   = string.Format("{0}{1}",
                                                 PersonalUrl,
                                                 apiFilesPrefix);

            HttpWebRequest request    = WebRequest.Create(requestUrl) as HttpWebRequest;

            request.Method                              = "POST";
            request.Headers[HttpRequestHeader.Authorization] = AuthResult.CreateAuthorizationHeader();
            request.ContentType                         = acceptJsonHeader;
            request.Accept                              = acceptJsonHeader;

            // ContentLength must be the UTF-8 byte count, not the character count, since non-ASCII
            // characters take more than one byte.
            byte[] payload = Encoding.UTF8.GetBytes(data);
            request.ContentLength = payload.Length;

            using(Stream stream = request.GetRequestStream())
            {
                stream.Write(payload,0,payload.Length);
                stream.Flush();
                stream.Close();
            }

            Office365FileSystemItem result   = null;
            HttpWebResponse         response = null;

            try
            {
                // If the server rejects the request, this throws, response stays null and the
                // exception propagates after the finally block.
                response    = request.GetResponse() as HttpWebResponse;
                string json = null;

                using(StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }

                // The created folder sits under the "d" property, which
                // Office365FileSystemItemResponse maps to Item.
                result      = JsonConvert.DeserializeObject<Office365FileSystemItemResponse>(json).Item;
            }
            finally
            {
                if(response != null)
                {
                    response.Close();
                }
            }

            return result;
        }
    }
}
