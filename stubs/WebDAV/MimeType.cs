// Stand-in for the Sphorium WebDAV framework (not served by any package registry): the MIME type look-up, handed on
// to the framework's own table (System.Web.MimeMapping).
namespace Sphorium.WebDAV.Server.Framework
{
    public static class MimeType
    {
        /// <summary>The MIME type of a file extension (".txt" or "txt"); application/octet-stream when unknown.</summary>
        public static string GetMimeType(string extension)
        {
            string ext = extension ?? string.Empty;
            return System.Web.MimeMapping.GetMimeMapping("file" + (ext.StartsWith(".") ? ext : "." + ext));
        }
    }
}
