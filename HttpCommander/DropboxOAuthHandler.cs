/*
 * Carries out an OAuth 1.0 sign-in with the Dropbox API from a popup window and hands the
 * resulting access token and secret to the opener page. Tokens are kept through Utils getters and
 * setters, keyed by a session ID taken from the session, the session cookie or the "sid" query
 * value. A call with method "oauth/request_token" fetches a request token, stores its secret and
 * renders a self-submitting form to the authorize endpoint. That form's callback names
 * "oauth/access_token", and the callback exchanges the token and stores the access pair. Whenever
 * a pair is stored, the response is a page that passes it to opener.downloadToDropbox.
 */
using System;
using System.Web;
using System.Net;
using System.IO;
using System.Web.UI;

namespace HttpCommander
{
    public class DropboxOAuthHandler : IHttpHandler
    {
        #region Support Methods

        /// <summary>
        /// Writes a page whose body submits the form "dropbox_auth_form" on load, sending the
        /// browser by GET to the authorize URL with the token and callback as hidden fields.
        /// AddAttribute attaches to the next tag rendered, so each group of AddAttribute calls must
        /// come right before its RenderBeginTag.
        /// </summary>
        private void WriteDropboxPostAuthorize(HttpResponse response, string oauth_authorize, string oauth_token, string oauth_callback)
        {
            // Write the response.
            response.Clear();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(response.Output);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Html);

            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Head);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Title);
            htmlWriter.RenderEndTag();
            htmlWriter.RenderEndTag();

            htmlWriter.AddAttribute("onload", "document.getElementById('dropbox_auth_form').submit()");
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Body);

            htmlWriter.AddAttribute("method", "get");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, "dropbox_auth_form");
            // The true argument makes the writer HTML-encode the action URL. The token value below
            // is added with false, so it is not encoded, while the callback is.
            htmlWriter.AddAttribute("action", oauth_authorize, true);
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Target, "_self");            
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Form);

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, "oauth_token");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, oauth_token, false);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Name, "oauth_callback");
            htmlWriter.AddAttribute(HtmlTextWriterAttribute.Value, oauth_callback, true);
            htmlWriter.RenderBeginTag(HtmlTextWriterTag.Input);
            htmlWriter.RenderEndTag();

            // RenderEndTag closes the most recently opened tag: this call closes the form, and the
            // next two close body and html.
            htmlWriter.RenderEndTag();
            
            htmlWriter.RenderEndTag();
            htmlWriter.RenderEndTag();
            
            response.ContentType = "text/html";
            response.StatusCode = 200;
        }

        #endregion

        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            if(!Utils.UserSettings.EnableDownloadToDropbox)
            {
                HttpResponseHelper.Abort(context.Response, 403);
                return;
            }

            // The session ID comes from the live session first, then from the "ASP.NET_SessionId"
            // cookie, then from the URL-decoded "sid" query value. It keys all token storage
            // below.
            string sessionID = string.Empty;
            if (context.Session != null)
                sessionID = context.Session.SessionID;
            else if (context.Request.Cookies != null && context.Request.Cookies["ASP.NET_SessionId"] != null)
                sessionID = context.Request.Cookies["ASP.NET_SessionId"].Value;
            else if (!string.IsNullOrEmpty(context.Request.QueryString["sid"]))
                sessionID = HttpUtility.UrlDecode(context.Request.QueryString["sid"]);

            string dofa_token = Utils.GetDropboxOAuthToken(sessionID);
            string dofa_token_secret = Utils.GetDropboxOAuthTokenSecret(sessionID);

            // The exchange steps run only while no access token is stored for this session. Once
            // one is stored, the request goes straight to the final page.
            if (string.IsNullOrEmpty(dofa_token) || string.IsNullOrEmpty(dofa_token))
            {
                // Without a "method" value, nothing is exchanged and the request goes to the final
                // check, which aborts if no pair is stored.
                if (!string.IsNullOrEmpty(context.Request.QueryString["method"]))
			    {
                    string dofa_secret = string.Empty;
                    string dofa_tokenRet = string.Empty;
                    string dofa_oAuthTimeRet = string.Empty;
                    string dofa_noceRet = string.Empty;
                    string dofa_signatureRet = string.Empty;

                    // The method is trimmed, lowercased and decoded, so the case labels below
                    // match it regardless of case.
                    string method = HttpUtility.UrlDecode(context.Request.QueryString["method"].Trim().ToLower());
                    // The endpoint base is the configured API URL, followed by the version number
                    // and a slash. The method name is appended to it for each call.
                    string url = Utils.UserSettings.DropboxAPIBaseUrl + Utils.UserSettings.DropboxAPIVersionNumber.ToString() + "/";
                    switch (method)
			        {
                        case "oauth/request_token":
                            // Create request.
					        HttpWebRequest oAuthRequest = (HttpWebRequest)WebRequest.Create(url + method);
					        oAuthRequest.Method = "POST";
					        oAuthRequest.AllowAutoRedirect = true;
					        oAuthRequest.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
					        oAuthRequest.ContentType = "application/x-www-form-urlencoded";

					        // The timestamp and nonce are made once and used both in the signature
					        // and in the body, so the server checks the signature against the same
					        // values it receives. The request-token step signs with no token and
					        // no token secret.
					        dofa_oAuthTimeRet = OAuthUtils.GenerateTimeStamp();
					        dofa_noceRet = OAuthUtils.GenerateNonce();
                            dofa_signatureRet = OAuthUtils.EncodingPerRFC3986(OAuthUtils.GenerateSignature(oAuthRequest.RequestUri, Utils.UserSettings.DropboxConsumerKey, Utils.UserSettings.DropboxConsumerSecret, null, null, oAuthRequest.Method, dofa_oAuthTimeRet, dofa_noceRet, null));

					        // The signature is already RFC 3986-encoded above. The consumer key,
					        // timestamp and nonce go into the form body as they are.
					        byte[] xxBuffer = System.Text.Encoding.UTF8.GetBytes(string.Format("oauth_consumer_key={0}&oauth_signature_method=HMAC-SHA1&oauth_timestamp={1}&oauth_nonce={2}&oauth_signature={3}", Utils.UserSettings.DropboxConsumerKey, dofa_oAuthTimeRet, dofa_noceRet, dofa_signatureRet));
					        HttpWebResponse googleResponse = null;
					        try
					        {
					            // The body must be written before GetResponse is called. The using
					            // block disposes the request stream.
					            using (Stream xxxx = oAuthRequest.GetRequestStream())
					            {
						            xxxx.Write(xxBuffer, 0, xxBuffer.Length);
						            xxxx.Close();
					            }

						        googleResponse = (HttpWebResponse)oAuthRequest.GetResponse();
						        if (googleResponse.StatusCode == HttpStatusCode.OK)
						        {
							        using (Stream responseStream = googleResponse.GetResponseStream())
							        {
								        StreamReader responseStreamReader = new StreamReader(responseStream);

								        // The reply is a form-encoded list. Example:
								        // "oauth_token_secret=abc&oauth_token=xyz" sets
								        // dofa_secret to "abc" and dofa_tokenRet to "xyz". A
								        // matching key with no '=' throws on splitted[1] and ends
								        // in the 400 below.
								        char[] splitOn = { '&' };
								        string[] resultPairs = responseStreamReader.ReadToEnd().Split(splitOn);

								        splitOn = new char[1] { '=' };
								        foreach (string currentPair in resultPairs)
								        {
									        string[] splitted = currentPair.Split(splitOn);
									        if (splitted[0].Equals("oauth_token_secret", StringComparison.InvariantCultureIgnoreCase))
										        dofa_secret = splitted[1];
									        else if (splitted[0].Equals("oauth_token", StringComparison.InvariantCultureIgnoreCase))
										        dofa_tokenRet = splitted[1];
								        }
								        responseStreamReader.Close();
								
								        responseStream.Close();
							        }
							        // The request token's secret signs the access-token request.
							        Utils.SetDropboxOAuthTokenSecret(sessionID, dofa_secret);
						        }
						        googleResponse.Close();
					        }
					        catch (WebException ex)
					        {
						        // For a WebException, the provider's error body is read when there
						        // is one, and the exception message is used otherwise. The
						        // endpoint and that text are returned with status 400. The
						        // provider text is sent as read, while other exception messages
						        // are HTML-encoded.
						        string responceText = string.Empty;
						        if (ex.Response != null)
						        {
							        Stream responseStreamGoogle = null;
							        StreamReader readStreamGoogle = null;
							        try
							        {
								        responseStreamGoogle = ex.Response.GetResponseStream();
								        readStreamGoogle = new StreamReader(responseStreamGoogle);
								        responceText = readStreamGoogle.ReadToEnd();
							        }
							        catch (Exception XE)
							        {
								        responceText = XE.Message;
							        }
							        finally
							        {
								        if (readStreamGoogle != null)
									        readStreamGoogle.Close();
								        if (responseStreamGoogle != null)
									        responseStreamGoogle.Close();
							        }
						        }
						        else
							        responceText = ex.Message;

						        HttpResponseHelper.Abort(context.Response, url + method + Environment.NewLine + responceText, 400);
                                return;
					        }
					        catch (Exception ex2)
					        {
                                HttpResponseHelper.Abort(context.Response, url + method + Environment.NewLine + HttpUtility.HtmlEncode(ex2.Message), 400);
						        return;
					        }
					        finally
					        {
						        if (googleResponse != null)
							        googleResponse.Close();
					        }

					        // The callback is the current URL with "request_token" replaced by
					        // "access_token". For example, "?method=oauth/request_token&sid=…"
					        // becomes "?method=oauth/access_token&sid=…", so the provider returns
					        // the browser to this handler's exchange step with the same session
					        // key.
					        WriteDropboxPostAuthorize(context.Response, url + "oauth/authorize", dofa_tokenRet, context.Request.Url.AbsoluteUri.Replace("request_token", "access_token"));
					        return;
				        
                        case "oauth/access_token":
					        // The exchange needs the "oauth_token" value on the callback's query.
					        // Without it, the request ends in the helper's default abort.
					        if (string.IsNullOrEmpty(context.Request.QueryString["oauth_token"]))
					        {
						        HttpResponseHelper.Abort(context.Response);
						        return;
					        }
					        
                            string token = HttpUtility.UrlDecode(context.Request.QueryString["oauth_token"]);
					        HttpWebRequest oAuthAccessRequest = (HttpWebRequest)WebRequest.Create(url + method);
					        oAuthAccessRequest.Method = "POST";
					        oAuthAccessRequest.AllowAutoRedirect = true;
					        oAuthAccessRequest.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
					        oAuthAccessRequest.ContentType = "application/x-www-form-urlencoded";

					        dofa_oAuthTimeRet = OAuthUtils.GenerateTimeStamp();
					        dofa_noceRet = OAuthUtils.GenerateNonce();
                            // The access-token request is signed with the request token from the
                            // query and dofa_token_secret. That secret was read at the start of
                            // this request and is the request-token secret stored during the
                            // previous step.
                            dofa_signatureRet = OAuthUtils.EncodingPerRFC3986(OAuthUtils.GenerateSignature(oAuthAccessRequest.RequestUri, Utils.UserSettings.DropboxConsumerKey, Utils.UserSettings.DropboxConsumerSecret, token, dofa_token_secret, oAuthAccessRequest.Method, dofa_oAuthTimeRet, dofa_noceRet, null));

					        // The body is the same as in the first step, plus the request token as
					        // oauth_token.
					        byte[] xxBuffer2 = System.Text.Encoding.UTF8.GetBytes(string.Format("oauth_consumer_key={0}&oauth_token={1}&oauth_signature_method=HMAC-SHA1&oauth_timestamp={2}&oauth_nonce={3}&oauth_signature={4}", Utils.UserSettings.DropboxConsumerKey, token, dofa_oAuthTimeRet, dofa_noceRet, dofa_signatureRet));
					        HttpWebResponse googleAccessResponse = null;
					        try
					        {
					            using (Stream xxxx = oAuthAccessRequest.GetRequestStream())
					            {
						            xxxx.Write(xxBuffer2, 0, xxBuffer2.Length);
						            xxxx.Close();
					            }

						        googleAccessResponse = (HttpWebResponse)oAuthAccessRequest.GetResponse();
						        if (googleAccessResponse.StatusCode == HttpStatusCode.OK)
						        {
							        using (Stream responseStream = googleAccessResponse.GetResponseStream())
							        {
								        StreamReader responseStreamReader = new StreamReader(responseStream);

								        char[] splitOn = { '&' };
								        string[] resultPairs = responseStreamReader.ReadToEnd().Split(splitOn);

								        splitOn = new char[1] { '=' };
								        foreach (string currentPair in resultPairs)
								        {
									        string[] splitted = currentPair.Split(splitOn);
									        // The access token and its secret are stored under the
									        // session key, replacing the request-token secret
									        // stored earlier.
									        if (splitted[0].Equals("oauth_token_secret", StringComparison.InvariantCultureIgnoreCase))
										        Utils.SetDropboxOAuthTokenSecret(sessionID, splitted[1]);
									        else if (splitted[0].Equals("oauth_token", StringComparison.InvariantCultureIgnoreCase))
										        Utils.SetDropboxOAuthToken(sessionID, splitted[1]);
								        }
								        responseStreamReader.Close();
								
								        responseStream.Close();
							        }
						        }
						        googleAccessResponse.Close();
					        }
					        catch (WebException ex)
					        {
						        string responceText = string.Empty;
						        if (ex.Response != null)
						        {
							        Stream responseStreamGoogle = null;
							        StreamReader readStreamGoogle = null;
							        try
							        {
								        responseStreamGoogle = ex.Response.GetResponseStream();
								        readStreamGoogle = new StreamReader(responseStreamGoogle);
								        responceText = readStreamGoogle.ReadToEnd();
							        }
							        catch (Exception XE)
							        {
								        responceText = XE.Message;
							        }
							        finally
							        {
								        if (readStreamGoogle != null)
									        readStreamGoogle.Close();
								        if (responseStreamGoogle != null)
									        responseStreamGoogle.Close();
							        }
						        }
						        else
							        responceText = ex.Message;

						        HttpResponseHelper.Abort(context.Response, url + method + Environment.NewLine + responceText, 400);
                                return;
					        }
					        catch (Exception ex2)
					        {
						        HttpResponseHelper.Abort(context.Response, url + method + Environment.NewLine + HttpUtility.HtmlEncode(ex2.Message), 400);
                                return;
					        }
					        finally
					        {
						        if (googleAccessResponse != null)
							        googleAccessResponse.Close();
					        }
					        // After the exchange, control goes to the final check below. An
					        // unrecognized method matches no case and ends there too.
					        break;
			        }
                }
            }

            // The values are read again because the exchange above may just have stored them.
            dofa_token = Utils.GetDropboxOAuthToken(sessionID);
            dofa_token_secret = Utils.GetDropboxOAuthTokenSecret(sessionID);
            if(!string.IsNullOrEmpty(dofa_token) && !string.IsNullOrEmpty(dofa_token_secret))
            {
                // Success
                string title = Utils.LocalizationsManager.GetString("AuthenticateDropboxButtonTitle");
                // The warning text gets the localized button title and the download command name
                // as its arguments, and is HTML-encoded.
                string message = HttpUtility.HtmlEncode(string.Format(Utils.LocalizationsManager.GetString("DropboxOAuthTokenWarningMessage"), title, Utils.LocalizationsManager.GetString("CommandDownloadToDropbox")));
                context.Response.Clear();
                // On load, the page hands the token and secret to opener.downloadToDropbox if that
                // function exists, then tries to close itself. Both steps are wrapped in try
                // blocks.
                context.Response.Write("<html><head><title>DropBox authentication</title></head>" +
                    "<body onload=\"if(opener && opener.downloadToDropbox) try{opener.downloadToDropbox('" + dofa_token + "','" + dofa_token_secret + "');} catch(e){ } try{self.close();} catch(e){ }\">" +
                    "<div>" + message + "</div>" +
                    "<br />" +
                    "<a href='#' onclick='try {self.close();} catch(e) { }'>" + Utils.LocalizationsManager.GetString("LogoutCloseWindow") + "</a>" +
                    "</body></html>");
            }
            else
                HttpResponseHelper.Abort(context.Response);
        }

        /// <summary>
        /// Returning false gives each request its own handler instance.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        #endregion
    }
}
