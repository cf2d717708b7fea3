using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace HttpCommander
{
    /// <summary>
    /// The OneDrive (SkyDrive) account that SkyDriveWebClient signed in to with the old API: the CID of its library,
    /// the WLID and Passport tokens, and the URLs built from them (the WebDAV root from the setting
    /// Office.SkyDriveWebDAVRootUrl, uploads to storage.live.com).
    /// </summary>
    public class SkyDriveUserConnectionInfo
    {
        /// <summary>
        /// CID and e-mail are fixed at construction; the Wlid and Passport token are set afterwards
        /// and stay null until then.
        /// </summary>
        public SkyDriveUserConnectionInfo(string eMail, string cid)
        {
            EMail = eMail;
            Cid = cid;
        }

        public string EMail { get; private set; }

        public string Cid { get; private set; }

        public string Wlid { get; set; }

        public string PassportToken { get; set; }

        public string RootUrl
        {
            get { return "https://docs.live.net/" + Cid + "/"; }
        }

        public string WebDAVRootUrl
        {
            // Built on each read, so it follows the current SkyDriveHandler.WebDavBaseUrl.
            get { return SkyDriveHandler.WebDavBaseUrl + Cid + "/"; }
        }

        /// <summary>The URL that takes new items of a folder (the library's root when the resource id is empty).</summary>
        public string GetFolderUrl(string resourceId)
        {
            // A null or empty id targets the root, e.g. Cid "abc" gives ".../items/abc!root"; any
            // other id is appended as is, without escaping.
            return "https://storage.live.com/items/" + (string.IsNullOrEmpty(resourceId) ? Cid + "!root" : resourceId);
        }
    }

    /// <summary>A part of a multipart HTTP request: its headers and its content, as bytes or as a stream.</summary>
    public class HttpWebMessagePart
    {
        public string MimeVersion { get; set; }

        public string ContentDisposition { get; set; }

        public string ContentType { get; set; }

        public Stream ContentStream { get; set; }

        public byte[] Content { get; set; }
    }

    /// <summary>A StringWriter that declares UTF-8 (XmlWriter writes its encoding into the XML declaration).</summary>
    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// InvariantCulture keeps numbers and dates written through this writer independent of the
        /// server's culture.
        /// </summary>
        public Utf8StringWriter(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture) { }

        public override Encoding Encoding
        {
            // StringWriter reports UTF-16 by default, so XmlWriter would declare utf-16; the text
            // in the builder is still a .NET string.
            get { return Encoding.UTF8; }
        }
    }

    [Serializable]
    [XmlType(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class ServiceInfo
    {
        public string ClientAppId { get; set; }

        public string Market { get; set; }

        public string SkyDocsServiceVersion { get; set; }
    }

    [Serializable]
    [XmlRoot(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class GetWebAccountInfoRequest : OperationRequest
    {
        public override string SoapAction
        {
            get { return "GetWebAccountInfo"; }
        }
    }

    [Serializable]
    [XmlRoot(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class GetWebAccountInfoResponse : OperationResponse
    {
        /// <summary>The URL of the user's library; it holds the CID.</summary>
        public string NewLibraryUrl { get; set; }
    }

    /// <summary>
    /// Adds no members; it only gives the type its name in the clouddocuments namespace.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://schemas.microsoft.com/clouddocuments")]
    public class SharedLibrary : Library
    {
    }

    /// <summary>The Atom entry that creates an item in a folder of the old API.</summary>
    [Serializable]
    [XmlRoot("entry", Namespace = "http://www.w3.org/2005/Atom")]
    public class CreateSubFolderItemRequest : XmlWebRequest
    {
        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("type", Namespace = "http://api.live.com/schemas")]
        public string Type { get; set; }

        /// <summary>
        /// XmlSerializer writes this as "true" or "false".
        /// </summary>
        [XmlElement("resolveNameConflict", Namespace = "http://api.live.com/schemas")]
        public bool ResolveNameConflict { get; set; }
    }

    /// <summary>The Atom entry of an item that the old API created.</summary>
    [Serializable]
    [XmlRoot("entry", Namespace = "http://www.w3.org/2005/Atom")]
    public class FolderItemResponse : XmlWebResponse
    {
        [XmlElement("title")]
        public string Title { get; set; }
    }
}
