/*
 * An ASP.NET HTTP module that spots WebDAV requests, authenticates them with Basic or Digest
 * credentials against an account manager or with the Windows logon identity, and hands each
 * accepted request to a WebDavProcessor. BeginRequest resets the per-request flags, classifies the
 * URL and method, and either rejects the request, processes it at once (anonymous Office editing,
 * OPTIONS under forms mode) or leaves it for later handlers. AuthenticateRequest checks
 * credentials and processes the request on success, and AuthorizeRequest processes any WebDAV
 * request still not started. EndRequest turns any 401 or 302 on a WebDAV request into a clean 401
 * with a WWW-Authenticate challenge. The flags are fields of the module instance, so every handler
 * relies on BeginRequest having reset them for the current request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sphorium.WebDAV.Server.Framework;
using System.Reflection;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using System.Security.Principal;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Security;
using System.Web;
using System.Web.Configuration;
using System.Linq;

namespace HttpCommander.FileWebDAVServer
{
    public sealed class FileWebDavModule : System.Web.IHttpModule
    {
        /// <summary>
        /// When true, EndRequest sends a Basic challenge instead of a Digest one; nothing shown
        /// here sets it, so Digest is the default challenge in forms mode.
        /// </summary>
        private bool _emulateBasicOrDigestAuth = false;
        /// <summary>
        /// Set only in BeginRequest, once the URL is a WebDAV URL, the method is in the supported
        /// mask and the path checks pass; every later handler does nothing while it is false.
        /// </summary>
        private bool _isWebDAVRequest = false;
        /// <summary>
        /// Set to true alongside each hand-off to the processor, and cleared in EndRequest when the
        /// response ends as 401 or 302.
        /// </summary>
        private bool _isAuthorized = false;
        /// <summary>
        /// Guards against handing the same request to the processor twice: whichever handler
        /// processes first sets it, and AuthenticateRequest and AuthorizeRequest skip when it is
        /// true.
        /// </summary>
        private bool _isWebDAVProcessStart = false;

        /// <summary>
        /// One processor per module instance, reused for every request this instance serves.
        /// </summary>
        private WebDavProcessor _webDavProcessor = new WebDavProcessor();
        /// <summary>
        /// Assigned only in forms mode; if it stays null, BeginRequest answers non-OPTIONS WebDAV
        /// requests with 403.
        /// </summary>
        private IAccountManager accMan = null;
        private bool _isFormAuth = false;        
        /// <summary>
        /// Used only in Windows-with-forms mode, together with _onWinAuth, to run the Windows
        /// module's authentication step by hand from AuthenticateRequest.
        /// </summary>
        private System.Web.Security.WindowsAuthenticationModule _waModule = null;       
        private MethodInfo _onWinAuth = null;
       
        private FileWebDavModule()
        {
        }

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            if (Utils.UserSettings.WindowsUsersWithFormAuth)
            {
                _waModule = new WindowsAuthenticationModule();
                try
                {
                    // The Windows module is initialised against a throwaway application, so any
                    // handlers it wires go there and not onto context; only its OnEnter method is
                    // used afterwards.
                    using (HttpApplication hpapp = new HttpApplication())
                    {
                        _waModule.Init(hpapp);
                    }
                }
                catch
                {
                    //catch this:
                    //{"System.ArgumentException: Authentication for this module is not enabled."}
                }
                // Looks up the non-public instance method OnEnter(object, EventArgs) by
                // reflection; if it cannot be found, Init throws and the module does not register
                // its handlers.
                _onWinAuth = _waModule.GetType().GetMethod(
                     "OnEnter",
                     BindingFlags.NonPublic | BindingFlags.Instance,
                     null,
                     new Type[] { typeof(Object), typeof(EventArgs) },
                     null);
                if ( _onWinAuth == null)
                    throw (new Exception("Unable to get all required WindowsAuthenticationModule entrypoints using reflection."));
            }
            // Forms mode needs Forms authentication or a simple account manager, and is always off
            // when Windows-with-forms is on, so at most one of the two authentication paths is
            // active.
            _isFormAuth = (Utils.UserSettings.AuthMode == AuthenticationMode.Forms || Utils.ConcreteSimpleAccountManager != null) && !Utils.UserSettings.WindowsUsersWithFormAuth;

            bool editInOffice = Utils.UserSettings.EnableMSOfficeEdit || Utils.UserSettings.EnableOpenOfficeEdit;
            bool webfolder = Utils.UserSettings.EnableWebFoldersLinks;

            //set mask
            HttpCommander.FileWebDAVServer.FileWebDavUtils.SupportedWebDAVMethods = 0;

            // Web folder links enable the full method set; Office editing alone allows only
            // OPTIONS, PUT, PROPFIND, GET, HEAD, LOCK and UNLOCK; with neither setting the mask
            // stays 0.
            if (webfolder)
                HttpCommander.FileWebDAVServer.FileWebDavUtils.SupportedWebDAVMethods = (WebDAVHttpMethods.Options | WebDAVHttpMethods.Put | WebDAVHttpMethods.Delete |
                WebDAVHttpMethods.Mkcol | WebDAVHttpMethods.Copy | WebDAVHttpMethods.Move | WebDAVHttpMethods.Lock | WebDAVHttpMethods.Unlock |
                WebDAVHttpMethods.Propfind | WebDAVHttpMethods.Proppatch | WebDAVHttpMethods.Get | WebDAVHttpMethods.Head);
            else if (editInOffice)
                HttpCommander.FileWebDAVServer.FileWebDavUtils.SupportedWebDAVMethods = (WebDAVHttpMethods.Options | WebDAVHttpMethods.Put |
                WebDAVHttpMethods.Propfind | WebDAVHttpMethods.Get |
                WebDAVHttpMethods.Lock | WebDAVHttpMethods.Unlock | WebDAVHttpMethods.Head);

            // The simple account manager wins; otherwise Accounts.xml in the data folder is
            // loaded, and only if that file exists.
            if (_isFormAuth)
            {
                // Try to get Simple account manager (for Web Navigator and Portal)
                if (Utils.ConcreteSimpleAccountManager != null)
                    accMan = Utils.ConcreteSimpleAccountManager;
                else
                {
                    // Try to get Portal account manager
                    string pathAccountFile = System.IO.Path.Combine(Utils.UserSettings.DataFolderPath, "Accounts.xml");
                    if (System.IO.File.Exists(pathAccountFile))
                        accMan = new XmlAccountManager(pathAccountFile);
                }
                context.AuthenticateRequest += new EventHandler(context_AuthenticateRequest);
            }
            else if (Utils.UserSettings.WindowsUsersWithFormAuth)
            {
                // Windows-with-forms mode also needs PostAuthenticateRequest, where the Windows
                // identity is checked and impersonated.
                context.AuthenticateRequest += new EventHandler(context_AuthenticateRequest);
                context.PostAuthenticateRequest += new EventHandler(context_PostAuthenticateRequest);
            }
            // These three handlers are registered in every mode; with no authentication handlers,
            // AuthorizeRequest is where a WebDAV request gets processed.
            context.BeginRequest += new EventHandler(context_BeginRequest);
            context.AuthorizeRequest += new EventHandler(context_ProcessRequest);
            context.EndRequest += new EventHandler(context_EndRequest);
        }

        /// <summary>
        /// Writes a 401 and completes the request, so the pipeline skips to EndRequest, which
        /// replaces this body and headers with the proper challenge.
        /// </summary>
        private void DenyAccess(HttpApplication httpApp)
        {
            httpApp.Response.StatusCode = 401;
            httpApp.Response.StatusDescription = "Access Denied";
            httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "Access Denied"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
            httpApp.Response.Write("401 Access Denied");
            httpApp.Context.ApplicationInstance.CompleteRequest(); //response.end not used because it throw a ThreadAbortException and more... problems
        }

        private void context_BeginRequest(object sender, EventArgs e)
        {
            // The module instance is reused across requests, so state left by the previous request
            // must be cleared before anything else reads it.
            _isWebDAVRequest = false;
            _isAuthorized = false;
            _isWebDAVProcessStart = false;

            HttpApplication httpApp = ((HttpApplication)sender);

            string absoluteReqUrl = httpApp.Request.Url.AbsoluteUri;
            WebDAVHttpMethods method = FileWebDavUtils.GetSupportedWebDAVMethod(httpApp.Request.HttpMethod);

            if (absoluteReqUrl.EndsWith(".png")) //it's Internet Explorer piece
                Utils.isWebDavModuleBeginRequestRised = true;

            //check required conditions
            if (FileWebDavUtils.IsWebDAVUrl(absoluteReqUrl) && method != 0)
            {
                string username;

                // Also yields the username part of the URL, which decides the anonymous Office
                // editing case below.
                string virtualPath = FileWebDavUtils.GetVirtualPath(absoluteReqUrl, out username);

                //400 Bad Request, https://developer.mozilla.org/en-US/docs/HTTP/Status/400
                if (string.IsNullOrEmpty(virtualPath))
                {
                    httpApp.Response.StatusCode = 400;
                    httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "Virtual path is empty"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
                    httpApp.Response.End();
                }

                else if ( (method & (WebDAVHttpMethods.Put | WebDAVHttpMethods.Options)) == 0 && (virtualPath == "/" || !virtualPath.Contains("/")) )
                {   //405 Method Not Allowed, http://msdn.microsoft.com/library/aa142960(EXCHG.65).aspx
                    // Methods other than PUT and OPTIONS may not target the root or a path with no
                    // slash; MOVE gets 403 and every other such method 405, e.g. DELETE on "/"
                    // gives 405 and MOVE on "docs" gives 403.
                    httpApp.Response.StatusCode = (method == WebDAVHttpMethods.Move) ? 403 : 405;
                    httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "Method Not Allowed"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
                    httpApp.Response.End();
                }

                else
                {
                    _isWebDAVRequest = true;

                    // Anonymous Office editing applies only when the URL carried a username; the
                    // request is processed right here, so the flags make the later handlers skip
                    // it.
                    if (!string.IsNullOrEmpty(username) && Utils.UserSettings.IsAnonymousWebDAV4EditInOffice)
                    {
                        //Allow anonymous access when anonymous editing in Office is enabled
                        _isAuthorized = true;
                        _isWebDAVProcessStart = true;
                        _webDavProcessor.ProcessRequest(httpApp);
                    }

                    else if (_isFormAuth)
                    {
                        //Cadaver utility first check a new own TCP/IP port via OPTIONS. Send an anonymous OPTIONS request.
                        if (method == WebDAVHttpMethods.Options)
                        {
                            _isAuthorized = true;
                            _isWebDAVProcessStart = true;
                            _webDavProcessor.ProcessRequest(httpApp);
                            return;
                        }

                        if (accMan == null)
                        {
                            //Can happen if Accounts.xml not exists
                            httpApp.Response.StatusCode = 403;
                            httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "Account manager is null"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
                            httpApp.Response.End();
                            return;
                        }

                        // In forms mode, a request without a Basic or Digest Authorization header
                        // is denied at once, which triggers the challenge in EndRequest; one with
                        // such a header is left for AuthenticateRequest.
                        String authHeader = httpApp.Request.Headers["Authorization"];

                        if (string.IsNullOrEmpty(authHeader) ||
                            (!authHeader.StartsWith("Basic", StringComparison.InvariantCultureIgnoreCase) &&
                             !authHeader.StartsWith("Digest", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            DenyAccess(httpApp);
                        }
                    }
                }
            }
        }

        private void context_AuthenticateRequest(object sender, EventArgs e)
        {
            // Runs only for WebDAV requests that no earlier handler has started or authorised.
            if (_isWebDAVRequest && !_isWebDAVProcessStart && !_isAuthorized)
            {
                HttpApplication httpApp = ((HttpApplication)sender);

                if (Utils.UserSettings.WindowsUsersWithFormAuth && _waModule != null && _onWinAuth != null)
                {
                    // Calls the Windows module's OnEnter with this request's sender and arguments,
                    // so its authentication step runs here; the resulting identity is checked in
                    // PostAuthenticateRequest.
                    _onWinAuth.Invoke(_waModule, new object[] { sender, e });
                }
                else
                if (_isFormAuth)
                {
                    // A missing header becomes empty, so neither prefix matches and the request
                    // falls through to DenyAccess.
                    string authHeader = httpApp.Request.Headers["Authorization"] ?? string.Empty;

                    if (authHeader.StartsWith("Basic", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Skips the six characters of "Basic " and decodes the Base64 payload.
                        byte[] bytAuthInfo = Convert.FromBase64String(authHeader.Substring(6));

                        // Splits at the first colon only, so a password may itself contain colons:
                        // "bob:a:b" gives user "bob" and password "a:b".
                        string[] strUserAndPwd = System.Text.ASCIIEncoding.ASCII.GetString(bytAuthInfo).Split(new char[] { ':' }, 2);
                        // A blocked user gets 403 here, while the Digest branch answers a blocked
                        // user with 423.
                        if (LoginAttempts.Instance.IsUserBlocked(strUserAndPwd[0]))
                        {
                            httpApp.Response.StatusCode = 403;
                            httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "User \"" + strUserAndPwd[0] + "\" is blocked"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
                            httpApp.Response.End();
                            return;
                        }

                        if (ValidateUserResult.Success == accMan.ValidateUser(strUserAndPwd[0], strUserAndPwd[1]))
                        {
                            // On success a persistent forms identity with a 60-minute ticket and
                            // no roles becomes the request user, and the request is processed at
                            // once.
                            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(strUserAndPwd[0], true, 60);
                            FormsIdentity ident = new FormsIdentity(ticket);

                            GenericPrincipal prin = new GenericPrincipal(ident, new string[0]);
                            httpApp.Context.User = prin;

                            _isWebDAVProcessStart = true;
                            _isAuthorized = true;
                            _webDavProcessor.ProcessRequest(httpApp);
                        }
                        else
                        {
                            DenyAccess(httpApp);
                        }
                    }
                    else if (authHeader.StartsWith("Digest", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Skips the seven characters of "Digest ".
                        authHeader = authHeader.Substring(7);//remove Digest Keyword
                        char[] charTrim = new char[] { ' ', '\"' };
                        SortedList<string, string> headerData = new SortedList<string, string>();

                        string[] twoPart;
                        string key;
                        string value;

                        // Each comma-separated part is split at its first '=', so values may
                        // contain '='; e.g. ` nonce="abc="` gives key nonce and value abc=. A
                        // repeated key keeps its last value.
                        foreach (string keyAndValue in authHeader.Split(','))
                        {
                            //each part is separated by commas. Leading and trailing
                            //' ' and '"' characters are trimmed from the key and the value.
                            twoPart = keyAndValue.Split(new[] { '=' }, 2);
                            key = twoPart[0].Trim(charTrim);
                            value = twoPart[1].Trim(charTrim);
                            headerData[key] = value;
                        }

                        string username = headerData["username"];
                        string realm = headerData["realm"];

                        //check user blocked 
                        if (LoginAttempts.Instance.IsUserBlocked(username))
                        {
                            httpApp.Response.StatusCode = 423;
                            httpApp.Response.AppendHeader(Utils.UserSettings.IdentifierWebDav, "User \"" + username + "\" is blocked"); //this header used only as a check flag in WebDAVModule_FilterFactory.ResposeFilterImpl
                            httpApp.Response.End();
                            return;
                        }

                        User user = null;
                        // User names are matched case-insensitively, and the first match wins.
                        foreach (User tmpUser in accMan.GetUsers())
                            if (String.Compare(tmpUser.Name, username, true) == 0)
                            {
                                user = tmpUser;
                                break;
                            }
                        if (user == null)
                        {
                            DenyAccess(httpApp);
                            return;
                        }

                        // The HA1 part comes from the stored plain password when there is one,
                        // otherwise from the stored digest hash, otherwise it is empty.
                        string a1 = user.Password != null ? Utils.CalculateDigestHash(username, user.Password) : (user.DigestHash ?? string.Empty);
                        // HA2 is the MD5 of method and request URI, e.g.
                        // "PROPFIND:/dav/file.docx".
                        string a2 = string.Format("{0}:{1}", httpApp.Request.HttpMethod, headerData["uri"]);
                        string ha2 = Utils.CalculateMD5Hash(a2);
                        string dataHash = null;

                        // With qop the expected response is MD5(HA1:nonce:nc:cnonce:qop:HA2);
                        // without it, the shorter MD5(HA1:nonce:HA2) form is used.
                        if (headerData.ContainsKey("qop"))
                            dataHash = string.Format("{0}:{1}:{2}:{3}:{4}:{5}",
                                                     a1, headerData["nonce"], headerData["nc"],
                                                     headerData["cnonce"], headerData["qop"], ha2);
                        else
                            dataHash = string.Format("{0}:{1}:{2}", a1, headerData["nonce"], ha2);

                        string hashData = Utils.CalculateMD5Hash(dataHash);

                        // The stale flag travels to EndRequest through Context.Items, so the next
                        // challenge can tell the client to retry with a fresh nonce.
                        bool isStaleNonce = !FileWebDavUtils.IsValidNonce(headerData["nonce"]);

                        httpApp.Context.Items["WebDAVModule_DigestStaleNonce"] = isStaleNonce;

                        // The hex digest is compared case-insensitively, and a correct response
                        // still fails if the nonce is no longer valid.
                        if (headerData["response"].Equals(hashData, StringComparison.InvariantCultureIgnoreCase) && !isStaleNonce)
                        {
                            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(username, true, 60);
                            FormsIdentity ident = new FormsIdentity(ticket);

                            GenericPrincipal prin = new GenericPrincipal(ident, new string[0]);
                            httpApp.Context.User = prin;

                            _isWebDAVProcessStart = true;
                            _isAuthorized = true;
                            _webDavProcessor.ProcessRequest(httpApp);

                            // The outcome of each Digest check is recorded with LoginAttempts, the
                            // same object the blocked-user checks consult.
                            LoginAttempts.Instance.SuccessfulAttempt(username);
                        }
                        else
                        {
                            DenyAccess(httpApp);

                            LoginAttempts.Instance.UnsuccessfulAttempt(username);
                        }
                    }
                    else
                        DenyAccess(httpApp);
                }
            }
        }

        private void context_PostAuthenticateRequest(object sender, EventArgs e)
        {
            // Registered only in Windows-with-forms mode; it runs after the OnEnter call in
            // AuthenticateRequest.
            if (_isWebDAVRequest && Utils.UserSettings.WindowsUsersWithFormAuth)
            {
                HttpApplication httpApp = ((HttpApplication)sender);
                WindowsIdentity identity = httpApp.Context.Request.LogonUserIdentity;
                if (identity == null || identity.IsAnonymous || !identity.IsAuthenticated)
                {
                    DenyAccess(httpApp);
                }
                else
                {
                    // The token is cached under the identity name, the thread impersonates the
                    // Windows user, and both the context user and the thread principal are set, so
                    // the later processing in AuthorizeRequest runs as that user.
                    GlobalCacheTokens.Instance.SetToken(identity.Name, identity.Token);
                    identity.Impersonate();
                    WindowsPrincipal user = new WindowsPrincipal(identity);
                    httpApp.Context.User = user;
                    Thread.CurrentPrincipal = user;
                }
            }
        }

        /// <summary>
        /// Processes any WebDAV request no earlier handler started, such as a Windows-authenticated
        /// one or one with no authentication handlers; reaching AuthorizeRequest is what marks it
        /// authorised.
        /// </summary>
        private void context_ProcessRequest(object sender, EventArgs e)
        {
            if (_isWebDAVRequest && !_isWebDAVProcessStart)
            {
                _isAuthorized = true;
                _isWebDAVProcessStart = true;
                _webDavProcessor.ProcessRequest((HttpApplication)sender);
            }
        }

        private void context_EndRequest(object sender, EventArgs e)
        {
            if (_isWebDAVRequest)
            {
                HttpApplication httpApp = (HttpApplication)sender;
                // A 401 from any source, or a 302 from a forms login redirect, is rewritten for
                // WebDAV clients, which need a challenge rather than a login page.
                if (httpApp.Response.StatusCode == 401 || httpApp.Response.StatusCode == 302) //if 302 -> forms authentication redirect to login page
                {
                    _isAuthorized = false;
                    _isWebDAVProcessStart = false;
                    // Headers and body are cleared first, so only the challenge below and the
                    // forced 401 reach the client.
                    httpApp.Response.ClearHeaders();
                    httpApp.Response.Clear();
                    if (Utils.UserSettings.WindowsUsersWithFormAuth)
                    {
                        // Windows-with-forms mode asks the client for Negotiate authentication.
                        httpApp.Response.AppendHeader("WWW-Authenticate", "Negotiate");
                    }
                    else if (_isFormAuth)
                    {
                        if (_emulateBasicOrDigestAuth)
                            httpApp.Response.AppendHeader("WWW-Authenticate", string.Format("Basic realm=\"{0}\"", Utils.UserSettings.DigestRealm));
                        else
                        {
                            // Stays false unless a Digest attempt in AuthenticateRequest found the
                            // nonce invalid.
                            bool nonceStale = false;
                            if (httpApp.Context.Items["WebDAVModule_DigestStaleNonce"] != null)
                                nonceStale = (bool)httpApp.Context.Items["WebDAVModule_DigestStaleNonce"];

                            StringBuilder digestHeader = new StringBuilder("Digest");
                            digestHeader.Append(" realm=\"");
                            digestHeader.Append(Utils.UserSettings.DigestRealm);
                            digestHeader.Append("\"");
                            digestHeader.Append(", nonce=\"");
                            digestHeader.Append(FileWebDavUtils.GetCurrentNonce());
                            digestHeader.Append("\"");
                            digestHeader.Append(", opaque=\"0000000000000000\"");
                            digestHeader.Append(", stale=");
                            // stale=true tells a Digest client that its credentials may be right
                            // but the nonce has expired, so it can resend with the new nonce.
                            digestHeader.Append(!nonceStale ? "false" : "true");
                            digestHeader.Append(", algorithm=MD5");
                            digestHeader.Append(", qop=\"auth\"");
                            httpApp.Response.AppendHeader("WWW-Authenticate", digestHeader.ToString());
                        }
                    }
                    // The status is forced to 401 even when the response was a 302 redirect.
                    httpApp.Response.StatusCode = 401;
                    httpApp.Response.Flush();
                    httpApp.CompleteRequest();
                }
            }
        }
    }
}
