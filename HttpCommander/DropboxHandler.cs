/*
 * Exposes one Ext.Direct remote call that copies a file from the server's file area into the
 * caller's Dropbox account. Download gets OAuth credentials cached for the session id, or takes
 * them from the request, then checks the download permission and the feature setting and resolves
 * the source file. Unless overwrite is set, it first asks the metadata endpoint whether a live
 * entry of that name exists, and stops if one does. It then POSTs the file as multipart form data,
 * with freshly signed OAuth parameters as form fields. Each return gives a JObject with success,
 * message, fileexists and the tokens in use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.WebControls;

using System.Net;
using System.Net.Security;
using System.IO;

using Ext.Direct;
using Newtonsoft.Json.Linq;

/// <summary>
/// Remote methods for Dropbox access
/// </summary>

namespace HttpCommander
{
	[DirectAction("Dropbox")]
	public class DropboxHandler : DirectHandler, IRequiresSessionState
	{
		/// <summary>
		/// Per-instance generator used only to build the multipart boundary.
		/// </summary>
		private Random rnd = new Random();

		#region Properties

		public override string ProviderName
		{
			get { return "HttpCommander.Remote.DropboxHandler"; }
		}

		public override string Namespace
		{
			get { return "HttpCommander"; }
		}
		#endregion

		#region Direct methods

		/// <summary>
		/// ParseAsJson hands the raw request JSON in; the keys read are sid, oauth_token,
		/// oauth_token_secret, path, name, namenew and overwrite.
		/// </summary>
		[DirectMethod, ParseAsJson]
		public JObject Download(JObject data)
		{
			JObject result = new JObject();
			string error = null;
			bool fileExists = false;

			// The session id keys the token cache. It comes from the live session first, then the
			// ASP.NET_SessionId cookie, then a sid value sent in the data.
			string sess = string.Empty;
			if (HttpContext.Current.Session != null) sess = HttpContext.Current.Session.SessionID;
			else if (HttpContext.Current.Request.Cookies != null && HttpContext.Current.Request.Cookies["ASP.NET_SessionId"] != null) sess = HttpContext.Current.Request.Cookies["ASP.NET_SessionId"].Value;
			if (string.IsNullOrEmpty(sess))
			{
				try
				{
					sess = (string)data["sid"];
				}
				catch { }
			}
			string token = Utils.GetDropboxOAuthToken(sess);
			string tokenSecret = Utils.GetDropboxOAuthTokenSecret(sess);

			// Both tokens are replaced from the request when either cached one is missing, so a
			// cached token is never paired with a sent one.
			if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(tokenSecret))
			{
				token = (string)data["oauth_token"];
				tokenSecret = (string)data["oauth_token_secret"];
			}
			
			string path = (string)data["path"];
			string absPath = Utils.GetFullPath(path);
			
			// Permission and the feature setting are checked before the tokens, so a refused user
			// gets the denial message even without credentials.
			if (!Utils.GetCurrentPermission(absPath).Download || !Utils.UserSettings.EnableDownloadToDropbox)
				error = Utils.LocalizationsManager.GetString("ServerPermissionDenied");
			else if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(tokenSecret))
				error = Utils.LocalizationsManager.GetString("DropboxOAuthTokenEmptyInvalidMessage");
			else
			{
				// Storing the pair back lets later calls in this session leave them out.
				Utils.SetDropboxOAuthToken(sess, token);
				Utils.SetDropboxOAuthTokenSecret(sess, tokenSecret);

				// The Dropbox name may differ from the local one. If namenew is present it is
				// used; otherwise name is used whole. The local file takes only the file-name part
				// of name, so name "a/b.txt" reads b.txt from absPath and uploads as a/b.txt.
				string fileName = (string)data["namenew"];
				if (string.IsNullOrEmpty(fileName)) fileName = (string)data["name"];

				string filePath = Path.Combine(absPath, Path.GetFileName((string)data["name"]) );
				FileInfo sf = null;
				// FileInfo throws on a malformed path; sf then stays null and the path-not-found
				// message is returned.
				try { sf = new FileInfo(filePath); }
				catch { }

				if (sf == null || !sf.Exists) error = Utils.LocalizationsManager.GetString("ServerPathNotFound");
				else
				{
					Dictionary<string, string> keys = new Dictionary<string, string>(7);

					bool overwrite = false;
					try
					{
						// A missing or non-boolean overwrite value leaves it false, which triggers
						// the existence check.
						overwrite = (bool)data["overwrite"];
					}
					catch { }

					HttpWebRequest request;
					string url;
					if (!overwrite)
					{
						url = Utils.UserSettings.DropboxAPIBaseUrl + Utils.UserSettings.DropboxAPIVersionNumber.ToString() + "/metadata/dropbox/" + Uri.EscapeDataString(fileName);

						keys["oauth_consumer_key"] = Utils.UserSettings.DropboxConsumerKey;
						keys["oauth_token"] = token;
						keys["oauth_signature_method"] = "HMAC-SHA1";
						keys["oauth_timestamp"] = OAuthUtils.GenerateTimeStamp();
						keys["oauth_nonce"] = OAuthUtils.GenerateNonce();
						// Timestamp and nonce are generated first because the signature covers
						// them, along with the URL, the GET method, the consumer pair and the
						// token pair.
						keys["oauth_signature"] = OAuthUtils.GenerateSignature(
							new Uri(url),
							Utils.UserSettings.DropboxConsumerKey,
							Utils.UserSettings.DropboxConsumerSecret,
							token, tokenSecret, "GET",
							keys["oauth_timestamp"], keys["oauth_nonce"]
						);
						keys["oauth_version"] = "1.0";

						request = (HttpWebRequest)WebRequest.Create(url);
						request.Method = "GET";
						request.AllowAutoRedirect = true;
						request.AuthenticationLevel = AuthenticationLevel.None;
						request.KeepAlive = false;
						request.AllowWriteStreamBuffering = true;
						request.ReadWriteTimeout = -1;
						request.Timeout = -1;

						var oauth_header = new StringBuilder();
						oauth_header.Append("OAuth realm=\"/\"");
						foreach (string key in keys.Keys)
							oauth_header.Append(", " + key + "=\"" + keys[key] + "\"");

						request.Headers.Add("Authorization", oauth_header.ToString());

						HttpWebResponse metadataResponse = null;
						try
						{
							metadataResponse = (HttpWebResponse)request.GetResponse();

							if (metadataResponse.StatusCode == HttpStatusCode.OK)
							{
								string responseText = String.Empty;
								using (StreamReader sr = new StreamReader(metadataResponse.GetResponseStream()))
								{
									responseText = HttpUtility.HtmlDecode(sr.ReadToEnd());
								}
								// A 200 reply counts as an existing file unless its body holds the
								// exact text "is_deleted": true, which marks a deleted entry.
								if (!responseText.Contains("\"is_deleted\": true"))
								{
									// Not deleted, exists
									fileExists = true;
								}

							}

							metadataResponse.Close();
						}
						catch (WebException wex)
						{
							if (wex.Response != null)
							{
								// A 404 means there is no such entry: error stays empty and the
								// upload goes on. Any other status puts the reply body into error.
								if (((HttpWebResponse)wex.Response).StatusCode != HttpStatusCode.NotFound)
								{
									Stream stream = null;
									StreamReader sr = null;
									try
									{
										stream = wex.Response.GetResponseStream();
										sr = new StreamReader(stream);
										error = sr.ReadToEnd();
									}
									catch (Exception ex) { error = ex.Message; }
									finally
									{
										if (sr != null) sr.Close();
										if (stream != null) stream.Close();
									}
								}
							}
							else error = wex.Message;
						}
						catch (Exception ex)
						{
							error = ex.Message;
						}
						finally
						{
							if (metadataResponse != null)
								metadataResponse.Close();
						}

						// An existing file replaces any earlier message with the localized exists
						// text, formatted with fileName.
						if (fileExists) error = string.Format(Utils.LocalizationsManager.GetString("DropboxFileExistsMessage"), fileName);

						// Returns before uploading; fileexists lets the caller tell an existing
						// file apart from other failures.
						if (!string.IsNullOrEmpty(error))
						{
							result.Add(new JProperty("success", false));
							result.Add(new JProperty("message", error));
							result.Add(new JProperty("fileexists", fileExists));
							result.Add(new JProperty("oauth_token", token ?? string.Empty));
							result.Add(new JProperty("oauth_token_secret", tokenSecret ?? string.Empty));

							return result;
						}
					}

					// The upload goes to the content URL, with the target name as the file query
					// parameter.
					url = Utils.UserSettings.DropboxAPIContentUrl + Utils.UserSettings.DropboxAPIVersionNumber.ToString() + "/files/dropbox/?file=" + Uri.EscapeDataString(fileName);

					request = (HttpWebRequest)WebRequest.Create(url);
					request.Method = "POST";
					request.AllowAutoRedirect = true;
					request.AuthenticationLevel = AuthenticationLevel.None;
					request.KeepAlive = false;
					request.AllowWriteStreamBuffering = true;
					request.ReadWriteTimeout = -1;
					request.Timeout = -1;

					string boundary = "---------------------------";
					// Each step appends the integer part of a random value below 0x8000, giving
					// for example the dashes followed by "1234", "567" and "30001".
					boundary += Math.Floor(rnd.NextDouble() * 0x00008000);
					boundary += Math.Floor(rnd.NextDouble() * 0x00008000);
					boundary += Math.Floor(rnd.NextDouble() * 0x00008000);
					request.ContentType = "multipart/form-data; boundary=" + boundary;

					// The parameters are rebuilt with a fresh timestamp and nonce, and the
					// signature now covers POST and the request's own URI.
					keys.Clear();
					keys["oauth_consumer_key"] = Utils.UserSettings.DropboxConsumerKey;
					keys["oauth_token"] = token;
					keys["oauth_signature_method"] = "HMAC-SHA1";
					keys["oauth_timestamp"] = OAuthUtils.GenerateTimeStamp();
					keys["oauth_nonce"] = OAuthUtils.GenerateNonce();
					keys["oauth_signature"] = OAuthUtils.GenerateSignature(
						request.RequestUri,
						Utils.UserSettings.DropboxConsumerKey,
						Utils.UserSettings.DropboxConsumerSecret,
						token, tokenSecret, request.Method,
						keys["oauth_timestamp"], keys["oauth_nonce"]
					);
					keys["oauth_version"] = "1.0";

					// Here the OAuth parameters travel as form fields. Each part is the boundary
					// line, a Content-Disposition line, a blank line and the value.
					string headers = "";
					foreach (string key in keys.Keys)
					{
						headers += "--" + boundary + "\r\nContent-Disposition: form-data; name=\"";
						headers += key + "\"\r\n\r\n";
						headers += keys[key] + "\r\n";
					}
					// as filedata
					headers += "--" + boundary + "\r\n";
					headers += "Content-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\n";
					headers += "Content-type: " + Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(Path.GetExtension(fileName)) + "\r\n\r\n";

					// hdr, the raw file bytes and ftr are written in that order, and ContentLength
					// below is their exact sum.
					byte[] hdr = Encoding.UTF8.GetBytes(headers);
					byte[] ftr = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");

					// Если не высылать - будет PROTOCOL ERROR
					request.ContentLength = hdr.Length + sf.Length + ftr.Length;

					Stream requestStream = null;
					HttpWebResponse response = null;
					FileStream fs = null;
					try
					{
						requestStream = request.GetRequestStream();

						requestStream.Write(hdr, 0, hdr.Length);

						// Write file data
						fs = File.OpenRead(filePath);
						if (fs != null)
						{
							// Copies in blocks of 1,024,000 bytes until Read returns 0; that last
							// pass writes zero bytes.
							int bufferSize = 1024 * 1000;
							int responseLen = 0;
							byte[] buffer = new byte[bufferSize];
							do
							{
								responseLen = fs.Read(buffer, 0, bufferSize);
								requestStream.Write(buffer, 0, responseLen);
								Array.Clear(buffer, 0, bufferSize);
							} while (responseLen > 0);
							fs.Flush();
							fs.Close();
						}
						
						// Write form footer
						// =================
						requestStream.Write(ftr, 0, ftr.Length);

						requestStream.Flush();
						requestStream.Close();
						// HttpWebRequest throws WebException for error statuses, so reaching Close
						// here means no error status came back.
						response = (HttpWebResponse)request.GetResponse();

						response.Close();
					}
					catch (WebException wex)
					{
						// The server's error body becomes the message; without a response, the
						// exception text does.
						if (wex.Response != null)
						{
							Stream stream = null;
							StreamReader sr = null;
							try
							{
								stream = wex.Response.GetResponseStream();
								sr = new StreamReader(stream);
								error = sr.ReadToEnd();
							}
							catch (Exception ex) { error = ex.Message; }
							finally
							{
								if (sr != null) sr.Close();
								if (stream != null) stream.Close();
							}
						}
						else error = wex.Message;
					}
					catch (Exception ex)
					{
						error = ex.Message;
					}
					finally
					{
						if (fs != null) fs.Close();
						if (requestStream != null)
						{
							requestStream.Close();
							requestStream.Dispose();
						}
						if (response != null)
							response.Close();
					}
				}
			}

			// Success means exactly that error is empty; null tokens are echoed back as empty
			// strings.
			result.Add(new JProperty("success", string.IsNullOrEmpty(error) ));
			result.Add(new JProperty("message", error ?? string.Empty ));
			result.Add(new JProperty("fileexists", fileExists));
			result.Add(new JProperty("oauth_token", token ?? string.Empty ));
			result.Add(new JProperty("oauth_token_secret", tokenSecret ?? string.Empty ));

			return result;
		}

		#endregion
	}
}
