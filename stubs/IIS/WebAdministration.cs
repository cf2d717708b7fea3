// Stand-in for Microsoft.Web.Administration (the IIS 7+ configuration API; IIS is a host program and the library is not
// served): a plain in-memory server with the members IIS7Manager calls. Sites, their applications, virtual directories
// and bindings, application pools and the authentication sections of each location live as long as the process; every
// ServerManager sees the same server, CommitChanges keeps what was changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode { Integrated = 0, Classic = 1 }

    public enum ProcessModelIdentityType { LocalSystem = 0, LocalService = 1, NetworkService = 2, SpecificUser = 3, ApplicationPoolIdentity = 4 }

    public sealed class ServerManager : IDisposable
    {
        private static readonly SiteCollection sites = new SiteCollection();
        private static readonly ApplicationPoolCollection pools = new ApplicationPoolCollection();
        private static readonly Configuration host = new Configuration(string.Empty);

        public SiteCollection Sites { get { return sites; } }

        public ApplicationPoolCollection ApplicationPools { get { return pools; } }

        public Configuration GetApplicationHostConfiguration()
        {
            return host;
        }

        /// <summary>
        /// Empty: each change is already in the shared static state when it is made. It is seen at
        /// once by other ServerManager instances and kept without any commit. The real
        /// ServerManager writes changes to the configuration files only on CommitChanges.
        /// </summary>
        public void CommitChanges() { }

        public void Dispose() { }
    }

    public sealed class SiteCollection : List<Site>
    {
        /// <summary>A site with its root application and virtual directory, bound to http on every address at the port.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            var site = new Site { Id = Count == 0 ? 1 : this.Max(s => s.Id) + 1, Name = name };
            site.Applications.Add("/", physicalPath);
            site.Bindings.Add(new Binding { Protocol = "http", BindingInformation = "*:" + port + ":", EndPoint = new IPEndPoint(IPAddress.Any, port) });
            Add(site);
            return site;
        }
    }

    public sealed class Site
    {
        public Site()
        {
            Applications = new ApplicationCollection(this);
        }

        public long Id { get; set; }

        public string Name { get; set; }

        public ApplicationCollection Applications { get; private set; }

        public List<Binding> Bindings { get; } = new List<Binding>();
    }

    public sealed class Binding
    {
        public string Protocol { get; set; }

        /// <summary>address:port:host, as in applicationHost.config.</summary>
        public string BindingInformation { get; set; }

        /// <summary>
        /// Host is a plain property here, not read from BindingInformation, so SiteCollection.Add
        /// leaves it null. In Microsoft.Web.Administration, it is the host part of
        /// BindingInformation.
        /// </summary>
        public string Host { get; set; }

        public IPEndPoint EndPoint { get; set; }
    }

    public sealed class ApplicationCollection : List<Application>
    {
        private readonly Site site;

        internal ApplicationCollection(Site site)
        {
            this.site = site;
        }

        public Application Add(string path, string physicalPath)
        {
            var application = new Application(new Configuration((site.Name + path).TrimEnd('/'))) { Path = path };
            application.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            Add(application);
            return application;
        }
    }

    public sealed class Application
    {
        private readonly Configuration web;

        internal Application(Configuration web)
        {
            this.web = web;
        }

        public string Path { get; set; }

        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();

        public Configuration GetWebConfiguration()
        {
            return web;
        }
    }

    public sealed class VirtualDirectory
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }

    public sealed class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }

    public sealed class ApplicationPool
    {
        public string Name { get; set; }

        public string ManagedRuntimeVersion { get; set; } = "v4.0";

        public ManagedPipelineMode ManagedPipelineMode { get; set; }

        public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();
    }

    public sealed class ApplicationPoolProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;

        public string UserName { get; set; }

        public long MaxProcesses { get; set; } = 1;

        public bool LoadUserProfile { get; set; }
    }

    /// <summary>
    /// The configuration of the server (applicationHost) or of an application (its location "Site/app" and below): the
    /// sections of every location, the authentication and WebDAV ones with IIS's defaults.
    /// </summary>
    public sealed class Configuration
    {
        private static readonly Dictionary<string, ConfigurationSection> sections = new Dictionary<string, ConfigurationSection>(StringComparer.OrdinalIgnoreCase);
        private readonly string location;

        internal Configuration(string location)
        {
            this.location = location;
        }

        private static readonly Dictionary<string, Dictionary<string, object>> defaults = new Dictionary<string, Dictionary<string, object>>
        {
            { "system.webServer/security/authentication/anonymousAuthentication", new Dictionary<string, object> { { "enabled", true }, { "userName", "IUSR" } } },
            { "system.webServer/security/authentication/basicAuthentication", new Dictionary<string, object> { { "enabled", false } } },
            { "system.webServer/security/authentication/digestAuthentication", new Dictionary<string, object> { { "enabled", false } } },
            { "system.webServer/security/authentication/windowsAuthentication", new Dictionary<string, object> { { "enabled", false } } },
            { "system.webServer/webdav/authoring", new Dictionary<string, object> { { "enabled", false } } }
        };

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, string.Empty);
        }

        /// <summary>The section at a location below this configuration's; a location without its own values has the defaults.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            Dictionary<string, object> values;
            if (!defaults.TryGetValue(sectionPath, out values))
                throw new ArgumentException("The configuration section " + sectionPath + " is not declared.");
            ConfigurationSection section;
            // As IIS, "Site/" and "Site" are one location.
            string key = sectionPath + "|" + string.Join("/", new[] { location, locationPath }.Select(p => (p ?? string.Empty).Trim('/')).Where(p => p.Length > 0));
            if (!sections.TryGetValue(key, out section))
                sections[key] = section = new ConfigurationSection(values);
            return section;
        }

        /// <summary>"availableSections": the names of the declared sections, comma separated.</summary>
        public object GetMetadata(string metadataType)
        {
            return metadataType == "availableSections" ? string.Join(",", defaults.Keys) : null;
        }
    }

    public sealed class ConfigurationSection
    {
        private readonly Dictionary<string, object> attributes;

        internal ConfigurationSection(Dictionary<string, object> defaults)
        {
            attributes = new Dictionary<string, object>(defaults, StringComparer.OrdinalIgnoreCase);
        }

        public object GetAttributeValue(string attributeName)
        {
            object value;
            if (!attributes.TryGetValue(attributeName, out value))
                throw new ArgumentException("The attribute " + attributeName + " does not exist.");
            return value;
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            GetAttributeValue(attributeName);
            attributes[attributeName] = value;
        }
    }
}
