/*
 * Defines the anonymous link records for downloads, legacy uploads and public folders, with the
 * XML attribute and element names they serialize to. The base constructor stamps the UTC creation
 * time and sets expiration LifeTime seconds later. It takes the permission from its argument or
 * looks one up for the path, and records the current user as owner. Staleness depends on expiry,
 * and DownloadLink also counts remaining downloads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace HttpCommander
{
    public enum AnonymousLinkTypes { Download, Upload, PublicFolder }

    public abstract class AnonymousLink
    {
        /// <summary>
        /// Default lifetime in seconds; 900 puts expiration 15 minutes after creation.
        /// </summary>
        public const int LifeTime = 900;

        /// <summary>
        /// Passes an empty path and key, which skips the permission lookup; times and Owner are
        /// still set, and any later property assignment replaces them.
        /// </summary>
        protected AnonymousLink() : this("", "") { }

        protected AnonymousLink(string path, string keyHash)
            : this(path, keyHash, null)
        {
        }

        protected AnonymousLink(string path, string keyHash, Permission permission)
        {
            Path = path;

            CreationDateTime = DateTime.UtcNow;
            ExpirationDateTime = CreationDateTime.AddSeconds(AnonymousLink.LifeTime);

            // An explicit permission wins. Only with a non-empty path and no permission is the
            // current one looked up, with trailing backslashes removed, e.g. C:\Share\ becomes
            // C:\Share.
            if (!String.IsNullOrEmpty(path) && permission == null)
            {
                UserPermission = Utils.GetCurrentPermission(path.TrimEnd('\\'));
            }

            // Only assigns when a permission was passed, so a lookup that returned null leaves
            // UserPermission null.
            if (UserPermission == null && permission != null)
            {
                UserPermission = permission;
            }

            Key = keyHash;
            Password = null;
            Owner = AccountUtils.CurrentUserName;

            try
            {
                // For a public folder whose owner may be impersonated, the request's AUTH_PASSWORD
                // server variable is stored in OwnerPassword after Cryptor.ProtectString. Any
                // exception here is logged and construction continues.
                if (Utils.AllowImpersonateOwnerWhenViewingPublicFolder(this) && this is PublicFolder
                    && System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null
                    && System.Web.HttpContext.Current.Request.ServerVariables != null)
                {
                    var password = System.Web.HttpContext.Current.Request.ServerVariables["AUTH_PASSWORD"];
                    if (password != null)
                    {
                        (this as PublicFolder).OwnerPassword = Cryptor.ProtectString(password);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Add(ex);
            }
        }

        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }

        [XmlAttribute(AttributeName = "creation")]
        public DateTime CreationDateTime { get; set; }

        [XmlAttribute(AttributeName = "expiration")]
        public DateTime ExpirationDateTime { get; set; }

        [XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [XmlAttribute(AttributeName = "pass")]
        public string Password { get; set; }

        [XmlElement("Perms", Form = XmlSchemaForm.Unqualified)]
        public Permission UserPermission { get; set; }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string NoteForUsers { get; set; }

        /// <summary>
        /// Serialized as repeated MultiKeys elements, one per key, with no wrapper element.
        /// </summary>
        [XmlElement("MultiKeys", Form = XmlSchemaForm.Unqualified)]
        public List<string> Keys { get; set; }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string Owner { get; set; }
        
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public AnonymServices CreatedFor { get; set; }

        public abstract AnonymousLinkTypes LinkType { get; }

        public virtual bool IsStale()
        {
            return IsStale(DateTime.UtcNow);
        }

        /// <summary>
        /// A link is stale only once now is past ExpirationDateTime; at exactly that instant it is
        /// still valid. The constructor stores UTC times, so now should be UTC too.
        /// </summary>
        public virtual bool IsStale(DateTime now)
        {
            return ExpirationDateTime < now;
        }
    }

    public class DownloadLink : AnonymousLink
    {
        public DownloadLink() { }
        /// <summary>
        /// DownloadCntLeft of -1 means no limit: Downloaded never lowers it, and the count part of
        /// IsStale fires only at zero.
        /// </summary>
        public DownloadLink(string path, string keyHash) : base(path, keyHash) { DownloadCntLeft = -1; }
        public DownloadLink(string path, string keyHash, Permission permission) : base(path, keyHash, permission) { DownloadCntLeft = -1; }

        [XmlAttribute("dl", DataType = "int")]
        public int DownloadCntLeft { get; set; }

        public override AnonymousLinkTypes LinkType { get { return AnonymousLinkTypes.Download; } }

        [XmlAttribute("view", DataType = "boolean")]
        public bool CanBeViewedInBrowser { get; set; }

        /// <summary>
        /// Counts down only positive values; e.g. 2 becomes 1 and then 0, after which IsStale
        /// returns true.
        /// </summary>
        public void Downloaded()
        {
            if (DownloadCntLeft > 0) DownloadCntLeft--;
        }

        public override bool IsStale()
        {
            return IsStale(DateTime.UtcNow);
        }

        public override bool IsStale(DateTime now)
        {
            // Stale when expired or when no downloads are left.
            return base.IsStale(now) || DownloadCntLeft == 0;
        }
    }

    [Obsolete]
    public sealed class UploadLink : AnonymousLink
    {
        public UploadLink() { }
        public UploadLink(string path, string keyHash) : base(path, keyHash) { }
        public override AnonymousLinkTypes LinkType { get { return AnonymousLinkTypes.Upload; } }
    }

    public sealed class PublicFolder : AnonymousLink
    {
        /// <summary>
        /// Default mask used when no acl is passed; the acl attribute replaces it when read from
        /// XML.
        /// </summary>
        private AnonymousPermission acl = AnonymousPermission.ViewContent | AnonymousPermission.Download | AnonymousPermission.Upload;

        public PublicFolder() { }
        public PublicFolder(string path, string keyHash) : base(path, keyHash) { }
        public PublicFolder(string path, string keyHash, AnonymousPermission acl) : this(path, keyHash, acl, null) { }
        public PublicFolder(string path, string keyHash, AnonymousPermission acl, Permission permission) : base(path, keyHash, permission) { this.acl = acl; }

        public override AnonymousLinkTypes LinkType { get { return AnonymousLinkTypes.PublicFolder; } }

        [XmlAttribute("acl")]
        public AnonymousPermission ACL { get { return acl; } set { acl = value; } }

        [XmlAttribute("ow.up")]
        public bool AllowOverwriteOnUpload { get; set; }

        [XmlAttribute("mails")]
        public string Emails { get; set; }

        /// <summary>
        /// Holds the owner password in the protected form set by the base constructor.
        /// </summary>
        [XmlAttribute("ow.pass")]
        public string OwnerPassword { get; set; }
    }
}
