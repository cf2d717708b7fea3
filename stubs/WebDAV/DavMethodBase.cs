// Stand-in for the Sphorium WebDAV framework (not served by any package registry): the base classes of the WebDAV
// methods. Each parses its request (headers and XML body), raises the server's events, then writes the answer
// (status, headers, multistatus or lockdiscovery XML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.Enumerators;
using Sphorium.WebDAV.Server.Framework.Resources;

namespace Sphorium.WebDAV.Server.Framework.BaseClasses
{
    public class DavRefreshEventArgs : EventArgs { }

    public abstract class DavMethodBase
    {
        protected static readonly XNamespace Dav = "DAV:";

        private readonly List<KeyValuePair<DavResourceBase, WebDAVStatusCode>> errorResources =
            new List<KeyValuePair<DavResourceBase, WebDAVStatusCode>>();
        private bool aborted;

        protected delegate void DavProcessEventHandler(object sender, EventArgs e);

        protected delegate void DavRequestEventHandler(object sender, EventArgs e);

        protected event DavProcessEventHandler ProcessDavRequest;

        /// <summary>Raised after the answer is built, before it is sent.</summary>
        protected event DavRequestEventHandler PostProcessDavRequest;

        protected HttpApplication HttpApplication { get; private set; }

        /// <summary>The status of the answer: the aborting code, else the method's success code.</summary>
        protected int HttpResponseCode { get; private set; }

        protected long RequestLength { get; private set; }

        protected DepthType RequestDepth { get; private set; }

        /// <summary>The decoded path of the request URL, without a trailing slash.</summary>
        protected string RelativeRequestPath { get; private set; }

        /// <summary>The parsed XML body, or null when the request has none.</summary>
        internal XDocument RequestXml { get; private set; }

        internal virtual int SuccessCode { get { return 200; } }

        protected void AbortRequest(WebDAVStatusCode statusCode)
        {
            aborted = true;
            HttpResponseCode = (int)statusCode;
        }

        /// <summary>Reports one resource that could not be handled: the answer becomes a 207 multistatus.</summary>
        protected void AddProcessErrorResource(DavResourceBase resource, WebDAVStatusCode statusCode)
        {
            errorResources.Add(new KeyValuePair<DavResourceBase, WebDAVStatusCode>(resource, statusCode));
        }

        internal static string RelativePath(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath : url;
            return HttpUtility.UrlDecode(path).TrimEnd('/');
        }

        internal static string StatusLine(int code)
        {
            return "HTTP/1.1 " + code + " " + HttpWorkerRequest.GetStatusDescription(code);
        }

        /// <summary>Reads the method's own headers and body; answers a status code to refuse the request, else 0.</summary>
        internal virtual int ParseRequest()
        {
            return 0;
        }

        internal virtual void RaiseProcess()
        {
            if (ProcessDavRequest != null)
                ProcessDavRequest(this, EventArgs.Empty);
        }

        /// <summary>Adds the method's headers and body to a successful answer.</summary>
        internal virtual void WriteResponse(HttpResponse response) { }

        internal void Execute(HttpApplication application)
        {
            HttpApplication = application;
            HttpRequest request = application.Request;
            HttpResponse response = application.Response;
            RequestLength = request.ContentLength;
            RelativeRequestPath = RelativePath(request.Url.AbsoluteUri);
            string depth = (request.Headers["Depth"] ?? "infinity").Trim().ToLowerInvariant();
            RequestDepth = depth == "0" ? DepthType.Zero : depth == "1" ? DepthType.One : DepthType.Infinity;

            int refused = 0;
            if (RequestLength > 0 && (this is DavPropFindBase || this is DavPropPatchBase || this is DavLockBase))
            {
                try
                {
                    using (var reader = XmlReader.Create(request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        RequestXml = XDocument.Load(reader);
                }
                catch (XmlException)
                {
                    refused = 400;
                }
            }
            if (refused == 0)
                refused = ParseRequest();
            response.Clear();
            if (refused != 0)
            {
                response.StatusCode = refused;
                return;
            }

            HttpResponseCode = SuccessCode;
            response.StatusCode = HttpResponseCode;
            RaiseProcess();

            XDocument errors = null;
            if (!aborted && errorResources.Count == 1 && RelativePath(errorResources[0].Key.ResourcePath) == RelativeRequestPath)
                AbortRequest(errorResources[0].Value);
            else if (!aborted && errorResources.Count > 0)
            {
                HttpResponseCode = 207;
                errors = new XDocument(new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Dav),
                    errorResources.Select(r => new XElement(Dav + "response",
                        new XElement(Dav + "href", r.Key.ResourcePath), new XElement(Dav + "status", StatusLine((int)r.Value))))));
            }
            if (PostProcessDavRequest != null)
                PostProcessDavRequest(this, EventArgs.Empty);

            try
            {
                response.StatusCode = HttpResponseCode;
            }
            catch (HttpException)
            {
                return; // the server already sent the answer (a file transmitted by GET)
            }
            response.AppendHeader("MS-Author-Via", "DAV");
            if (errors != null)
                WriteXml(response, errors);
            else if (!aborted)
                WriteResponse(response);
        }

