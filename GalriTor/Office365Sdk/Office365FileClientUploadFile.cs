/*
 * Uploads a local file into a folder by streaming its bytes as the body of a POST. The body goes
 * to an "add" endpoint whose URL carries the encoded target path and the overwrite flag. The file
 * is read in chunks of at most 512 KB and written straight to the request stream. The reply is
 * then read as JSON and returned as the new item.
 */
namespace GalriTor.Office365Sdk
{
    using System;
    using System.IO;
    using System.Net;
    using GalriTor.Office365Sdk.Models;
    using Newtonsoft.Json;

    /// <summary>
    /// Office 365 file client; upload file method implementation.
    /// </summary>
    partial class Office365FileClient
    {
        /// <summary>
        /// Add file suffix path.
        /// </summary>
        private const string addFileSuffix                   = "/add(name='{0}',overwrite='{1}')";

        /// <summary>
        /// Expected content type for upload
        /// </summary>
        private const string octetStreamContentType          = "application/octet-stream";

        /// <summary>
        /// Chunk size for upload data 
        /// </summary>
        private const int    chunkUploadSize                 = 512 * 1024; // 512 KB

        /// <summary>
        /// Upload file to Office 365 file system.
        /// </summary>
        /// <param name="parentFolderId">Parent folder, to save file (NULL means 'My Documents' folder).</param>
        /// <param name="filePath">File path to upload file from.</param>
        /// <param name="overwrite">True - to overwrite existed file, otherwise - False</param>
        /// <returns>Describe uploaded file structure</returns>
        public Office365FileSystemItem UploadFile(string parentFolderId,string filePath,bool overwrite)
        {
            FileInfo   info        = new FileInfo(filePath);
            // Only the file name is kept; for parent "Docs/" and "C:\a\b.txt" the target is
            // "Docs/b.txt".
            string     targetPath  = string.IsNullOrWhiteSpace(parentFolderId) ? info.Name : string.Format("{0}/{1}",
                                                                                                           parentFolderId.TrimEnd(Path.DirectorySeparatorChar,
                                                                                                                                  Path.AltDirectorySeparatorChar),
                                                                                                           info.Name);
            // bool.ToString yields "True" or "False", so the URL ends like
            // "/add(name='Docs%2fb.txt',overwrite='True')".
            string     requestUrl  = string.Format("{0}{1}{2}",
                                                   PersonalUrl,
                                                   apiFilesPrefix,
                                                   string.Format(addFileSuffix,UrlEncode(targetPath),overwrite.ToString()));

            HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;

            request.Method                              = "POST";
            request.Headers[HttpRequestHeader.Authorization] = AuthResult.CreateAuthorizationHeader();
            request.ContentType                         = octetStreamContentType;
            request.Accept                              = acceptJsonHeader;

            // Infinite timeouts keep large uploads from being cut off partway through.
            request.ReadWriteTimeout                    = System.Threading.Timeout.Infinite;
            request.Timeout                             = System.Threading.Timeout.Infinite;
            // With buffering off, the body streams straight to the network, so ContentLength must
            // be set before the request stream is opened.
            request.AllowWriteStreamBuffering           = false;

            using(FileStream source = info.OpenRead())
            {
                // Must equal the exact file length, because unbuffered streaming sends this value
                // as the length of the body.
                request.ContentLength = source.Length;

                using(Stream stream = request.GetRequestStream())
                {
                    int    bytesRead   = 0;
                    // The buffer is sized to the smaller of the chunk size and the file. A
                    // 100-byte file gets a 100-byte buffer, and a 2 MB file gets 512 KB, read four
                    // times.
                    byte[] buffer      = new byte[Math.Min((long)chunkUploadSize,source.Length)];

                    // An empty file yields a zero-length buffer, so Read returns 0 at once and an
                    // empty body is sent.
                    while((bytesRead = source.Read(buffer,0,buffer.Length)) > 0)
                    {
                        // Only bytesRead bytes are written, since the last read is usually shorter
                        // than the buffer.
                        stream.Write(buffer,0,bytesRead);
                        stream.Flush();
                    }

                    stream.Close();
                }
            }

            Office365FileSystemItem result   = null;
            HttpWebResponse         response = null;

            try
            {
                // The response is requested only after the whole body is written and the request
                // stream is closed.
                response    = request.GetResponse() as HttpWebResponse;

                string json = null;

                using(StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }

                // The uploaded item is unwrapped from the "d" property of the reply.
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
