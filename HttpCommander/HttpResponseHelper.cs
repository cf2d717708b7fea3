/*
 * Extension methods that stop an ASP.NET response with a status code, either bare or with a small
 * HTML page carrying a message. Each one clears buffered output first and then calls End.
 */
using System;
using System.Web;

namespace HttpCommander
{
    public static class HttpResponseHelper
    {
        public static void Abort(this HttpResponse response)
        {
            Abort(response, 400);
        }

        /// <summary>
        /// A null or empty message falls back to a bare 400 response; otherwise the message is
        /// HTML-encoded, so markup in it shows as text.
        /// </summary>
        public static void Abort(this HttpResponse response, string badRequestMsg)
        {
            if (String.IsNullOrEmpty(badRequestMsg))
                Abort(response);
            else
            {
                response.Clear();

                response.Output.WriteLine("<html><head><title></title></head><body><div>");
                response.Output.WriteLine(HttpUtility.HtmlEncode(badRequestMsg));
                response.Output.WriteLine("</div></body></html>");
                response.StatusCode = 400;
                response.End();
            }
        }

        public static void Abort(this HttpResponse response, string badRequestMsg, int statusCode)
        {
            if (String.IsNullOrEmpty(badRequestMsg))
                Abort(response, statusCode);
            else
            {
                response.Clear();

                response.Output.WriteLine("<html><head><title></title></head><body><div>");
                response.Output.WriteLine(HttpUtility.HtmlEncode(badRequestMsg));
                response.Output.WriteLine("</div></body></html>");
                response.StatusCode = statusCode;
                response.End();
            }
        }

        /// <summary>
        /// Clear drops content and headers written earlier before the status is set.
        /// </summary>
        public static void Abort(this HttpResponse response, int statusCode)
        {
            response.Clear();
            response.StatusCode = statusCode;
            response.End();
        }
    }
}