        internal static void WriteXml(HttpResponse response, XDocument document)
        {
            response.ContentType = "text/xml";
            response.Charset = "utf-8";
            response.Write(new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + document.ToString(SaveOptions.DisableFormatting));
        }
    }

    public abstract class DavOptionsBase : DavMethodBase
    {
        protected WebDAVHttpMethods SupportedHttpMethods { get; set; }

        internal override void WriteResponse(HttpResponse response)
        {
            var names = Enum.GetValues(typeof(WebDAVHttpMethods)).Cast<WebDAVHttpMethods>()
                .Where(m => (SupportedHttpMethods & m) != 0).Select(m => m.ToString().ToUpperInvariant());
            response.AppendHeader("Allow", string.Join(", ", names));
            response.AppendHeader("DAV", "1, 2");
        }
    }

    public abstract class DavGetBase : DavMethodBase
    {
        /// <summary>The MIME type of the requested file.</summary>
        protected string ContentType { get; private set; }

        internal override int ParseRequest()
        {
            ContentType = MimeType.GetMimeType(Path.GetExtension(RelativeRequestPath));
            return 0;
        }
    }

    public abstract class DavHeadBase : DavMethodBase
    {
        protected DavResourceBase Resource { get; set; }

        internal override void WriteResponse(HttpResponse response)
        {
            if (Resource == null)
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentType = MimeType.GetMimeType(Path.GetExtension(Resource.DisplayName));
            response.AppendHeader("Last-Modified", Resource.LastModified.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture));
            response.AppendHeader("Content-Length", Resource.ContentLength.ToString(CultureInfo.InvariantCulture));
        }
    }

    public abstract class DavPutBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 201; } }
    }

    public abstract class DavDeleteBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 204; } }
    }

    public abstract class DavMKColBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 201; } }
    }

    /// <summary>COPY and MOVE: the Destination and Overwrite headers.</summary>
    public abstract class DavTransferBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 201; } }

        /// <summary>The Destination header as sent.</summary>
        protected string RequestDestination { get; private set; }

        /// <summary>The decoded path of the destination, without a trailing slash.</summary>
        protected string RelativeRequestDestination { get; private set; }

        protected bool OverwriteExistingResource { get; private set; }

        internal override int ParseRequest()
        {
            RequestDestination = HttpApplication.Request.Headers["Destination"];
            if (string.IsNullOrEmpty(RequestDestination) || RequestDepth == DepthType.One)
                return 400;
            RelativeRequestDestination = RelativePath(RequestDestination);
            OverwriteExistingResource = !"F".Equals((HttpApplication.Request.Headers["Overwrite"] ?? "T").Trim(), StringComparison.OrdinalIgnoreCase);
            return 0;
        }
    }

    public abstract class DavCopyBase : DavTransferBase { }

    public abstract class DavMoveBase : DavTransferBase { }

    public abstract class DavLockBase : DavMethodBase
    {
        private bool refresh;

        protected delegate void DavRefreshLockEventHandler(object sender, DavRefreshEventArgs e);

        /// <summary>Raised instead of ProcessDavRequest when the LOCK refreshes a lock (no body, an If header).</summary>
        protected event DavRefreshLockEventHandler RefreshLockDavRequest;

        /// <summary>The lock asked for (a refresh: its token and the new timeout), answered as lockdiscovery.</summary>
        protected DavLockProperty ResponseLock { get; set; }

        /// <summary>Set when the LOCK created the resource: the answer is 201.</summary>
        protected bool IsNewResource { get; set; }

        internal override int ParseRequest()
        {
            if (RequestDepth == DepthType.One)
                return 400;
            ResponseLock = new DavLockProperty { LockTimeout = 3600, LockDepth = RequestDepth };
            string timeout = (HttpApplication.Request.Headers["Timeout"] ?? string.Empty).Split(',')[0].Trim();
            int seconds;
            if (timeout.Equals("Infinite", StringComparison.OrdinalIgnoreCase))
                ResponseLock.LockTimeout = -1;
            else if (timeout.StartsWith("Second-", StringComparison.OrdinalIgnoreCase) && int.TryParse(timeout.Substring(7), out seconds))
                ResponseLock.LockTimeout = seconds;

            if (RequestXml == null)
            {
                Match token = Regex.Match(HttpApplication.Request.Headers["If"] ?? string.Empty, "<opaquelocktoken:([^>]+)>");
                if (!token.Success)
                    return 400;
                refresh = true;
                ResponseLock.LockToken = token.Groups[1].Value;
                return 0;
            }
            XElement info = RequestXml.Root;
            if (info == null || info.Name != Dav + "lockinfo")
                return 400;
            XElement scope = info.Element(Dav + "lockscope");
            ResponseLock.LockScope = scope != null && scope.Element(Dav + "shared") != null ? LockScope.Shared : LockScope.Exclusive;
            XElement owner = info.Element(Dav + "owner");
            if (owner != null)
                ResponseLock.Owner = string.Concat(owner.Nodes());
            return 0;
        }

        internal override void RaiseProcess()
        {
            if (!refresh)
                base.RaiseProcess();
            else if (RefreshLockDavRequest != null)
                RefreshLockDavRequest(this, new DavRefreshEventArgs());
        }

        internal override void WriteResponse(HttpResponse response)
        {
            if (IsNewResource)
                response.StatusCode = 201;
            if (!refresh)
                response.AppendHeader("Lock-Token", "<opaquelocktoken:" + ResponseLock.LockToken + ">");
            WriteXml(response, new XDocument(new XElement(Dav + "prop", new XAttribute(XNamespace.Xmlns + "D", Dav),
                new XElement(Dav + "lockdiscovery", ActiveLock(ResponseLock)))));
        }

        internal static XElement ActiveLock(DavLockProperty lockProperty)
        {
            return new XElement(Dav + "activelock",
                new XElement(Dav + "locktype", new XElement(Dav + "write")),
                new XElement(Dav + "lockscope", new XElement(Dav + lockProperty.LockScope.ToString().ToLowerInvariant())),
                new XElement(Dav + "depth", lockProperty.LockDepth == DepthType.Zero ? "0" : "infinity"),
                lockProperty.Owner == null ? null : XElement.Parse("<D:owner xmlns:D=\"DAV:\">" + lockProperty.Owner + "</D:owner>"),
                new XElement(Dav + "timeout", lockProperty.LockTimeout < 0 ? "Infinite" : "Second-" + lockProperty.LockTimeout),
                new XElement(Dav + "locktoken", new XElement(Dav + "href", "opaquelocktoken:" + lockProperty.LockToken)));
        }
    }

    public abstract class DavUnlockBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 204; } }

        /// <summary>The bare token of the Lock-Token header.</summary>
        protected string LockToken { get; private set; }

        internal override int ParseRequest()
        {
            Match token = Regex.Match(HttpApplication.Request.Headers["Lock-Token"] ?? string.Empty, "<(?:opaquelocktoken:)?([^>]+)>");
            LockToken = token.Groups[1].Value;
            return token.Success ? 0 : 400;
        }
    }

    public abstract class DavPropFindBase : DavMethodBase
    {
        private static readonly string[] LiveProperties = { "displayname", "resourcetype", "creationdate", "getlastmodified",
            "getcontentlength", "getcontenttype", "supportedlock", "lockdiscovery" };

        private XElement requested;
        private bool namesOnly;

        internal override int SuccessCode { get { return 207; } }

        protected List<DavFolder> CollectionResources { get; } = new List<DavFolder>();

        protected List<DavFile> FileResources { get; } = new List<DavFile>();

        internal override int ParseRequest()
        {
            if (RequestXml == null)
                return 0;
            XElement find = RequestXml.Root;
            if (find.Name != Dav + "propfind")
                return 400;
            requested = find.Element(Dav + "prop");
            namesOnly = find.Element(Dav + "propname") != null;
            return 0;
        }

        internal override void WriteResponse(HttpResponse response)
        {
            var resources = CollectionResources.Cast<DavResourceBase>().Concat(FileResources).ToList();
            if (resources.Count == 0)
            {
                response.StatusCode = 404;
                return;
            }
            WriteXml(response, new XDocument(new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Dav),
                resources.Select(Describe))));
        }

        private XElement Describe(DavResourceBase resource)
        {
            bool folder = resource is DavFolder;
            var found = new List<XElement>();
            var missing = new List<XElement>();
            IEnumerable<XName> names = requested != null ? requested.Elements().Select(e => e.Name)
                : LiveProperties.Select(n => Dav + n).Concat(resource.CustomProperties.Select(p => XName.Get(p.Name, p.Namespace ?? string.Empty)));
            foreach (XName name in names)
            {
                XElement value = Property(resource, folder, name);
                if (value == null && requested != null)
                    missing.Add(new XElement(name));
                else if (value == null)
                    continue;
                else
                    found.Add(namesOnly ? new XElement(name) : value);
            }
            string href = resource.ResourcePath + (folder && !resource.ResourcePath.EndsWith("/") ? "/" : string.Empty);
            return new XElement(Dav + "response", new XElement(Dav + "href", href),
                new XElement(Dav + "propstat", new XElement(Dav + "prop", found), new XElement(Dav + "status", StatusLine(200))),
                missing.Count == 0 ? null : new XElement(Dav + "propstat", new XElement(Dav + "prop", missing), new XElement(Dav + "status", StatusLine(404))));
        }

        private static XElement Property(DavResourceBase resource, bool folder, XName name)
        {
            if (name.Namespace != Dav)
            {
                DavProperty custom = resource.CustomProperties.FirstOrDefault(p => p.Name == name.LocalName && (p.Namespace ?? string.Empty) == name.NamespaceName);
                return custom == null ? null : XElement.Parse("<" + custom.Name + " xmlns=\"" + custom.Namespace + "\">" + custom.Value + "</" + custom.Name + ">");
            }
            switch (name.LocalName)
            {
                case "displayname":
                    return new XElement(name, resource.DisplayName);
                case "resourcetype":
                    return new XElement(name, folder ? new XElement(Dav + "collection") : null);
                case "creationdate":
                    return new XElement(name, resource.CreationDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                case "getlastmodified":
                    return new XElement(name, resource.LastModified.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture));
                case "getcontentlength":
                    return folder ? null : new XElement(name, resource.ContentLength);
                case "getcontenttype":
                    return folder ? null : new XElement(name, MimeType.GetMimeType(Path.GetExtension(resource.DisplayName)));
                case "supportedlock":
                    return new XElement(name,
                        resource.SupportsExclusiveLock ? LockEntry("exclusive") : null, resource.SupportsSharedLock ? LockEntry("shared") : null);
                case "lockdiscovery":
                    return new XElement(name, resource.ActiveLocks.Select(DavLockBase.ActiveLock));
            }
            return null;
        }

        private static XElement LockEntry(string scope)
        {
            return new XElement(Dav + "lockentry", new XElement(Dav + "lockscope", new XElement(Dav + scope)),
                new XElement(Dav + "locktype", new XElement(Dav + "write")));
        }
    }

    public abstract class DavPropPatchBase : DavMethodBase
    {
        internal override int SuccessCode { get { return 207; } }

        /// <summary>The resource whose properties were set; null when nothing could be set.</summary>
        protected DavResourceBase PatchedResource { get; set; }

        protected List<DavProperty> RequestModifyProperties { get; } = new List<DavProperty>();

        protected List<DavProperty> RequestDeleteProperties { get; } = new List<DavProperty>();

        internal override int ParseRequest()
        {
            if (RequestXml == null || RequestXml.Root.Name != Dav + "propertyupdate")
                return 400;
            foreach (XElement change in RequestXml.Root.Elements())
            {
                var list = change.Name == Dav + "set" ? RequestModifyProperties : change.Name == Dav + "remove" ? RequestDeleteProperties : null;
                if (list == null)
                    return 400;
                foreach (XElement property in change.Elements(Dav + "prop").Elements())
                    list.Add(new DavProperty(property.Name.LocalName, property.Name.NamespaceName, string.Concat(property.Nodes())));
            }
            return 0;
        }

        internal override void WriteResponse(HttpResponse response)
        {
            var names = RequestModifyProperties.Concat(RequestDeleteProperties).Select(p => new XElement(XName.Get(p.Name, p.Namespace)));
            WriteXml(response, new XDocument(new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Dav),
                new XElement(Dav + "response", new XElement(Dav + "href", HttpApplication.Request.Url.AbsoluteUri),
                    new XElement(Dav + "propstat", new XElement(Dav + "prop", names),
                        new XElement(Dav + "status", StatusLine(PatchedResource != null ? 200 : 403)))))));
        }
    }
}
