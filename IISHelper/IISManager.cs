using System;
using System.Collections.Generic;

namespace IISHelper
{
    /// <summary>
    /// The web sites, application pools and authentication of an IIS server: IIS6Manager through the metabase (ADSI),
    /// IIS7Manager through Microsoft.Web.Administration; IISManagerFactory picks one.
    /// </summary>
    public abstract class IISManager
    {
        /// <summary>
        /// These are used to build and parse site URLs from binding strings of the form
        /// ip:port:hostname.
        /// </summary>
        protected const string httpProtocol = "http";
        protected const string emptyIP = "0.0.0.0";
        protected const char portDelimeter = ':';

        protected IISManager(string serverName)
        {
            // Null or blank means the local machine, so ServerName is never null.
            ServerName = string.IsNullOrWhiteSpace(serverName) ? "localhost" : serverName;
        }

        /// <summary>The server, "localhost" for this machine.</summary>
        public string ServerName { get; private set; }

        public Version IISVersion { get; set; }

        /// <summary>A virtual path without the slashes at its ends ("/app/sub/" → "app/sub"); null stays null.</summary>
        public static string PrepareVirtualPath(string virtualPath)
        {
            // Whitespace is trimmed first, so " /app/ " also gives "app". Backslashes are trimmed
            // at the ends too, but not inside.
            return virtualPath == null ? null : virtualPath.Trim().Trim('/', '\\');
        }

        public abstract List<WebSite> GetWebSites();

        public abstract List<AppPool> GetAppPools();

        public abstract AppPool GetAppPool(string name);

        public abstract WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath, string subPath);

        public abstract WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath);

        public abstract string GetSiteUrl(string siteId);

        public abstract List<string> GetAppsAndVDirs(string siteId);

        public abstract void RemoveApplication(string siteId, string appPath);

        public abstract void SetAnonymousAuthentication(string siteId, string virtualPath, string subPath);

        public abstract void SetBasicAuth(string siteId, string virtualPath);

        public abstract void DisableBuiltWebDAV(string siteId);
    }

    public sealed class WebSite
    {
        public WebSite(string id, string name, string physicalPath)
        {
            Id = id;
            Name = name;
            PhysicalPath = physicalPath;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string PhysicalPath { get; private set; }
    }

    public sealed class AppPool
    {
        /// <summary>
        /// The order matches the identity codes, so a code is its own index.
        /// </summary>
        private static readonly string[] identityTypes = { "LocalSystem", "LocalService", "NetworkService", "SpecificUser", "ApplicationPoolIdentity" };

        public AppPool(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The CLR version of the pool ("v4.0"; empty: no managed code).</summary>
        public string NetVersion { get; private set; }

        public bool IntegratedMode { get; private set; }

        public string IdentityType { get; private set; }

        /// <summary>The account of a pool that runs as a specific user.</summary>
        public string UserName { get; private set; }

        public long MaxProcesses { get; set; }

        public bool LoadUserProfile { get; set; }

        public void SetNetVersion(string version)
        {
            NetVersion = version;
        }

        /// <summary>The pipeline mode: 0 integrated, 1 classic.</summary>
        public void SetIntegratedMode(int mode)
        {
            // Any value other than 0 counts as classic.
            IntegratedMode = mode == 0;
        }

        /// <summary>The identity: 0 LocalSystem, 1 LocalService, 2 NetworkService, 3 a specific user, 4 ApplicationPoolIdentity.</summary>
        public void SetIdentity(int identityType, string userName)
        {
            // Codes outside 0–4 are kept as their number text, e.g. 7 gives "7".
            IdentityType = identityType >= 0 && identityType < identityTypes.Length ? identityTypes[identityType] : identityType.ToString();
            // The user name is kept only for code 3. For any other code it is null even if one is
            // passed.
            UserName = identityType == 3 ? userName : null;
        }
    }
}
