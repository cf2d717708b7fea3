using System.Web;

namespace HttpCommander
{
    /// <summary>
    /// Contains helper methods for <seealso cref="HttpContext" />.
    /// </summary>
    internal static class HttpContextHelper
    {
        /// <summary>
        /// Aborts the response with status code.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="statusCode">The status code.</param>
        /// <param name="htcMsg">The message sent in the response header.</param>
        public static void AbortResponse(this HttpContext context, int statusCode, string htcMsg)
        {
            // Clearing drops any buffered output, so the client gets only the status code and,
            // optionally, the message header.
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            if(!string.IsNullOrEmpty(htcMsg))
                context.Response.AppendHeader("X-HttpCommander-Message", HttpUtility.UrlEncode(htcMsg));

            // This skips the remaining pipeline stages but does not stop the caller, so code after
            // this call still runs.
            context.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Aborts the response with status code.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="statusCode">The status code.</param>
        public static void AbortResponse(this HttpContext context, int statusCode)
        {
            AbortResponse(context, statusCode, null);
        }

        /// <summary>
        /// Aborts the response.
        /// </summary>
        /// <param name="context">The context.</param>
        public static void AbortResponse(this HttpContext context)
        {
            // With no status given, the response is 403 with no message header.
            AbortResponse(context, 403);
        }
    }
}
