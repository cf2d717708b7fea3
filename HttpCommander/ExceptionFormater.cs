/*
 * Turns an exception and its chain of inner exceptions into one message string, either as plain
 * text or as HTML. ExceptionNode is a separate plain record of one error's type, time, URL,
 * message and extra info, filled either field by field or through its five-argument constructor.
 */
using System;
using System.Web;

namespace HttpCommander
{
    sealed class ExceptionNode
    {
        /// <summary>
        /// Exception type
        /// </summary>
        public string Type;
        /// <summary>
        /// Date time
        /// </summary>
        public DateTime DateTime;
        /// <summary>
        /// Url
        /// </summary>
        public string Url;
        /// <summary>
        /// Message
        /// </summary>
        public string Message;
        /// <summary>
        /// Additional information
        /// </summary>
        public string Info;

        public ExceptionNode()
        {
        }

        /// <summary>
        /// Simple input data
        /// </summary>
        /// <param name="type"></param>
        /// <param name="date"></param>
        /// <param name="url"></param>
        /// <param name="msg"></param>
        /// <param name="info"></param>
        public ExceptionNode(string type, DateTime date, string url, string msg, string info)
        {
            Type = type;
            DateTime = date;
            Url = url;
            Message = msg;
            Info = info;
        }
    }

    class ExceptionFormater
    {
        public static string ComposeMessagePlainText(Exception ex)
        {
            string header = "";
            // Walks from the outermost exception inward, so outer messages come first; for an
            // outer "A" wrapping "B" the result is "A\r\nB", and a null argument gives an empty
            // string.
            while (ex != null)
            {
                if (header != "")
                    header += "\r\n";
                header += ex.Message;
                ex = ex.InnerException;
            }
            return header;
        }

        public static string ComposeMessageHtml(Exception ex)
        {
            string header = "";
            while (ex != null)
            {
                if (header != "")
                    header += "<br/>";
                // Each message is HTML-encoded before joining with <br/>, so markup inside a
                // message shows as text; only the separators are real tags.
                header += HttpUtility.HtmlEncode(ex.Message);
                ex = ex.InnerException;
            }
            return header;
        }
    }
}
