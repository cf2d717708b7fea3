/*
 * Handles the return from Google AuthSub sign-in in a pop-up window. It checks that the Google
 * feature for the requested direction is enabled and exchanges the query-string token for a
 * session token. It stores that token in Utils.GoogleAuthSubSessionToken and writes a small page.
 * The page passes the token to a function on the opener window and then closes itself. A "method"
 * value of "put" selects the download-to-Google path; any other value selects fetching the
 * document list.
 */
using System;
using System.Web;
using Google.GData.Client;

namespace HttpCommander
{
    public sealed class GoogleAuthSubHandler : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            // When neither Google feature is enabled, the handler returns without writing a page.
            if (!Utils.UserSettings.EnableUploadFromGoogle
                && !Utils.UserSettings.EnableDownloadToGoogle)
                return;

            bool put = !string.IsNullOrEmpty(context.Request.QueryString["method"])
                && context.Request.QueryString["method"].Equals("put", StringComparison.InvariantCultureIgnoreCase);

            // && binds tighter than ||, so this returns whenever the feature for the chosen
            // direction is disabled.
            if (put && !Utils.UserSettings.EnableDownloadToGoogle
                || !put && !Utils.UserSettings.EnableUploadFromGoogle) // can get doc list
                return;

            string token = "";

            if (!string.IsNullOrEmpty(context.Request.QueryString["token"]))
                token = HttpUtility.UrlDecode(context.Request.QueryString["token"].ToString());

            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    // A failed exchange leaves an empty token. That empty token is still stored
                    // and handed to the opener.
                    token = AuthSubUtil.exchangeForSessionToken(token, null);
                }
                catch
                {
                    token = "";
                }
            }

            Utils.GoogleAuthSubSessionToken = token;

            string GET = Utils.LocalizationsManager.GetString("AuthenticateGoogleButtonTitle");
            string POST = Utils.LocalizationsManager.GetString("UploadTitle");

            string warning = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("GoogleAuthSubTokenWarningMessage"), put ? GET : POST, GET, put ? "donwloaded" : "displayed"));

            context.Response.Clear();

            // The token is JavaScript-escaped and then attribute-encoded because it is placed
            // inside a quoted string within the onload attribute.
            string tokenScript = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(token ?? ""));

            context.Response.Write("<html><head><title>Google Docs authentication</title></head><body onload=\"javascript:if(opener && opener." + (put ? "downloadToGoogleDocs" : "getGoogleDocs") + ") try{opener." + (put ? "downloadToGoogleDocs" : "getGoogleDocs") + "('" + tokenScript + "');} catch(e){ }; try{self.close();} catch(e){ };\"><div>" + warning + "</div><br /><a href='#' onclick='try {self.close();} catch(e) { }'>" + Utils.LocalizationsManager.GetString("LogoutCloseWindow") + "</a></body></html>");

        }
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
