/*
 * Builds thumbnails for images in memory and picks the MIME type and format to send them in.
 * GenerateThumbImage reads the EXIF orientation and works out the displayed size. If the image
 * already fits, it rotates the original in place; if not, it scales the image to fit the requested
 * box. When scaling, it uses the thumbnail embedded in the EXIF data if its size suits, and
 * otherwise scales the full image. ParseSize turns a "WIDTHxHEIGHT" request into bounds checked
 * against the user's grid settings. GetImageFormat and GetImageContentType map file extensions to
 * output formats and image MIME types.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Sphorium.WebDAV.Server.Framework;

namespace HttpCommander
{
    public static class ThumbnailsHelper
    {
        /// <summary>
        /// Accepted range for each side in ParseSize; a side outside it falls back to the user's
        /// grid setting.
        /// </summary>
        public static readonly int MinThumbSize = 48;
        public static readonly int MaxThumbSize = 256;
        /// <summary>
        /// GDI+ property IDs of the EXIF orientation tag and of the embedded thumbnail bytes.
        /// </summary>
        private static readonly int PropertyTagOrientation = 0x0112;
        private static readonly int PropertyTagThumbnailData = 0x501B;
        private static bool noAccessWriteToThumbnailsTempFolder = false;
        private static readonly object noAccessWriteToThumbnailsTempFolderLockObject = new object();

        /// <summary>
        /// Flag read and written under a dedicated lock so concurrent request threads see a
        /// consistent value.
        /// </summary>
        public static bool NoAccessWriteToThumbnailsTempFolder
        {
            get
            {
                lock (noAccessWriteToThumbnailsTempFolderLockObject)
                    return noAccessWriteToThumbnailsTempFolder;
            }
            set
            {
                lock (noAccessWriteToThumbnailsTempFolderLockObject)
                    noAccessWriteToThumbnailsTempFolder = value;
            }
        }

        /// <summary>
        /// Returns null for a null or empty path, or when the WebDAV framework's MIME table gives
        /// nothing or a type not starting with "image". For example, image/png is returned but
        /// text/plain gives null.
        /// </summary>
        public static string GetImageContentType(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            string mimeType = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(Path.GetExtension(filePath));
            if (string.IsNullOrEmpty(mimeType) || !mimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return mimeType;
        }

        /// <summary>
        /// Starts from the user's maximum grid width and height and overwrites them only from a
        /// well-formed request. Example: "100x80" gives 100 by 80; "300X80" is lower-cased, and
        /// width 300 is out of range, so it reverts to the setting while height stays 80. "x80" and
        /// "100x" fail the index test and keep both defaults. A parse error is swallowed and ends
        /// parsing.
        /// </summary>
        public static void ParseSize(string size, out int width, out int height)
        {
            width = Utils.UserSettings.UI.MaxWidthThumbnailInGrid.Value;
            height = Utils.UserSettings.UI.MaxHeightThumbnailInGrid.Value;

            if (string.IsNullOrEmpty(size) || (size = size.Trim().ToLower()).Length == 0)
                return;

            int i = size.IndexOf('x');
            if (i > 0 && i < (size.Length - 1))
                try
                {
                    width = Int32.Parse(size.Substring(0, i));
                    height = Int32.Parse(size.Substring(i + 1));
                    if (width < MinThumbSize || width > MaxThumbSize)
                        width = Utils.UserSettings.UI.MaxWidthThumbnailInGrid.Value;
                    if (height < MinThumbSize || height > MaxThumbSize)
                        height = Utils.UserSettings.UI.MaxHeightThumbnailInGrid.Value;
                }
                catch (Exception) { }
        }

        /// <summary>
        /// Reads an EXIF value by its type: 3 is SHORT (2 bytes), 4 is LONG (4 bytes); a null item
        /// or any other type gives 0.
        /// </summary>
        private static int getIntValue(PropertyItem data)
        {
            if (data == null) return 0;
            switch (data.Type)
            {
                //SHORT
                case 3:
                    return BitConverter.ToInt16(data.Value, 0);
                //LONG
                case 4:
                    return BitConverter.ToInt32(data.Value, 0);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Same as getIntValue, but type 5 is also read, as an 8-byte integer.
        /// </summary>
        private static long getLongValue(PropertyItem data)
        {
            if (data == null) return 0;
            switch (data.Type)
            {
                //SHORT
                case 3:
                    return BitConverter.ToInt16(data.Value, 0);
                //LONG
                case 4:
                    return BitConverter.ToInt32(data.Value, 0);
                case 5:
                    return BitConverter.ToInt64(data.Value, 0);
                default:
                    return 0;
            }
        }


        /// <summary>
        /// Only JPEG images support EXIf rotation. getting exif rotation and 
        /// rotate image will return same image.
        /// </summary>
        /// <param name="image">image</param>
        /// <returns>RotateFlipType</returns>
        private static RotateFlipType getRotateImageFromEXIF(Image image)
        {
            // A missing tag leaves 0, which maps to no rotation, the same as orientation 1. Values
            // 2 to 8 map to the flip or rotation that turns the stored pixels upright.
            int orientation = 0;

            //Orientation tag present in image
            if (image.PropertyIdList.Contains(PropertyTagOrientation))
            {
                PropertyItem propItem = image.GetPropertyItem(PropertyTagOrientation);
                orientation = getIntValue(propItem);
            }
            switch (orientation)
            {
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// The caller hands the image over. If it fits, it is rotated in place and the same object
        /// is returned; otherwise it is disposed and a new image is returned. notChanged is true
        /// only when there is neither EXIF rotation nor scaling. Example: a 4000x3000 image with
        /// orientation 6 gives Rotate90FlipNone and is displayed as 3000x4000. In a 256x256 box,
        /// height becomes 256 and width 3000*256/4000 = 192. getThumb then builds 256x192 in stored
        /// orientation and rotates it to 192x256.
        /// </summary>
        public static Image GenerateThumbImage(Image image, int maxWidth, int maxHeight, out bool notChanged)
        {
            RotateFlipType rotate = getRotateImageFromEXIF(image);
            notChanged = rotate == RotateFlipType.RotateNoneFlipNone;

            // A square image looks the same size after any rotation, so its sides never need
            // swapping.
            bool widthHeightExchanged = image.Width == image.Height ? false :
                (rotate == RotateFlipType.Rotate90FlipNone
                || rotate == RotateFlipType.Rotate90FlipX
                || rotate == RotateFlipType.Rotate270FlipX
                || rotate == RotateFlipType.Rotate270FlipNone
                || rotate == RotateFlipType.Rotate270FlipNone
                || rotate == RotateFlipType.Rotate270FlipX
                || rotate == RotateFlipType.Rotate90FlipX
                || rotate == RotateFlipType.Rotate90FlipNone);

            int realWidth = widthHeightExchanged ? image.Height : image.Width;
            int realHeight = widthHeightExchanged ? image.Width : image.Height;

            // Images are never enlarged; one already inside the box is only turned upright.
            if (realWidth <= maxWidth && realHeight <= maxHeight)
            {
                if (!notChanged)
                    image.RotateFlip(rotate);
                return image;
            }

            Image thumb = null;
            double scaleWidth, scaleHeight;
            // Fits the longer side to its limit, then shrinks both sides if the other still
            // exceeds its limit, keeping the aspect ratio. Example: 1000x900 in a 256x200 box
            // gives 256x230.4. Height 230.4 exceeds 200, so height becomes 200 and width
            // 1000*200/900 = 222.2, floored to 222x200.
            if (realWidth >= realHeight)
            {
                scaleWidth = maxWidth;
                scaleHeight = realHeight * scaleWidth / realWidth;
                if (scaleHeight > maxHeight)
                {
                    scaleHeight = maxHeight;
                    scaleWidth = realWidth * scaleHeight / realHeight;
                }
            }
            else
            {
                scaleHeight = maxHeight;
                scaleWidth = realWidth * scaleHeight / realHeight;
                if (scaleWidth > maxWidth)
                {
                    scaleWidth = maxWidth;
                    scaleHeight = realHeight * scaleWidth / realWidth;
                }
            }


            thumb = getThumb(image, (int)Math.Floor(scaleWidth), (int)Math.Floor(scaleHeight), rotate, widthHeightExchanged);
            image.Dispose();
            // Reset because the result here is always a new image, even when no rotation was
            // needed.
            notChanged = false;
            return thumb;
        }

        /// <summary>
        /// Draws the whole source stretched onto a new bitmap of exactly the requested size with
        /// high-quality bicubic interpolation; copying the DPI keeps the source's resolution
        /// metadata.
        /// </summary>
        private static Image ResizeImage(Image image, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
            }
            return bitmap;
        }

        /// <summary>
        /// Wrapping in new Bitmap copies the decoded pixels so the result no longer depends on the
        /// MemoryStream closed by the using block; returns null when no embedded thumbnail exists.
        /// </summary>
        private static Image getThumbFromEXIF(Image image)
        {
            PropertyItem propItem;
            Image thumb = null;
            if (image.PropertyIdList.Contains(PropertyTagThumbnailData))
            {
                propItem = image.GetPropertyItem(PropertyTagThumbnailData);
                using (MemoryStream ms = new MemoryStream(propItem.Value))
                {
                    thumb = new Bitmap(Image.FromStream(ms));
                }
            }
            return thumb;
        }

        /// <summary>
        /// Width and height arrive in displayed orientation and are swapped back to stored
        /// orientation, so the final rotation yields the displayed size. The embedded EXIF
        /// thumbnail is kept as it is only when it is no smaller than the target on either side and
        /// equal on at least one. If it is larger on both sides, or missing, GetThumbnailImage
        /// scales the full image. If it is smaller on either side, ResizeImage scales the full
        /// image.
        /// </summary>
        private static Image getThumb(Image image, int width, int height, RotateFlipType rotate, bool widthHeightExchanged)
        {
            Image thumb = getThumbFromEXIF(image);
            int thumbWidth = widthHeightExchanged ? height : width;
            int thumbHeight = widthHeightExchanged ? width : height;

            if (thumb == null
                || (thumbWidth < thumb.Width && thumbHeight < thumb.Height))
            {
                if (thumb != null)
                    thumb.Dispose();

                thumb = image.GetThumbnailImage(thumbWidth, thumbHeight, new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);
            }
            else if (thumbWidth > thumb.Width || thumbHeight > thumb.Height)
            {
                thumb = ResizeImage(image, thumbWidth, thumbHeight);
            }

            if (rotate != RotateFlipType.RotateNoneFlipNone)
            {
                thumb.RotateFlip(rotate);
            }
            return thumb;
        }

        /// <summary>
        /// Defaults to JPEG for a missing, unreadable or unknown extension. The extension is
        /// compared without its leading dot after lower-casing: ico gives Icon, tif, tiff and png
        /// give PNG, and gif gives GIF.
        /// </summary>
        public static ImageFormat GetImageFormat(string filePath, out string mimeType, out string extension)
        {
            mimeType = "image/jpeg";
            extension = "jpg";
            string ext = null;
            try
            {
                ext = Path.GetExtension(filePath);
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(ext))
                return ImageFormat.Jpeg;

            ext = ext.Trim().TrimStart('.').ToLower();
            switch (ext)
            {
                case "ico":
                    mimeType = "image/x-icon";
                    extension = "ico";
                    return ImageFormat.Icon;
                case "tiff":
                case "tif":
                case "png":
                    mimeType = "image/png";
                    extension = "png";
                    return ImageFormat.Png;
                case "gif":
                    mimeType = "image/gif";
                    extension = "gif";
                    return ImageFormat.Gif;
                default:
                    return ImageFormat.Jpeg;
            }
        }

        /// <summary>
        /// Abort callback that GetThumbnailImage takes as a required argument.
        /// </summary>
        public static bool ThumbnailCallback()
        {
            return true;
        }
    }
}
