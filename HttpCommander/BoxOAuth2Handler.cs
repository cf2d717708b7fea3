/*
 * Completes the Box OAuth2 sign-in in a popup window: it reads the redirect's query string, then
 * either formats the provider's error or exchanges the code for a token session, and answers with
 * a small HTML page. The page's script passes the serialized token and an error object to the
 * opener window's file manager callback, then closes itself. Each of these two values is either a
 * JSON literal or null. Both branches leave access_token_obj and error as JavaScript expressions
 * ready to embed, which the response step relies on.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Box.V2.Auth;
using Newtonsoft.Json;

namespace HttpCommander
{
    public class BoxOAuth2Handler : IHttpHandler, IRequiresSessionState
    {
        const string codeParamName = "code";
        const string stateParamName = "state";
        const string errorParamName = "error";
        const string errorDescParamName = "error_description";
        const string hcuidParamName = "hcuid";

        const string nullString = "null";
        /// <summary>
        /// Braces are doubled because these strings go through string.Format; the error template
        /// expects both values already quoted or the bare word null.
        /// </summary>
        const string unknownErrorTemplate = "{{\"error\":\"unknown_error\",\"error_description\":\"{0}\"}}";
        const string errorTemplate = "{{\"error\":{0},\"error_description\":{1}}}";
        const string funcNameTemplate = "HttpCommander.Main.FileManagers['{0}'].onBoxAccessToken";
        const string responseTemplate = @"
<html><head><title>Box Access Token</title></head>
<body><script type=""text/javascript"">
if (window.opener) {{
    try {{ window.opener.{0}({1},{2}); }} catch (e) {{}}
}}
try {{window.close();}} catch(e) {{}}
</script>
<div>{3}</div><br />
<a href=""#"" onclick=""try{{window.close();}} catch(e) {{}}"">{4}</a>
</body></html>";

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request.QueryString;

            string code = request[codeParamName];
            string state = request[stateParamName];
            string error = request[errorParamName];
            string errorDesc = request[errorDescParamName];
            // Without an hcuid parameter the callback targets the main file manager instance.
            string instanceId = request[hcuidParamName] ?? Utils.VarNameMainInstance;

            string access_token_obj = nullString;

            if (!string.IsNullOrEmpty(error) || !string.IsNullOrEmpty(errorDesc))
            {
                // Plus signs are turned back into spaces before escaping; for example
                // error=access_denied and error_description=User+denied give
                // {"error":"access_denied","error_description":"User denied"}.
                error = string.Format(errorTemplate,
                    string.IsNullOrEmpty(error) ? nullString : "\"" + Utils.PrepareLiteralString(error.Replace('+', ' ')) + "\"",
                    string.IsNullOrEmpty(errorDesc) ? nullString : "\"" + Utils.PrepareLiteralString(errorDesc.Replace('+', ' ')) + "\"");
            } 
            else 
            {
                try
                {
                    OAuthSession access_token = null;
                    var client = BoxHandler.CreateBoxClient(access_token);
                    // Blocking on Result makes the exchange synchronous; a failure surfaces as an
                    // exception handled by the catch below.
                    using (var task = client.Auth.AuthenticateAsync(code))
                    {
                        access_token = task.Result;
                    }

                    access_token_obj = JsonConvert.SerializeObject(access_token);
                    // On success the script receives null as its error argument.
                    error = nullString;
                }
                catch (Exception e)
                {
                    access_token_obj = nullString;
                    string additionalErrorText = null;
                    if(e is System.IO.FileLoadException) {
                        additionalErrorText = "<br /><br />Please install on the server " +
                             "<a href='http://www.microsoft.com/en-us/download/details.aspx?id=3556' target='_blank'>Update KB2468871 to .NET Framework 4</a>.";
                    }

                    ErrorLog.Add(e);
                    // The exception is passed through Utils.CheckAggregateException before its
                    // message is escaped into an unknown_error object, while the token argument
                    // stays null.
                    error = string.Format(unknownErrorTemplate,
                        Utils.PrepareLiteralString(Utils.CheckAggregateException(e).Message + (additionalErrorText ?? string.Empty)));
                }
            } 
            {
                // The instance id is escaped for use inside the single-quoted key of the callback
                // path.
                var funcName = string.Format(funcNameTemplate, HttpUtility.JavaScriptStringEncode(instanceId));
                {
                    string cloudAuthLink = string.Format(Utils.LocalizationsManager.GetString("CloudAuthenticateLink"), "Box");
                    {
                        string warningMessage = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("CloudAuthWarningMessage"), cloudAuthLink));
                        {
                            string closeWindowTitle = HttpUtility.HtmlEncode(Utils.LocalizationsManager.GetString("LogoutCloseWindow") ?? "Close the window");
                            context.Response.Clear();
                            context.Response.Write(string.Format(responseTemplate, funcName, access_token_obj, error, warningMessage, closeWindowTitle));
                            // CompleteRequest skips the remaining pipeline events so nothing else
                            // is appended to the written page.
                            context.ApplicationInstance.CompleteRequest();
                        }
                    }
                }
            } 
        }

        public bool IsReusable
        {
            get
            {
                // Returning false tells ASP.NET not to reuse this handler instance for other
                // requests.
                return false;
            }
        }
    }
}
