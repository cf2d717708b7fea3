/*
 * Handles the popup page that an OAuth sign-in for OneDrive for Business returns to. It reads the
 * code, state, error and logout parameters from the query string, then trades the authorization
 * code for a token through the ADAL AuthenticationContext. It writes back an HTML page whose
 * script passes the serialized token result, an error JSON object and a personal Documents URL to
 * a callback on the opener window, then closes itself. A logout request that carries no code or
 * error takes a shorter path that only calls the sign-out callback. The state value can carry both
 * the instance id and the redirect URI used in the exchange.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Collections.Specialized;
using System.Collections.Generic;
using Newtonsoft.Json;
using HttpCommander.cfg;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Linq;

namespace HttpCommander
{
    public class OneDriveForBusinessOAuthHandler : IHttpHandler, IRequiresSessionState
    {

#region constants

        const string userEmailReplacePattern = @"[^a-zA-Z0-9'_-]";
        const string replacementChar = "_";

        const string codeParamName = "code";
        const string stateParamName = "state";
        const string errorParamName = "error";
        const string errorDescParamName = "error_description";
        const string hcuidParamName = "hcuid";
        const string redirectParamName = "redirect";
        const string logoutParamName = "logout";

        private const string nullString = "null";

        const string contentType = "text/html; charset=utf-8";

        /// <summary>
        /// The message goes between quotes without further escaping, so callers run it through
        /// PrepareLiteralString first; doubled braces are literal braces for String.Format.
        /// </summary>
        private const string unknownErrorTemplate = "{{\"error\":\"unknown_error\",\"error_description\":\"{0}\"}}";

        /// <summary>
        /// Both slots take complete JSON values: either an already quoted and escaped string or the
        /// bare null literal.
        /// </summary>
        private const string errorTemplate = "{{\"error\":{0},\"error_description\":{1}}}";

        private const string funcNameTemplate = "HttpCommander.Main.FileManagers['{0}'].onOneDriveForBusinessAccessToken";

        private const string logoutFuncNameTemplate = "HttpCommander.Main.FileManagers['{0}'].onOneDriveForBusinessSignOut";

        /// <summary>
        /// {0} is the callback name, {1} the token JSON or null, {2} the error JSON or null, {5}
        /// the personal URL string or null, and {3} and {4} are HTML-encoded text. The try blocks
        /// let the window close even if the opener call throws.
        /// </summary>
        const string responseTemplate = @"<html><head><title>OneDrive for Business Access Token</title></head>
<body><script type=""text/javascript"">
if (window.opener) {{
    try {{ window.opener.{0}({1},{2},{5}); }} catch (e) {{}}
}}
try {{window.close();}} catch(e) {{}}
</script>
<div>{3}</div><br />
<a href=""#"" onclick=""try{{window.close();}} catch(e) {{}}"">{4}</a>
</body></html>";

        const string responseLogOutTemplate = @"<html><head><title>SignOut from OneDrive for Business</title></head>
<body><script type=""text/javascript"">
if (window.opener) {{
    try {{ window.opener.{0}(); }} catch (e) {{}}
}}
try {{window.close();}} catch(e) {{}}
</script>
<br />
<a href=""#"" onclick=""try{{window.close();}} catch(e) {{}}"">{1}</a>
</body></html>";

#endregion

        /// <summary>
        /// hcuid is JavaScript-encoded because it is placed inside a single-quoted indexer in the
        /// callback name.
        /// </summary>
        public void ProcessSignOutResponse(HttpContext context, string hcuid)
        {
            string funcName = String.Format(logoutFuncNameTemplate, HttpUtility.JavaScriptStringEncode(hcuid));
            string closeWindowStr = HttpUtility.HtmlEncode(Utils.LocalizationsManager.GetString("LogoutCloseWindow") ?? "Close the window");
            context.Response.Clear();
            context.Response.Write(String.Format(responseLogOutTemplate, funcName, closeWindowStr));
            context.ApplicationInstance.CompleteRequest();
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = contentType;

            NameValueCollection qsc = context.Request.QueryString;

            // Only the key's presence is checked, so "?logout" with no value counts as a logout.
            bool logout = qsc.AllKeys.Contains(logoutParamName); // There is no value. This is normal situation. Don't need to check it.

            string hcuid = qsc[hcuidParamName];
            if (String.IsNullOrWhiteSpace(hcuid))
                hcuid = Utils.VarNameMainInstance; // Just to have always a value.

            string code = qsc[codeParamName];
            string stateParam = qsc[stateParamName];
            string error = qsc[errorParamName];
            string errorDesc = qsc[errorDescParamName];

            string redirectOriginalUrl = null;

            string response = nullString;

            var personalUrl = nullString;

            // The sign-out page is sent only when nothing else came back, so a response that has a
            // code or error as well as logout still goes through the token path.
            if (logout && String.IsNullOrWhiteSpace(code) && String.IsNullOrWhiteSpace(error) && String.IsNullOrWhiteSpace(errorDesc))
            {
                ProcessSignOutResponse(context, hcuid);
                return;
            }

            if (!String.IsNullOrWhiteSpace(stateParam))
            {
                int idx = stateParam.IndexOf('=');
                if (idx > 0 && idx < stateParam.Length - 1)
                {
                    redirectOriginalUrl = stateParam.Substring(idx + 1);
                    hcuid = stateParam.Remove(idx);

                }
                else
                {
                    redirectOriginalUrl = stateParam;
                }

                // Guards against a part before '=' that is only whitespace.
                if (String.IsNullOrWhiteSpace(hcuid))
                    hcuid = Utils.VarNameMainInstance;
            }

            // An error sent back by the provider wins over the permission check and the token
            // exchange; plus signs are turned into spaces before the text is escaped.
            if (!String.IsNullOrEmpty(error) || !String.IsNullOrEmpty(errorDesc))
            {
                error = String.Format(
                    errorTemplate,
                    String.IsNullOrEmpty(error) ? nullString : "\"" + Utils.PrepareLiteralString(error.Replace('+', ' ')) + "\"",
                    String.IsNullOrEmpty(errorDesc) ? nullString : "\"" + Utils.PrepareLiteralString(errorDesc.Replace('+', ' ')) + "\""
                    );
            }
            else if (!Utils.IsAllowedOneDriveForBusiness)
            {
                // Reached only when the provider reported no error but this server does not allow
                // OneDrive for Business.
                error = String.Format(errorTemplate, "\"permission\"", "\"" + Utils.PrepareLiteralString(Utils.LocalizationsManager.GetString("ServerPermissionDenied")) + "\"");
            }
            else
            {
                try
                {
                    OfficeSect officeSect = Utils.UserSettings.Office;
                    String authority = officeSect.OneDriveForBusinessOAuth2Endpoint.AuthorityUrl;
                    AuthenticationContext authContext = new AuthenticationContext(authority, false);
                    ClientCredential credential = new ClientCredential(officeSect.OneDriveForBusinessAppClientID.Value, officeSect.OneDriveForBusinessAppKey.Value);
                    // In OAuth the redirect URI here has to match the one in the authorization
                    // request, so the one from state is used, falling back to the configured URI.
                    // The configured root URL is passed as the resource.
                    AuthenticationResult ar = authContext.AcquireTokenByAuthorizationCode(
                        code,
                        String.IsNullOrWhiteSpace(redirectOriginalUrl) ? Utils.OneDriveForBusinessRedirectUri : new Uri(redirectOriginalUrl),
                        credential,
                        officeSect.OneDriveForBusinessRootUrl.Value);

                    // A user id is needed below to build the personal URL.
                    if (ar == null || ar.UserInfo == null || String.IsNullOrWhiteSpace(ar.UserInfo.UserId))
                        throw new ArgumentException("When receiving a access token info about the user isn't found.");

                    response = JsonConvert.SerializeObject(ar);

                    // A failure while building the personal URL does not fail the sign-in; the
                    // callback just gets null.
                    try
                    {
                        personalUrl = '"' + Utils.PrepareLiteralString(String.Format("{0}/personal/{1}/Documents/",
                            officeSect.OneDriveForBusinessRootUrl.Value.TrimEnd(Utils.PhysicalPathSeparatorChars),
                            new Regex(userEmailReplacePattern).Replace(ar.UserInfo.UserId, replacementChar)
                        )) + "\"";
                    }
                    catch
                    {
                        personalUrl = nullString;
                    }

                    // Sets the JavaScript null literal so the callback sees no error.
                    error = nullString;
                }
                catch (Exception ex)
                {
                    // Any failure in the exchange, including missing settings or a bad redirect
                    // URL, is logged and reported as unknown_error with the exception message.
                    response = nullString;
                    ErrorLog.Add(ex);

                    error = String.Format(unknownErrorTemplate, Utils.PrepareLiteralString(ex.Message));
                }
            }

            // hcuid may have been replaced from state, so the result goes to the file manager that
            // started the sign-in.
            string funcName = String.Format(funcNameTemplate, HttpUtility.JavaScriptStringEncode(hcuid));
            string openCallback = String.Format(Utils.LocalizationsManager.GetString("CloudAuthenticateLink"), "OneDrive for Business");
            string authMessageStr = HttpUtility.HtmlEncode(String.Format(Utils.LocalizationsManager.GetString("CloudAuthWarningMessage"), openCallback));
            string closeWindowStr = HttpUtility.HtmlEncode(Utils.LocalizationsManager.GetString("LogoutCloseWindow") ?? "Close the window");
            context.Response.Clear();
            context.Response.Write(String.Format(responseTemplate, funcName, response, error, authMessageStr, closeWindowStr, personalUrl));

            context.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Returning false makes ASP.NET use a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds "{root}/personal/{id}/" with the same user-id rewriting as the page above but
        /// without "Documents/". It throws if the root URL is blank or the result has no user id.
        /// </summary>
        internal static string GetPersonalUrl(AuthenticationResult ar)
        {
            if (String.IsNullOrWhiteSpace(Utils.UserSettings.Office.OneDriveForBusinessRootUrl.Value))
                throw new ArgumentException("OneDriveForBusinessRootUrl not specified!");

            if (ar == null || ar.UserInfo == null || String.IsNullOrWhiteSpace(ar.UserInfo.UserId))
                throw new OneDriveForBusinessHandler.AuthError("Authentication info, user info or user id not specified");

            return String.Format("{0}/personal/{1}/",
                Utils.UserSettings.Office.OneDriveForBusinessRootUrl.Value.TrimEnd(Utils.PhysicalPathSeparatorChars),
                new Regex(OneDriveForBusinessOAuthHandler.userEmailReplacePattern).Replace(ar.UserInfo.UserId, OneDriveForBusinessOAuthHandler.replacementChar)
            );
        }

    }
}
