// Stand-in for the Google Data (GData) .NET client library of the Google Documents List API v3 (not served by any
// package registry): the members HTTP Commander calls, speaking the API's Atom protocol over HTTP with AuthSub
// tokens. The hosts come from the appSettings GoogleDocsServiceUrl (https://docs.google.com) and GoogleAccountsUrl
// (https://www.google.com/accounts), so that a run can point them at a stand-in service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Google.GData.Client
{
    internal static class GDataHosts
    {
        public static string Docs
        {
            get { return (ConfigurationManager.AppSettings["GoogleDocsServiceUrl"] ?? "https://docs.google.com").TrimEnd('/'); }
        }

        public static string Accounts
        {
            get { return (ConfigurationManager.AppSettings["GoogleAccountsUrl"] ?? "https://www.google.com/accounts").TrimEnd('/'); }
        }

        public static HttpWebRequest CreateRequest(string method, Uri uri, string token, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = timeout;
            request.Headers["GData-Version"] = "3.0";
            if (!string.IsNullOrEmpty(token))
                request.Headers[HttpRequestHeader.Authorization] = "AuthSub token=\"" + token + "\"";
            return request;
        }

        public static Stream GetResponseStream(HttpWebRequest request)
        {
            try
            {
                return request.GetResponse().GetResponseStream();
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw;
                using (var reader = new StreamReader(response.GetResponseStream()))
                    throw new GDataRequestException(string.Format("Execution of request failed: {0} {1}", (int)response.StatusCode, reader.ReadToEnd()), ex);
            }
        }
    }

    public class GDataRequestException : Exception
    {
        public GDataRequestException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Settings of a request of the high-level API: the application and the AuthSub token.</summary>
    public class RequestSettings
    {
        public RequestSettings(string applicationName, string authSubToken)
        {
            ApplicationName = applicationName;
            Token = authSubToken;
            Timeout = 100000;
        }

        public string ApplicationName { get; private set; }
        public string Token { get; private set; }
        /// <summary>
        /// UseSSL is not read anywhere in this stub, so the request scheme is the one in the
        /// configured host. In the GData library, UseSSL makes requests go over https.
        /// </summary>
        public bool UseSSL { get; set; }
        public int Timeout { get; set; }
    }

    /// <summary>Makes the requests of a service authorized by an AuthSub token.</summary>
    public class GAuthSubRequestFactory
    {
        public GAuthSubRequestFactory(string service, string applicationName)
        {
            ApplicationName = applicationName;
            Timeout = 100000;
        }

        public string ApplicationName { get; private set; }
        public string Token { get; set; }
        public bool UseSSL { get; set; }
        public int Timeout { get; set; }
    }

    public static class AuthSubUtil
    {
        /// <summary>Exchanges a one-time token for a session token (answer "Token=...").</summary>
        public static string exchangeForSessionToken(string onetimeUseToken, AsymmetricAlgorithm key)
        {
            var request = GDataHosts.CreateRequest("GET", new Uri(GDataHosts.Accounts + "/AuthSubSessionToken"), onetimeUseToken, 100000);
            using (var reader = new StreamReader(GDataHosts.GetResponseStream(request)))
            {
                foreach (string line in reader.ReadToEnd().Split('\n'))
                    if (line.StartsWith("Token=", StringComparison.Ordinal))
                        return line.Substring(6).Trim();
            }
            throw new GDataRequestException("No session token in the answer.", null);
        }

        public static void revokeToken(string token, AsymmetricAlgorithm key)
        {
            var request = GDataHosts.CreateRequest("GET", new Uri(GDataHosts.Accounts + "/AuthSubRevokeToken"), token, 100000);
            GDataHosts.GetResponseStream(request).Close();
        }
    }

    /// <summary>A link of an Atom entry.</summary>
    public class AtomLink
    {
        public string Rel { get; set; }
        public string HRef { get; set; }
        public string Title { get; set; }
    }
}

namespace Google.GData.Documents
{
    using Google.GData.Client;

    /// <summary>An entry of the documents feed.</summary>
    public class DocumentEntry
    {
        internal static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        internal static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        internal const string ParentRel = "http://schemas.google.com/docs/2007#parent";
        internal const string KindScheme = "http://schemas.google.com/g/2005#kind";

        public DocumentEntry(XElement entry)
        {
            Title = (string)entry.Element(Atom + "title");
            ResourceId = (string)entry.Element(Gd + "resourceId");
            var content = entry.Element(Atom + "content");
            ContentSrc = content != null ? (string)content.Attribute("src") : null;
            var kind = entry.Elements(Atom + "category").FirstOrDefault(c => (string)c.Attribute("scheme") == KindScheme);
            Kind = kind != null ? (string)kind.Attribute("label") : null;
            ParentFolders = entry.Elements(Atom + "link").Where(l => (string)l.Attribute("rel") == ParentRel)
                .Select(l => new AtomLink { Rel = ParentRel, HRef = (string)l.Attribute("href"), Title = (string)l.Attribute("title") }).ToList();
        }

        public string Title { get; private set; }
        public string ResourceId { get; private set; }
        public string ContentSrc { get; private set; }
        /// <summary>The label of the kind category: document, spreadsheet, presentation, drawing, pdf, file, folder.</summary>
        public string Kind { get; private set; }
        public List<AtomLink> ParentFolders { get; private set; }
    }

    public class DocumentsService
    {
        public DocumentsService(string applicationName)
        {
        }

        public GAuthSubRequestFactory RequestFactory { get; set; }

        public Stream Query(Uri uri)
        {
            return GDataHosts.GetResponseStream(GDataHosts.CreateRequest("GET", uri, RequestFactory.Token, RequestFactory.Timeout));
        }

        /// <summary>Uploads a file to the documents feed, converted to a Google document when convert is true.</summary>
        public DocumentEntry UploadFile(string fileName, string documentName, string contentType, bool convert)
        {
            var uri = new Uri(GDataHosts.Docs + "/feeds/default/private/full?convert=" + (convert ? "true" : "false"));
            var request = GDataHosts.CreateRequest("POST", uri, RequestFactory.Token, RequestFactory.Timeout);
            request.ContentType = contentType;
            request.Headers["Slug"] = Uri.EscapeDataString(documentName ?? Path.GetFileName(fileName));
            using (var file = File.OpenRead(fileName))
            {
                request.ContentLength = file.Length;
                using (var body = request.GetRequestStream())
                    file.CopyTo(body);
            }
            using (var response = GDataHosts.GetResponseStream(request))
                return new DocumentEntry(XElement.Load(response));
        }
    }
}

namespace Google.Documents
{
    using Google.GData.Client;
    using Google.GData.Documents;

    public class Feed<T>
    {
        public Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; private set; }
    }

    public class Document
    {
        public enum DocumentType { Unknown, Document, Spreadsheet, Presentation, Drawing, PDF, Folder }

        public Document(DocumentEntry entry)
        {
            DocumentEntry = entry;
        }

        public DocumentEntry DocumentEntry { get; private set; }
        public string ResourceId { get { return DocumentEntry.ResourceId; } }
        public string Title { get { return DocumentEntry.Title; } }

        public DocumentType Type
        {
            get
            {
                DocumentType type;
                return Enum.TryParse(DocumentEntry.Kind, true, out type) ? type : DocumentType.Unknown;
            }
        }
    }

    public class DocumentsRequest
    {
        private readonly RequestSettings settings;

        public DocumentsRequest(RequestSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>All documents and folders of the user.</summary>
        public Feed<Document> GetEverything()
        {
            var uri = new Uri(GDataHosts.Docs + "/feeds/default/private/full?showfolders=true");
            using (var stream = GDataHosts.GetResponseStream(GDataHosts.CreateRequest("GET", uri, settings.Token, settings.Timeout)))
            {
                var feed = XElement.Load(stream);
                return new Feed<Document>(feed.Elements(DocumentEntry.Atom + "entry").Select(e => new Document(new DocumentEntry(e))).ToList());
            }
        }

        /// <summary>The content of a document, exported to the format (an extension) where one is given.</summary>
        public Stream Download(Document document, string exportFormat)
        {
            string src = document.DocumentEntry.ContentSrc;
            if (!string.IsNullOrEmpty(exportFormat))
                src += (src.Contains("?") ? "&" : "?") + "exportFormat=" + Uri.EscapeDataString(exportFormat);
            return GDataHosts.GetResponseStream(GDataHosts.CreateRequest("GET", new Uri(src), settings.Token, settings.Timeout));
        }
    }
}
