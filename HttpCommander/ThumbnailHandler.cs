/*
 * Serves a small preview of the image named by the file query value. The request must pass the
 * thumbnail setting, path resolution, existence, permission, extension and image-type checks; each
 * failure ends with an HTTP status through AbortResponse. The handler then answers 304 when
 * If-Modified-Since is not older than the file. Otherwise it sends an embedded thumbnail that
 * fits, a generated one, or the original file when the helper says to. Alpha images with ico or
 * jpg extensions are re-encoded as PNG.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;


namespace HttpCommander
{
	// ashx?file=dir/image.jpg			
	public class ThumbnailHandler : IHttpHandler
	{
		public void ProcessRequest (HttpContext context)
		{
			if (!Utils.UserSettings.ShowImagesThumbnail)
			{
				HttpContextHelper.AbortResponse(context, 403, Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
				return;	
			}
			
			if (String.IsNullOrEmpty(context.Request.QueryString["file"]))
			{
				HttpContextHelper.AbortResponse(context, 400, null);
				return;
			}
			string fileName = context.Request.QueryString["file"];
			string absPath = null;
			try
			{
				absPath = Utils.GetFullPath(fileName);	
			}
			catch(Exception ex) 
			{ 
				HttpContextHelper.AbortResponse(context, 403, ex.Message);
				return;
			}
	
			if (!File.Exists(absPath))
			{
				HttpContextHelper.AbortResponse(context, 404, null);
				return;
			}
			
			var perm = Utils.GetCurrentPermission(absPath);
			
			// Either Download or ListFiles is enough, but the extension must also be allowed.
			if ((!perm.Download && !perm.ListFiles) || 
				!Utils.IsExtensionAllowed(perm, Path.GetExtension(absPath), false))
			{
				HttpContextHelper.AbortResponse(context, 403, Utils.LocalizationsManager.GetString("ServerPermissionDenied"));
				return;
			}
			string imageContentType = ThumbnailsHelper.GetImageContentType(absPath);
			if (String.IsNullOrEmpty(imageContentType))
			{
				HttpContextHelper.AbortResponse(context, 403, Utils.LocalizationsManager.GetString("ServerIncorrectImageContentType"));
				return;
			}
			
			// Do not alloc memory on the frequent loads, check the date first
			context.Response.Clear();
			DateTime lastModified = File.GetLastWriteTime(absPath);
			// Clamps a future write time to now, so Last-Modified is never ahead of the server
			// clock.
			if (lastModified > DateTime.Now) lastModified = DateTime.Now;
			context.Response.Cache.SetLastModified(lastModified);

			//Check and send with NotModified status
			if (context.Request.Headers.AllKeys.Contains("If-Modified-Since", StringComparer.OrdinalIgnoreCase))
			{
				DateTime lastRequest;
				// RFC1123 date string
				if (DateTime.TryParse(context.Request.Headers["If-Modified-Since"], out lastRequest))
				{
					// One second is added because the header has whole-second precision. A file
					// written at 10:00:00.400 with header 10:00:00 gives 10:00:01, and so a 304.
					// Overflow near DateTime.MaxValue yields MinValue, which never matches.
					try { lastRequest = lastRequest.AddSeconds(1); }
					catch { lastRequest = DateTime.MinValue; }
					if (lastModified < lastRequest)
					{
						context.Response.StatusCode = 304;  //the files are equal - no further data needed
						context.Response.SuppressContent = true;
						return;
					}
				}
			}
			
			context.Response.ContentType = "image/jpeg";
			context.Response.BufferOutput = true;

			// 160 with the default 160×120 bounds.
			int max = Math.Max(this.maxWidth, this.maxHeight);

			Image img = null;
			Image thumb = null;
			MemoryStream msTum = null;
			MemoryStream ms = null;
			try
			{			
				img = Image.FromFile(absPath);
				bool alpha = Image.IsAlphaPixelFormat(img.PixelFormat);

				bool transferFile = false;
				if (img.PropertyIdList.Contains(0x501B)) // PropertyTagThumbnailData
				{
					PropertyItem thumbData = img.GetPropertyItem(0x501B);
					ms = new MemoryStream();
					ms.Write(thumbData.Value, 0, thumbData.Value.Length);
					thumb = Image.FromStream(ms);
					// The embedded thumbnail is dropped if either side exceeds that max or the
					// original's size.
					if (thumb.Width > max || thumb.Height > max || thumb.Width > img.Width || thumb.Height > img.Height)
					{
						thumb.Dispose();
						thumb = null;
						ms.Close();
					}
				}
				if (thumb == null) thumb = ThumbnailsHelper.GenerateThumbImage(img, this.maxWidth, this.maxHeight, out transferFile);

				string ext;
				// Replaces the content type from the earlier check with the one matching the
				// output format.
				System.Drawing.Imaging.ImageFormat fmt = ThumbnailsHelper.GetImageFormat(absPath, out imageContentType, out ext);
				if (alpha)
				{
					if (ext == "ico" || ext == "jpg")
					{
						imageContentType = "image/png";
						fmt = System.Drawing.Imaging.ImageFormat.Png;
						transferFile = false;
					}
				}
				context.Response.ContentType = imageContentType;

				if (transferFile)
				{
					context.Response.TransmitFile(absPath);
					return;
				}

				msTum = new MemoryStream();
				thumb.Save(msTum, fmt);	
				// GetBuffer can be longer than the data, so only Length bytes are written.
				byte[] gf = msTum.GetBuffer();
				context.Response.OutputStream.Write(gf, 0, (int)msTum.Length);			
			}
			catch (OutOfMemoryException ex)
			{
				// GDI+ reports unreadable images as OutOfMemoryException. When loading itself
				// failed, files up to 2048 bytes are sent unchanged and larger ones get no body.
				if (img == null)
				{
					try
					{
						FileInfo fi = new FileInfo(absPath);
						if (fi.Length <= 2048)
						{
							context.Response.ContentType = imageContentType;
							context.Response.TransmitFile(absPath);							
						}
					}
					catch (Exception ex2){ HttpContextHelper.AbortResponse(context, 403, ex2.Message); }
				}
				else HttpContextHelper.AbortResponse(context, 403, ex.Message);
			}
			catch (Exception ex){ HttpContextHelper.AbortResponse(context, 403, ex.Message); }
			finally
			{
				if(msTum != null) msTum.Close();
				if(thumb != null) thumb.Dispose();
				if(ms != null) ms.Close();
				if(img != null) img.Dispose();
			}
		}

		public bool IsReusable
		{
			// A new handler serves each request; maxWidth and maxHeight are never changed here.
			get { return false; }
		}
		
		private int maxWidth = 160;
		private int maxHeight = 120;
	}
}
