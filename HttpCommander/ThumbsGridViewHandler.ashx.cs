/*
 * Returns a small thumbnail image for the file named in the "file" query string. If thumbnails are
 * off, access is limited, the file is not a recognized image, or generation fails, it returns the
 * icon for that file type instead. ProcessRequest resolves the path, checks that the file exists
 * and that the user has permission, then looks for a cached thumbnail in a temp folder named by an
 * MD5 of the lower-cased path plus the file's last-write time. A cache hit can be answered with
 * 304 or streamed as is. On a miss the thumbnail is generated, saved to the cache if the folder is
 * writable, and streamed; otherwise it is written from memory. Cache write failures set a shared
 * ThumbnailsHelper flag that disables caching for later requests too.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Sphorium.WebDAV.Server.Framework;
using System.Drawing;
using System.Web.Hosting;
using System.Drawing.Imaging;

namespace HttpCommander
{
    public class ThumbsGridViewHandler : IHttpHandler
    {
        /// <summary>
        /// Bounds of the box passed to GenerateThumbImage, so thumbnails fit within 80x80.
        /// </summary>
        private int maxWidth = 80;
        private int maxHeight = 80;

        /// <summary>
        /// Streams the icon mapped to the file's extension from ~/Images/ext, honouring
        /// If-Modified-Since against the icon's own write time; any exception is swallowed, leaving
        /// the response empty.
        /// </summary>
        private void SendFileTypeImage(HttpContext context, string fileName)
        {
            var Ext = Path.GetExtension(fileName);

            FileType info = Utils.PropertiesManager.GetFileType(Ext);

            var FileTypeImagePath = HostingEnvironment.MapPath("~/Images/ext/" + info.Icon);

            // send 
            context.Response.Clear();
            try
            {
                DateTime lastModified = File.GetLastWriteTime(FileTypeImagePath);
                // A write time in the future is clamped to now before it becomes the Last-Modified
                // value.
                if (lastModified > DateTime.Now) lastModified = DateTime.Now;
                context.Response.Cache.SetLastModified(lastModified);
                if (context.Request.Headers.AllKeys.Contains("If-Modified-Since", StringComparer.OrdinalIgnoreCase))
                {
                    DateTime modifiedSince;
                    if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], out modifiedSince))
                    {
                        try
                        {
                            // The header has one-second resolution while file times carry
                            // fractions, so a file written at 10:00:00.600 with header 10:00:00
                            // compares against 10:00:01 and still counts as unmodified; on
                            // overflow near MaxValue, MinValue makes the check fail and the file
                            // is sent.
                            modifiedSince = modifiedSince.AddSeconds(1);
                        }
                        catch
                        {
                            modifiedSince = DateTime.MinValue;
                        }
                        if (lastModified < modifiedSince)
                        {
                            context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotModified;
                            // A 304 ends the request here without transmitting any body.
                            context.Response.Flush();
                            context.ApplicationInstance.CompleteRequest();
                            return;
                        }
                    }

                }
                context.Response.ContentType = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(Path.GetExtension(FileTypeImagePath));
                context.Response.TransmitFile(FileTypeImagePath);
            }
            catch (Exception)
            {
            }

        }

        public void ProcessRequest(HttpContext context)
        {
            // Starts true when thumbnail loading is disabled; the checks below can only turn it
            // on, never off.
            bool sendFileType = !Utils.UserSettings.EnableThumbnailViewImagesLoading;

            if (string.IsNullOrEmpty(context.Request.QueryString["file"]))
            {
                HttpContextHelper.AbortResponse(context, (int)System.Net.HttpStatusCode.BadRequest, null);
                return;
            }

            string path;
            path = context.Request.QueryString["file"];
            string filename;
            try
            {
                // An exception while resolving the path is reported as 403 with its message.
                filename = Utils.GetFullPath(path);
            }
            catch (Exception ex)
            {
                HttpContextHelper.AbortResponse(context, (int)System.Net.HttpStatusCode.Forbidden, ex.Message);
                return;
            }
            string thumbsTempFolderName = "";
            string md5Hash;
            string mimeType;
            string extension;

            string ext = Path.GetExtension(filename);

            if (!File.Exists(filename))
            {
                HttpContextHelper.AbortResponse(context, (int)System.Net.HttpStatusCode.NotFound, null);
                return;
            }

            Permission p = Utils.GetCurrentPermission(filename);
            // Lacking both Download and ListFiles, or having a disallowed extension, shows the
            // type icon instead of file content.
            if ((!p.Download && !p.ListFiles) || !Utils.IsExtensionAllowed(p, ext, false)) // no access, view as file
                sendFileType = true;

            // An empty content type means the file is not a supported image, so only its icon can
            // be shown.
            if (string.IsNullOrEmpty(ThumbnailsHelper.GetImageContentType(filename)))
            {
                sendFileType = true;
            }

            if (sendFileType)
            {
                SendFileTypeImage(context, filename);
                return;
            }

            thumbsTempFolderName = Utils.UserSettings.ThumbnailsTempFolder;

            string cacheFullPath = null;
            bool fromCache = false;
            // These three out values decide the cache file's extension, the response content type
            // and the encoder used.
            ImageFormat imageFormat = ThumbnailsHelper.GetImageFormat(filename, out mimeType, out extension);
            if (string.IsNullOrEmpty(thumbsTempFolderName))
            {
                try
                {
                    // Falls back to the system temp path, trimmed and re-terminated so it ends
                    // with exactly one separator.
                    thumbsTempFolderName = Path.GetTempPath().TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                }
                catch (Exception ex)
                {
                    thumbsTempFolderName = null;
                    ThumbnailsHelper.NoAccessWriteToThumbnailsTempFolder = true;
                    Utils.LogError(ex);
                }
            }
            else
            {
                if (!Directory.Exists(thumbsTempFolderName))
                {
                    try
                    {
                        Directory.CreateDirectory(thumbsTempFolderName);
                    }
                    catch (Exception ex)
                    {
                        thumbsTempFolderName = null;
                        ThumbnailsHelper.NoAccessWriteToThumbnailsTempFolder = true;
                        Utils.LogError(ex);
                    }
                }
            }
            if (!string.IsNullOrEmpty(thumbsTempFolderName))
            {
                // The key includes the write time in round-trip format, so editing the file yields
                // a new name and old entries are simply never found again.
                md5Hash = Utils.CalculateMD5Hash(path.ToLower() + File.GetLastWriteTime(filename).ToString("o")) + "." + extension;
                cacheFullPath = Path.Combine(thumbsTempFolderName, md5Hash);
                fromCache = File.Exists(cacheFullPath);
                // An .ico source with alpha is cached as PNG (see below), so a miss on .ico
                // retries the .png name and, on a hit, switches all format values to PNG.
                if (!fromCache && extension == "ico")
                {
                    cacheFullPath = Path.ChangeExtension(cacheFullPath, ".png");
                    fromCache = File.Exists(cacheFullPath);
                    if (fromCache)
                    {
                        extension = "png";
                        imageFormat = ImageFormat.Png;
                        mimeType = "image/png";
                    }
                }
            }

            context.Response.Clear();
            DateTime fileLastModified = File.GetLastWriteTime(filename);
            if (fileLastModified > DateTime.Now)
                fileLastModified = DateTime.Now;

            context.Response.Cache.SetLastModified(fileLastModified);

            // Only a cache hit may answer 304, comparing the source file's write time with the
            // header; on a miss the thumbnail is always built.
            if (fromCache && context.Request.Headers.AllKeys.Contains("If-Modified-Since", StringComparer.OrdinalIgnoreCase))
            {
                // Check it for browser cache
                DateTime modifiedSince;
                if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], out modifiedSince))
                {
                    try
                    {
                        modifiedSince = modifiedSince.AddSeconds(1);
                    }
                    catch
                    {
                        modifiedSince = DateTime.MinValue;
                    }
                    if (fileLastModified < modifiedSince)
                    {
                        context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotModified;
                        // Returns with content suppressed rather than completing the request as
                        // SendFileTypeImage does.
                        context.Response.SuppressContent = true;
                        return;
                    }
                }

            }

            context.Response.ContentType = mimeType;
            context.Response.BufferOutput = true;

            //Transmit from cache temp file if exist 
            if (fromCache)
            {
                context.Response.TransmitFile(cacheFullPath);
                return;
            }

            int max = Math.Max(maxWidth, maxHeight);

            Image image = null;
            Image newImage = null;
            MemoryStream stream = null;
            bool rotated;
            try
            {
                try
                {
                    image = Image.FromFile(filename);
                    newImage = ThumbnailsHelper.GenerateThumbImage(image, maxWidth, maxHeight, out rotated);

                    // Alpha icons switch extension, format and MIME type to PNG together, so the
                    // cache name, header and encoding stay consistent.
                    if (extension == "ico" && Image.IsAlphaPixelFormat(newImage.PixelFormat))
                    {
                        mimeType = "image/png";
                        imageFormat = ImageFormat.Png;
                        extension = "png";
                        rotated = false;
                    }

                    // Set again because the icon check above may have changed the MIME type.
                    context.Response.ContentType = mimeType;

                    if (!ThumbnailsHelper.NoAccessWriteToThumbnailsTempFolder)
                    {  // check write access
                        // Writes one byte to a GUID-named file to probe write access; failure sets
                        // the shared flag so this and later requests skip saving, and the probe
                        // file is deleted only if it was created.
                        string testFilename = Path.Combine(thumbsTempFolderName, Guid.NewGuid().ToString() + ".test");
                        FileStream fs = null;
                        try
                        {
                            fs = File.Create(testFilename);
                            fs.WriteByte(50);
                            fs.Close();
                        }
                        catch (Exception ex)
                        {
                            thumbsTempFolderName = null;
                            ThumbnailsHelper.NoAccessWriteToThumbnailsTempFolder = true;
                            Utils.LogError(ex);
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Close();
                                try
                                {
                                    File.Delete(testFilename);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    bool save = false;
                    if (!ThumbnailsHelper.NoAccessWriteToThumbnailsTempFolder)
                    {
                        // Recomputed here because the extension may have become png and the
                        // earlier block may not have run.
                        md5Hash = Utils.CalculateMD5Hash(path.ToLower() + File.GetLastWriteTime(filename).ToString("o")) + "." + extension;
                        cacheFullPath = Path.Combine(thumbsTempFolderName, md5Hash);
                        try
                        {
                            // A failed save is ignored and the thumbnail is sent from memory
                            // instead.
                            newImage.Save(cacheFullPath, imageFormat);
                            save = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Use cached temp file 
                    if (save)
                        context.Response.TransmitFile(cacheFullPath);
                    else
                    {
                        // Or make thumb on the fly
                        stream = new MemoryStream();
                        newImage.Save(stream, imageFormat);
                        // GetBuffer exposes the whole underlying array, which can be longer than
                        // the data, so only stream.Length bytes are written.
                        var result = stream.GetBuffer();
                        context.Response.OutputStream.Write(result, 0, (int)stream.Length);

                    }
                }
                catch (Exception)
                {
                    // Any decode, resize or encode failure falls back to the file type icon.
                    SendFileTypeImage(context, filename);
                }
            }
            finally
            {
                // Runs on every path, including the icon fallback, so the stream and both images
                // are always released.
                if (stream != null)
                    stream.Close();
                if (newImage != null)
                    newImage.Dispose();
                if (image != null)
                    image.Dispose();
            }
        }

        public bool IsReusable
        {
            get
            {
                // False, so ASP.NET does not reuse this instance across requests.
                return false;
            }
        }
    }
}
