// Stand-in for the Sphorium WebDAV framework (not served by any package registry): the enumerations, resources,
// properties and collections that HTTP Commander's WebDAV server (003) calls, with only the members it uses. The
// lock and property classes are XmlSerializer-able, as the server keeps them in the files' alternate data streams.
using System;
using System.Collections.Generic;
using System.Linq;
using Sphorium.WebDAV.Server.Framework.Classes;
using Sphorium.WebDAV.Server.Framework.Collections;

namespace Sphorium.WebDAV.Server.Framework.Enumerators
{
    /// <summary>The WebDAV methods; the names are the HTTP method names (matched ignoring case).</summary>
    [Flags]
    public enum WebDAVHttpMethods
    {
        Options = 1, Get = 2, Head = 4, Put = 8, Delete = 16, Mkcol = 32, Copy = 64, Move = 128,
        Lock = 256, Unlock = 512, Propfind = 1024, Proppatch = 2048
    }

    public enum WebDAVStatusCode
    {
        OK = 200, Created = 201, NoContent = 204, MultiStatus = 207, BadRequest = 400, Forbidden = 403,
        NotFound = 404, MethodNotAllowed = 405, Conflict = 409, PreconditionFailed = 412, UnsupportedMediaType = 415,
        Locked = 423, InternalServerError = 500, NotImplemented = 501, BadGateway = 502
    }

    /// <summary>The Depth header.</summary>
    public enum DepthType { Zero, One, Infinity }

    public enum LockScope { Exclusive, Shared }
}

namespace Sphorium.WebDAV.Server.Framework.Classes
{
    using Sphorium.WebDAV.Server.Framework.Enumerators;

    /// <summary>A dead property: its name, namespace and value as inner XML.</summary>
    [Serializable]
    public class DavProperty
    {
        public DavProperty() { }

        public DavProperty(string name, string nameSpace, string value)
        {
            Name = name;
            Namespace = nameSpace;
            Value = value;
        }

        public string Name { get; set; }

        public string Namespace { get; set; }

        public string Value { get; set; }
    }

    /// <summary>A write lock: its token (the bare GUID), timeout in seconds (negative: infinite), scope and owner.</summary>
    [Serializable]
    public class DavLockProperty
    {
        public string LockToken { get; set; }

        public int LockTimeout { get; set; }

        public LockScope LockScope { get; set; }

        public DepthType LockDepth { get; set; }

        /// <summary>The owner element's inner XML, as the client sent it.</summary>
        public string Owner { get; set; }
    }
}

namespace Sphorium.WebDAV.Server.Framework.Collections
{
    [Serializable]
    public class DavLockPropertyCollection : List<DavLockProperty> { }

    [Serializable]
    public class DavPropertyCollection : List<DavProperty>
    {
        public DavProperty this[string name]
        {
            get { return this.FirstOrDefault(p => p.Name == name); }
        }

        public void Remove(string name)
        {
            RemoveAll(p => p.Name == name);
        }

        public void Copy(DavPropertyCollection properties)
        {
            Clear();
            AddRange(properties);
        }
    }
}

namespace Sphorium.WebDAV.Server.Framework.Resources
{
    /// <summary>A file or folder as a PROPFIND, HEAD or multistatus answer describes it.</summary>
    public abstract class DavResourceBase
    {
        protected DavResourceBase(string displayName, string resourcePath)
        {
            DisplayName = displayName;
            ResourcePath = resourcePath;
            ActiveLocks = new DavLockPropertyCollection();
            CustomProperties = new DavPropertyCollection();
        }

        public string DisplayName { get; private set; }

        /// <summary>The href of the resource, as the server built it.</summary>
        public string ResourcePath { get; private set; }

        public DateTime CreationDate { get; set; }

        public DateTime LastModified { get; set; }

        public long ContentLength { get; set; }

        public bool SupportsExclusiveLock { get; set; }

        public bool SupportsSharedLock { get; set; }

        public DavLockPropertyCollection ActiveLocks { get; private set; }

        public DavPropertyCollection CustomProperties { get; private set; }
    }

    public class DavFile : DavResourceBase
    {
        public DavFile(string displayName, string resourcePath) : base(displayName, resourcePath) { }
    }

    public class DavFolder : DavResourceBase
    {
        public DavFolder(string displayName, string resourcePath) : base(displayName, resourcePath) { }
    }
}

// Namespaces of the framework that the server imports without calling any of their types.
namespace Sphorium.WebDAV.Server.Framework.Utilities { internal static class NamespaceMarker { } }
namespace Sphorium.WebDAV.Server.Framework.Adapters { internal static class NamespaceMarker { } }
namespace Sphorium.WebDAV.Server.Logic { internal static class NamespaceMarker { } }
namespace Sphorium.HttpCommander.WebDAV { internal static class NamespaceMarker { } }
