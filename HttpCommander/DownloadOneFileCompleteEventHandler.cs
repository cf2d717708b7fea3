/*
 * Public delegate receiving the request's HttpContext and a DownloadOneFileCompleteEventArgs.
 */
using System.Web;

namespace HttpCommander
{
    public delegate void DownloadOneFileCompleteEventHandler(HttpContext context, DownloadOneFileCompleteEventArgs e);
}
