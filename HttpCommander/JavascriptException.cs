using System;
using System.Web;
using System.Collections.Specialized;

namespace HttpCommander
{
    /// <summary>
    /// Represents exception of javasript.
    /// </summary>
    internal class JavascriptException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JavascriptException"/> class.
        /// </summary>
        /// <param name="data">The name value collection with exception details.</param>
        public JavascriptException(NameValueCollection data)
            : base(data != null && data["message"] != null ? data["message"] : "Script error occured.")
        {
            if(data != null && data.Count > 0)
            {
                string key;
                string value;

                foreach(string k in data.AllKeys)
                {
                    value = null;
                    key = null;

                    // Blank or null keys are skipped. "message" already went to Message, and a key
                    // whose value is null is ignored.
                    if(k != null && (key = k.Trim()).Length != 0)
                    if((value = data[k]) != null && !"message".Equals(k, StringComparison.OrdinalIgnoreCase))
                    {
                        if("url".Equals(k, StringComparison.OrdinalIgnoreCase))
                        {
                            // "url" in any letter case goes to Url instead of Data.
                            Url = HttpUtility.HtmlDecode(value);
                        }
                        else
                        {
                            // The trimmed key gets its first letter upper-cased, e.g. "lineNumber"
                            // becomes "LineNumber".
                            key = Char.ToUpper(key[0]) + (key.Length > 1 ? key.Substring(1) : "");

                            // Add throws on a duplicate key, e.g. "line" and " Line" both map to
                            // "Line". The empty catch keeps the first value and drops later ones.
                            try
                            { Data.Add(key, HttpUtility.HtmlDecode(value)); }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the url with line number and file name where error occured.
        /// </summary>
        /// <value>The url with line number and file name.</value>
        public string Url
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Provides methods to handle javascript errors.
    /// </summary>
    public static class JavascriptErrorHandler
    {
        /// <summary>
        /// Adds new javascript error to log.
        /// </summary>
        /// <param name="context">The context.</param>
        public static void Run(HttpContext context)
        {
            if(context.Request.Form != null)
            {
                ErrorLog.Add(new JavascriptException(context.Request.Form));
            }

            // The request ends with no body, whether or not a form was posted.
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
