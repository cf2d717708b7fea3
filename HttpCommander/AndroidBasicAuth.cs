/*
 * Lets Android clients downloading through Download.ashx under Windows authentication reuse a
 * Basic Authorization header within one ASP.NET session. OnPostAuthorizeUser stores the request's
 * Basic header in the session's GlobalCache item. On a later request without the header,
 * OnAuthenticateRequest copies the stored value back into the request headers. Both act only when
 * CheckRequest passes.
 */
using System;
using System.Web;

namespace HttpCommander
{
    public class AndroidBasicAuth
    {
        /// <summary>
        /// All four must hold: Windows authentication mode, a path ending in
        /// /Handlers/Download.ashx in any case, a user agent containing Android, and a session
        /// cookie. The cookie test lets both handlers read its value without another null check.
        /// </summary>
        private static bool CheckRequest(HttpRequest req)
        {
            return
                HCSettings.Instance.Runtime.HCAuth == HCAuthenticationMode.Windows
                &&
                req.Path.EndsWith("/Handlers/Download.ashx", StringComparison.OrdinalIgnoreCase)
                &&
                !String.IsNullOrEmpty(req.UserAgent) && req.UserAgent.IndexOf("Android", StringComparison.OrdinalIgnoreCase) >= 0
                &&
                req.Cookies != null && req.Cookies["ASP.NET_SessionId"] != null;
        }

        public static void OnAuthenticateRequest(HttpApplication application)
        {
            if (application == null || application.Context == null || application.Context.Request == null) return;

            var req = application.Context.Request;
            if (CheckRequest(req))
            {
                if (req.Headers["Authorization"] == null)
                {
                    var cacheItem = GlobalCache.Instance.GetCacheItem(req.Cookies["ASP.NET_SessionId"].Value, null);
                    if (cacheItem != null && cacheItem.AndroidBasicAuth != null)
                    {
                        // Adding to the request header collection can throw; any exception is
                        // swallowed and the request goes on without the header.
                        try { req.Headers.Add("Authorization", cacheItem.AndroidBasicAuth); }
                        catch { }
                    }
                }
            }
        }

        public static void OnPostAuthorizeUser(HttpApplication application)
        {
            if (application == null || application.Context == null || application.Context.Request == null) return;

            var req = application.Context.Request;
            if (CheckRequest(req))
            {
                // Only Basic headers are stored; any other Authorization header leaves the cached
                // value unchanged.
                if (req.Headers["Authorization"] != null && req.Headers["Authorization"].StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
                {
                    var cacheItem = GlobalCache.Instance.GetCacheItem(req.Cookies["ASP.NET_SessionId"].Value, null);
                    if (cacheItem != null)
                    {
                        cacheItem.AndroidBasicAuth = req.Headers["Authorization"];
                    }
                }
            }
        }
    }
}
