/*
 * Signs a user in to a cloud document service and moves files to and from it over HTTP. Logon
 * first posts a SOAP GetWebAccountInfo request, answering a WWW-Authenticate challenge with a
 * passport ticket, and takes the CID from the returned library URL. It then gets a second ticket
 * for the user's root URL and copies the tokens onto the connection info, keeping every ticket per
 * protection realm in the passports dictionary. Upload, listing and download all read their
 * Authorization header from that connection info, so Logon or the info-taking constructor must
 * come first. The trailing types are the item model that listing returns and XML-serializable
 * shapes for the service's messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Globalization;
using Sphorium.WebDAV.Server.Framework;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml.Serialization;

namespace HttpCommander
{
    public sealed class SkyDriveWebClient
    {
        /// <summary>
        /// Matches "cid" in any case, then any one character, then 16 hex digits captured as CID;
        /// in ".../cid-0123456789abcdef/..." the capture is "0123456789abcdef".
        /// </summary>
        readonly static Regex cidRegex = new Regex("(?i:cid.(?<CID>[0-9a-f]{16}))");
        /// <summary>
        /// Needs the whole text to be one Envelope holding one Body, with any namespace prefix, and
        /// captures the Body's inner markup as Response; with no Singleline option "." stops at
        /// newlines, so the captured content must sit on one line for a match.
        /// </summary>
        readonly static Regex soapResponseRegex = new Regex("^(?i:<(\\w+:)?Envelope[^>]*>\\s*<(\\w+:)?Body>\\s*(?<Response>.+)\\s*</(\\w+:)?Body>\\s*</(\\w+:)?Envelope>)$");
        readonly static string userAgent = "Microsoft-WebDAV-MiniRedir/6.1.7601";
        /// <summary>
        /// Realm-to-ticket map filled by both logon steps; a later ticket overwrites an earlier one
        /// for the same realm, and InnerLogon searches it for a docs.live.net realm.
        /// </summary>
        Dictionary<string, string> passports;
        /// <summary>
        /// Null after the parameterless constructor, so the upload, listing and download methods
        /// throw NullReferenceException until Logon assigns it.
        /// </summary>
        SkyDriveUserConnectionInfo connectionInfo;

        /// <summary>
        /// Default endpoint, replaced in PepareSvcUrl when the user setting holds an override.
        /// </summary>
        string svcUrl = "https://docs.live.net/SkyDocsService.svc";

        private void PepareSvcUrl()
        {
            string overrideUrl = Utils.UserSettings.Office.SkyDocsServiceUrl.Value;
            if (!string.IsNullOrEmpty(overrideUrl) && overrideUrl.Trim().Length > 0)
            {
                this.svcUrl = overrideUrl.TrimEnd('/');
            }
        }

        /// <summary>
        /// Creates a client with no connection info; Logon must run before any other public method.
        /// </summary>
        public SkyDriveWebClient()
        {
            this.PepareSvcUrl();
            this.passports = new Dictionary<string, string>();
            this.connectionInfo = null;
        }

        /// <summary>
        /// The user setting is read before the null check, so it is consulted even when the
        /// constructor then throws ArgumentNullException.
        /// </summary>
        public SkyDriveWebClient(SkyDriveUserConnectionInfo userInfo)
        {
            this.PepareSvcUrl();
            if (userInfo == null)
            {
                throw new ArgumentNullException("userInfo");
            }
            this.passports = new Dictionary<string, string>();
            this.connectionInfo = userInfo;
        }

        /// <summary>
        /// Builds a POST and writes its whole SOAP body here, so the caller only calls GetResponse;
        /// a sent request cannot be reused, which is why the retry in GetWebAccountInfo calls this
        /// again. Redirects come back as-is rather than being followed, and timeouts of -1 mean no
        /// limit.
        /// </summary>
        private HttpWebRequest CreateSoapRequest()
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(svcUrl);
            request.Method = "POST";
            request.AllowAutoRedirect = false;
            request.PreAuthenticate = false;
            request.KeepAlive = true;
            request.ReadWriteTimeout = -1;
            request.Timeout = -1;
            request.UserAgent = userAgent;
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "GetWebAccountInfo";
            request.Headers[HttpRequestHeader.Translate] = "f";

            // The body is an s:Envelope with an s:Body whose only child is the serialized
            // GetWebAccountInfoRequest.
            StringBuilder soapMessage = new StringBuilder();

            using (Utf8StringWriter sw = new Utf8StringWriter(soapMessage))
            {
                using (XmlTextWriter requestWriter = new XmlTextWriter(sw))
                {
                    requestWriter.WriteStartElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                    requestWriter.WriteStartElement("s", "Body", null);

                    // Serializing into the same XmlTextWriter nests the request element inside
                    // Body.
                    XmlSerializer soapRequestWriter = new XmlSerializer(typeof(GetWebAccountInfoRequest));

                    soapRequestWriter.Serialize(requestWriter, new GetWebAccountInfoRequest(), null);

                    // Closes Body, then Envelope, in the reverse order they were opened.
                    requestWriter.WriteEndElement();
                    requestWriter.WriteEndElement();
                }
            }
            // Read after both writers are disposed, so all their output has reached the
            // StringBuilder.
            string message = soapMessage.ToString();

            // Disposing the writer closes the request stream, which finishes the body before
            // GetResponse is called.
            using (StreamWriter requestSw = new StreamWriter(request.GetRequestStream(), Encoding.UTF8))
            {
                requestSw.Write(message);
            }

            return request;
        }

        /// <summary>
        /// Sends the request without credentials first; when the reply has a WWW-Authenticate
        /// header, the passport module turns that challenge and the credentials into a ticket,
        /// which is stored per realm and sent as Authorization on a fresh request. A ticket that is
        /// null or incomplete becomes a WebException "Unauthorized". Returns null when the body is
        /// not a SOAP envelope, which Logon also turns into "Unauthorized".
        /// </summary>
        private GetWebAccountInfoResponse GetWebAccountInfo(string userName, string password)
        {
            HttpWebRequest request = CreateSoapRequest();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            if (response.Headers["WWW-Authenticate"] != null)
            {
                // get authorization and connect again
                string wwwAuth = response.Headers["WWW-Authenticate"];
                response.Close();

                PassportAuthenticationModule passportMod = new PassportAuthenticationModule();
                Authorization ticket = passportMod.Authenticate(wwwAuth, request, new NetworkCredential(userName, password));

                if (ticket != null && ticket.Complete)
                {
                    foreach (string key in ticket.ProtectionRealm)
                    {
                        this.passports[key] = ticket.Message;
                    }

                    // The first request has already sent its body, so the retry needs a new one.
                    request = this.CreateSoapRequest();
                    request.Headers[HttpRequestHeader.Authorization] = ticket.Message;

                    response = (HttpWebResponse)request.GetResponse();
                }
                else
                {
                    throw new WebException("Unauthorized", WebExceptionStatus.ProtocolError);
                }

            }

            // The reply, either the first one or the retry's, is read whole as UTF-8 and then
            // closed.
            string responseString = string.Empty;
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseString = sr.ReadToEnd();
            }
            response.Close();


            Match soapResponseMatch = soapResponseRegex.Match(responseString);
            if (!soapResponseMatch.Success)
            {
                return null;
            }

            GetWebAccountInfoResponse wRes = null;

            // The Body's inner markup, prefixed with an XML declaration, is deserialized on its
            // own; its root element must match GetWebAccountInfoResponse or Deserialize throws
            // InvalidOperationException.
            StringBuilder sb = new StringBuilder(soapResponseMatch.Groups["Response"].Value);
            sb.Insert(0, "<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            using (StringReader responseReader = new StringReader(sb.ToString()))
            {
                XmlSerializer responseSer = new XmlSerializer(typeof(GetWebAccountInfoResponse));
                wRes = (GetWebAccountInfoResponse)responseSer.Deserialize(responseReader);
            }
            return wRes;
        }

        /// <summary>
        /// Second sign-in: passes the fixed scheme "WLID1.0" as the challenge and the user's e-mail
        /// as the credential to the module for the root URL; the request is only handed to the
        /// module and is not sent here. On success Wlid gets this ticket and PassportToken gets the
        /// value of the first realm, in dictionary order, containing "docs.live.net", which may be
        /// the ticket from either step; if no realm matches, PassportToken is left as it was. ref
        /// makes the assignments reach the caller even if the type is a struct.
        /// </summary>
        private void InnerLogon(ref SkyDriveUserConnectionInfo userInfo, string password)
        {
            Authorization ticket = null;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(userInfo.RootUrl);
            WlidAuthenticationModule wlidMod = new WlidAuthenticationModule();
            ticket = wlidMod.Authenticate("WLID1.0", request, new NetworkCredential(userInfo.EMail, password));

            if (ticket != null && ticket.Complete)
            {
                foreach (string key in ticket.ProtectionRealm)
                {
                    this.passports[key] = ticket.Message;
                }

                userInfo.Wlid = ticket.Message;
                foreach (KeyValuePair<string, string> kvp in this.passports)
                {
                    if (kvp.Key.Contains("docs.live.net"))
                    {
                        userInfo.PassportToken = kvp.Value;
                        break;
                    }
                }
            }
            else
            {
                throw new WebException("Unauthorized", WebExceptionStatus.ProtocolError);
            }
        }

        /// <summary>
        /// Order is account info, CID, new connection info, second sign-in, then store. A
        /// NewLibraryUrl with no match leaves CID as an empty string that is still used; a null
        /// NewLibraryUrl makes Regex.Match throw ArgumentNullException.
        /// </summary>
        public SkyDriveUserConnectionInfo Logon(string userName, string password)
        {
            GetWebAccountInfoResponse wRes = GetWebAccountInfo(userName, password);
            if (wRes == null)
            {
                throw new WebException("Unauthorized", WebExceptionStatus.ProtocolError);
            }

            string CID = string.Empty;
            Match cidMatch = cidRegex.Match(wRes.NewLibraryUrl);
            if (cidMatch.Success)
            {
                // get CID from redirect url
                CID = cidMatch.Groups["CID"].Value;
            }

            SkyDriveUserConnectionInfo userInfo = new SkyDriveUserConnectionInfo(userName, CID);

            this.InnerLogon(ref userInfo, password);

            // Assigned only after InnerLogon succeeds, so a failed logon keeps the previous
            // connection info.
            this.connectionInfo = userInfo;
            return userInfo;
        }

        /// <summary>
        /// Writes one part's delimiter line, its non-empty headers and a blank line; MimeVersion
        /// "1.0" and ContentType "text/plain" give "--B", "MIME-Version: 1.0", "Content-Type:
        /// text/plain", "" with Environment.NewLine endings. A null part yields an empty array.
        /// </summary>
        private byte[] GenerateMultipartHeaderBytes(HttpWebMessagePart messagePart, string multipartBoundary)
        {
            StringBuilder sb = new StringBuilder();
            if (messagePart != null)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "--{0}", multipartBoundary));
                if (!string.IsNullOrEmpty(messagePart.MimeVersion))
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "MIME-Version: {0}", messagePart.MimeVersion));
                }
                if (!string.IsNullOrEmpty(messagePart.ContentDisposition))
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Content-Disposition: {0}", messagePart.ContentDisposition));
                }
                if (!string.IsNullOrEmpty(messagePart.ContentType))
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Content-Type: {0}", messagePart.ContentType));
                }
                sb.AppendLine();
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Works in two passes: the first builds every header and sums the exact body length
        /// (closing delimiter plus, per part, header, content and CRLF), the second writes the same
        /// bytes in the same order. The sum must match, because ContentLength is fixed before the
        /// stream opens. A null request returns null; a null parts array throws
        /// NullReferenceException.
        /// </summary>
        private string UploadMultipartEncoded(HttpWebRequest request, HttpWebMessagePart[] messageParts)
        {
            if (request == null)
            {
                return null;
            }

            CultureInfo ci = CultureInfo.InvariantCulture;

            // Boundary is 27 dashes plus the current tick count in hex, so it varies per call;
            // each delimiter line adds two more dashes in front.
            string multipartBoundary = string.Format(ci, "---------------------------{0:x}", DateTime.Now.Ticks);
            // Only a CRLF: it ends each part's content so the next delimiter starts on its own
            // line.
            byte[] part2Boundary = Encoding.UTF8.GetBytes("\r\n");
            // Closing delimiter, the boundary between "--" and "--".
            byte[] totalBoundary = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "--{0}--\r\n", multipartBoundary));
            Dictionary<HttpWebMessagePart, byte[]> partsBytesDict = new Dictionary<HttpWebMessagePart, byte[]>(messageParts.Length);
            Dictionary<HttpWebMessagePart, byte[]> partsContentDict = new Dictionary<HttpWebMessagePart, byte[]>(messageParts.Length);

            long totalLength = totalBoundary.Length;
            foreach (HttpWebMessagePart part in messageParts)
            {
                byte[] partHeader = GenerateMultipartHeaderBytes(part, multipartBoundary);
                partsBytesDict[part] = partHeader;
                totalLength += partHeader.Length;

                // A stream wins over a byte array; a part with neither still counts its header and
                // CRLF, but the write loop then finds no entry in partsContentDict and throws
                // KeyNotFoundException.
                if (part.ContentStream != null)
                {
                    // Uses Length up front, so the stream must support it and be read from its
                    // start for the sent bytes to equal ContentLength.
                    totalLength += part.ContentStream.Length;
                }
                else if (part.Content != null)
                {
                    partsContentDict[part] = part.Content;
                    totalLength += part.Content.Length;
                }
                totalLength += part2Boundary.Length;
            }
            // Appends the boundary to the caller's type, e.g. multipart/related;
            // type="application/atom+xml"; boundary="---...".
            request.ContentType = string.Format(CultureInfo.InvariantCulture, "{0}; boundary=\"{1}\"", request.ContentType, multipartBoundary);
            request.ContentLength = totalLength;

            using (Stream requestStream = request.GetRequestStream())
            {
                long bytesWrote = 0;
                foreach (HttpWebMessagePart part in messageParts)
                {
                    byte[] partBytes = partsBytesDict[part];
                    requestStream.Write(partBytes, 0, partBytes.Length);
                    bytesWrote += partBytes.Length;

                    if (part.ContentStream != null)
                    {
                        // The part's stream is disposed after copying, so passing it in hands over
                        // ownership; in UploadFile this is what closes the opened file.
                        using (Stream streamToUpload = part.ContentStream)
                        {
                            int read = 0;
                            byte[] buffer = new byte[65536];
                            while ((read = streamToUpload.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                requestStream.Write(buffer, 0, read);
                                requestStream.Flush();
                                bytesWrote += read;
                            }
                        }

                        requestStream.Write(part2Boundary, 0, part2Boundary.Length);
                        requestStream.Flush();
                        bytesWrote += part2Boundary.Length;
                    }
                    else
                    {
                        byte[] contentBytes = partsContentDict[part];
                        requestStream.Write(contentBytes, 0, contentBytes.Length);
                        requestStream.Write(part2Boundary, 0, part2Boundary.Length);
                        requestStream.Flush();
                        bytesWrote += contentBytes.Length + part2Boundary.Length;
                    }
                }
                requestStream.Write(totalBoundary, 0, totalBoundary.Length);
                requestStream.Flush();
                bytesWrote += totalBoundary.Length;
                requestStream.Close();
            }

            // Errors from GetResponse propagate; a successful body is returned whole as a UTF-8
            // string.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            string responseString = null;
            using (StreamReader sw = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseString = sw.ReadToEnd();
            }
            response.Close();
            return responseString;
        }

        /// <summary>
        /// Serializes with the object's runtime type so members of derived request classes are
        /// written; a null request gives an empty string.
        /// </summary>
        private string SerializeRequest(XmlWebRequest request, XmlSerializerNamespaces namespaces)
        {
            StringBuilder sb = new StringBuilder();
            if (request != null)
            {
                using (Utf8StringWriter sw = new Utf8StringWriter(sb))
                {
                    XmlSerializer xs = new XmlSerializer(request.GetType());
                    xs.Serialize(sw, request, namespaces);
                };
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts a certificate exactly when no SSL policy errors were reported.
        /// </summary>
        private static bool ValidateServerCertificateCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

        /// <summary>
        /// Posts a two-part multipart/related body to the folder URL for the resource id: first an
        /// Atom entry naming the item, its type and conflict handling, then the raw file bytes.
        /// Authorization uses Wlid, while the WebDAV methods use PassportToken. Returns the
        /// deserialized reply, or null when its body is empty.
        /// </summary>
        public FolderItemResponse UploadFile(string parentResourceId, string fileName)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.connectionInfo.GetFolderUrl(parentResourceId));
            request.Method = "POST";
            request.Accept = "application/atom+xml";
            request.Headers[HttpRequestHeader.AcceptLanguage] = "en-US";
            request.AllowAutoRedirect = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // With buffering off the body goes straight to the network, which requires
            // ContentLength before GetRequestStream; UploadMultipartEncoded sets it.
            request.AllowWriteStreamBuffering = false;
            request.KeepAlive = true;
            request.ReadWriteTimeout = -1;
            request.Timeout = -1;
            request.ContentType = "multipart/related; type=\"application/atom+xml\"";
            request.Headers["AppId"] = "YOUR_APP_ID";
            request.Headers[HttpRequestHeader.Authorization] = this.connectionInfo.Wlid;
            // ServicePointManager settings are process-wide, so they also apply to every later
            // request in the process.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificateCallback;

            // The MIME type from the extension also decides DocType below.
            string mime = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(Path.GetExtension(fileName));

            //add the correct DocType field
            string DocType = string.Empty;
            if (mime.StartsWith("image", StringComparison.OrdinalIgnoreCase))
            {
                DocType = "Photo";
            }
            else if (".url".Equals(Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase))
            {
                DocType = "Favorite";
            }
            else
            {
                DocType = "Document";
            }

            // Maps the "live" prefix to the api.live.com schema namespace in the serialized entry.
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("live", "http://api.live.com/schemas");

            string skyResponse = UploadMultipartEncoded(request, new HttpWebMessagePart[]
            {
                new HttpWebMessagePart()
                {
                    MimeVersion = "1.0",
                    ContentType = "application/atom+xml",
                    Content = Encoding.UTF8.GetBytes(
                        SerializeRequest(
                            new CreateSubFolderItemRequest()
                            {
                                Title = Path.GetFileName(fileName),
                                Type = DocType,
                                ResolveNameConflict = true
                            },
                            namespaces
                    ))
                },
                new HttpWebMessagePart()
                {
                    MimeVersion = "1.0",
                    ContentType = mime,
                    ContentStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)
                }
            });

            FolderItemResponse createResponse = null;
            if (!string.IsNullOrEmpty(skyResponse))
            {
                using (StringReader re = new StringReader(skyResponse))
                {
                    XmlSerializer respSer = new XmlSerializer(typeof(FolderItemResponse));
                    createResponse = (FolderItemResponse)respSer.Deserialize(re);
                }
            }
            return createResponse;
        }

        /// <summary>
        /// PUTs the file to the folder URL plus "/" plus the escaped file name, so "a b.txt"
        /// becomes ".../a%20b.txt"; a folder URL ending in "/" gives a double slash. Authorization
        /// is PassportToken. On error statuses the error's response is returned instead of thrown,
        /// and it is null when no HTTP response arrived; the caller owns and must close what is
        /// returned.
        /// </summary>
        public HttpWebResponse UploadDavFile(string davFolderUrl, string fileName)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(davFolderUrl + "/" + Uri.EscapeDataString(Path.GetFileName(fileName)));
            request.Method = "PUT";
            request.KeepAlive = true;
            request.AllowAutoRedirect = false;
            request.AllowWriteStreamBuffering = false;
            request.ReadWriteTimeout = -1;
            request.Timeout = -1;
            request.UserAgent = userAgent;
            request.ContentType = Sphorium.WebDAV.Server.Framework.MimeType.GetMimeType(System.IO.Path.GetExtension(fileName));
            request.Headers[HttpRequestHeader.Authorization] = this.connectionInfo.PassportToken;

            // FileShare.None keeps other handles off the file while it uploads.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // Set from the file size before the request stream opens, since write buffering is
                // off.
                request.ContentLength = fs.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    int bufferSize = 65536;
                    int bytesRead = 0;
                    byte[] buffer = new byte[bufferSize];

                    while ((bytesRead = fs.Read(buffer, 0, bufferSize)) > 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                        requestStream.Flush();
                    }
                    requestStream.Close();
                }
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                if (ex is WebException)
                {
                    return (ex as WebException).Response as HttpWebResponse;
                }
                else
                {
                    // Only WebException is turned into a return value; any other exception is
                    // rethrown unchanged.
                    throw;
                }
            }
        }

        #region Read
        /// <summary>
        /// PROPFIND with Depth 1 and no body, which WebDAV treats as a request for all properties
        /// of the target and its direct children.
        /// </summary>
        private HttpWebRequest CreatePropFindRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "PROPFIND";
            request.KeepAlive = true;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Headers[HttpRequestHeader.Translate] = "f";
            request.Headers["Depth"] = "1";
            request.UserAgent = userAgent;
            request.ReadWriteTimeout = -1;
            request.Timeout = -1;
            request.Headers[HttpRequestHeader.Authorization] = this.connectionInfo.PassportToken;
            return request;
        }

        /// <summary>
        /// Same request aimed at the user's WebDAV root.
        /// </summary>
        private HttpWebRequest CreatePropFindRequest()
        {
            return CreatePropFindRequest(this.connectionInfo.WebDAVRootUrl);
        }

        /// <summary>
        /// Parses the multistatus reply into items; the first d:response is the requested
        /// collection itself and is skipped. isFolder "t", in any case, makes a folder, anything
        /// else a file. Any missing property makes SelectSingleNode return null and throws
        /// NullReferenceException. With infinity each folder costs one more PROPFIND, walked
        /// depth-first.
        /// </summary>
        private List<SkyDriveItem> GetSkyDriveItems(string davUrl, bool infinity)
        {
            List<SkyDriveItem> skyDriveItems = new List<SkyDriveItem>();

            HttpWebRequest request = CreatePropFindRequest(davUrl);

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            string responseString = null;
            // The encoding comes from a byte-order mark if present, UTF-8 otherwise.
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), true))
            {
                responseString = sr.ReadToEnd();
            }
            response.Close();

            // An empty body yields an empty list rather than a parse error.
            if (string.IsNullOrEmpty(responseString))
            {
                return skyDriveItems;
            }

            XmlDocument skyDocument = new XmlDocument();
            skyDocument.LoadXml(responseString);
            XmlNamespaceManager xmlnsMngr = new XmlNamespaceManager(skyDocument.NameTable);
            // Prefixes d and c must match the ones used in the XPath queries below.
            xmlnsMngr.AddNamespace("d", "DAV:");
            xmlnsMngr.AddNamespace("c", "http://schemas.microsoft.com/clouddocuments");

            XmlNodeList responseNodes = skyDocument.SelectNodes("//d:response", xmlnsMngr);
            for (int i = 1; i < responseNodes.Count; i++) // starting from 1, skip root item
            {
                XmlElement responseElement = responseNodes[i] as XmlElement;

                bool isFolder = String.Compare(responseElement.SelectSingleNode("d:propstat/d:prop/d:isFolder", xmlnsMngr).InnerText, "t", true) == 0;
                SkyDriveItem item;
                if (isFolder)
                {
                    item = new SkyDriveFolder();
                }
                else
                {
                    item = new SkyDriveFile();
                }
                item.Name = responseElement.SelectSingleNode("d:propstat/d:prop/d:displayname", xmlnsMngr).InnerText;
                // The href text is used verbatim as a URL for recursion and DownloadFile, so it
                // must be absolute or WebRequest.Create throws UriFormatException.
                item.DavUrl = responseElement.SelectSingleNode("d:href", xmlnsMngr).InnerText;
                item.ResourceId = responseElement.SelectSingleNode("d:propstat/d:prop/c:resourceId", xmlnsMngr).InnerText;


                if (item is SkyDriveFile)
                {
                    (item as SkyDriveFile).Length = long.Parse(responseElement.SelectSingleNode("d:propstat/d:prop/d:getcontentlength", xmlnsMngr).InnerText);
                    (item as SkyDriveFile).Modified = DateTime.Parse(responseElement.SelectSingleNode("d:propstat/d:prop/d:getlastmodified", xmlnsMngr).InnerText);
                }
                else if (item is SkyDriveFolder)
                {

                    if (infinity)
                    {
                        // recursive read
                        (item as SkyDriveFolder).Content = GetSkyDriveItems(item.DavUrl, infinity);
                    }
                }
                skyDriveItems.Add(item);
            }

            return skyDriveItems;
        }

        /// <summary>
        /// Direct children of the root only; folders come back with empty Content.
        /// </summary>
        public List<SkyDriveItem> GetRootItems()
        {
            return GetSkyDriveItems(this.connectionInfo.WebDAVRootUrl, false);
        }

        /// <summary>
        /// Whole tree from the root, one request per folder.
        /// </summary>
        public List<SkyDriveItem> GetAllItems()
        {
            return GetSkyDriveItems(this.connectionInfo.WebDAVRootUrl, true);
        }

        /// <summary>
        /// A null or empty URL means the root; any other URL is listed one level deep.
        /// </summary>
        public List<SkyDriveItem> GetItems(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return this.GetRootItems();
            }
            else
            {
                return GetSkyDriveItems(url, false);
            }
        }

        /// <summary>
        /// GETs the file with PassportToken and hands back the live response stream; the caller
        /// must dispose it to release the connection. Redirects are not followed, so a 3xx reply's
        /// body is what gets returned.
        /// </summary>
        public Stream DownloadFile(string davUrl)
        {
            Stream stream = null;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(davUrl);
            request.Method = "GET";
            request.KeepAlive = true;
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = userAgent;
            request.ReadWriteTimeout = -1;
            request.Timeout = -1;
            request.Headers[HttpRequestHeader.Authorization] = this.connectionInfo.PassportToken;

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            stream = response.GetResponseStream();

            return stream;
        }
        #endregion
    }
    /// <summary>
    /// Common shape of listing results; IsFolder is set by each subclass constructor.
    /// </summary>
    public abstract class SkyDriveItem
    {
        public string Name { get; set; }
        public string DavUrl { get; set; }
        public bool IsFolder { get; set; }
        public string ResourceId { get; set; }
    }

    public sealed class SkyDriveFile : SkyDriveItem
    {
        public SkyDriveFile()
        {
            this.IsFolder = false;
        }

        public long Length { get; set; }
        public DateTime Modified { get; set; }
    }

    /// <summary>
    /// Content starts empty and is filled only by a recursive listing.
    /// </summary>
    public sealed class SkyDriveFolder : SkyDriveItem
    {
        public SkyDriveFolder()
        {
            this.IsFolder = true;
            this.Content = new List<SkyDriveItem>();
        }
        public List<SkyDriveItem> Content { get; set; }
    }

    /// <summary>
    /// XML shape in the clouddocuments namespace pairing a sharing level with its description text.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class SharingLevelInfo
    {

        public string Description { get; set; }

        public SharingLevel Level { get; set; }
    }

    /// <summary>
    /// XmlInclude lets the serializer accept a SharedLibrary wherever a Library is declared; the
    /// service's DavUrl and DisplayName elements land in WebDavUrl and Name.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlInclude(typeof(SharedLibrary))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class Library
    {

        public AccessLevel AccessLevel { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "DavUrl")]
        public string WebDavUrl { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "DisplayName")]
        public string Name { get; set; }

        public SharingLevelInfo SharingLevelInfo { get; set; }

        public string WebUrl { get; set; }
    }

    /// <summary>
    /// Each derived request supplies the SOAP action name it is sent under.
    /// </summary>
    [System.SerializableAttribute()]
    public abstract class SoapWebRequest
    {
        public abstract string SoapAction { get; }
    }

    [System.SerializableAttribute()]
    public abstract class OperationRequest : SoapWebRequest
    {

        /// <summary>
        /// Every operation request starts with a BaseRequest block holding a fixed client app id,
        /// market "en-US" and service version "v1.0", so a freshly built request serializes with
        /// it.
        /// </summary>
        public OperationRequest()
        {
            this.Info = new ServiceInfo()
            {
                ClientAppId = "Microsoft Office/14.0 (Windows NT 6.1; Microsoft Word 14.0.6123; Pro)",
                Market = "en-US",
                SkyDocsServiceVersion = "v1.0"
            };
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "BaseRequest")]
        public ServiceInfo Info { get; set; }
    }

    /// <summary>
    /// Empty base for SOAP reply types.
    /// </summary>
    [System.SerializableAttribute()]
    public abstract class SoapWebResponse
    {
    }

    /// <summary>
    /// Empty base for operation reply types.
    /// </summary>
    [System.SerializableAttribute()]
    public abstract class OperationResponse : SoapWebResponse
    {
    }

    /// <summary>
    /// Media reference read from XML attributes; FileSize is an int, so a value above 2147483647
    /// makes deserialization fail.
    /// </summary>
    [System.SerializableAttribute()]
    public sealed class MediaContent
    {

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "url")]
        public string Url { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "width")]
        public int Width { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "height")]
        public int Height { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "fileSize")]
        public int FileSize { get; set; }
    }

    /// <summary>
    /// Empty type with no members.
    /// </summary>
    public class XmlWebResponse
    {
    }

}
