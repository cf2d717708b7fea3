/*
 * Reads and changes IIS configuration through Microsoft.Web.Administration. It lists sites and
 * application pools, describes an application directory with its authentication settings, builds a
 * site URL from its bindings, lists applications and virtual directories, removes applications,
 * and switches authentication or WebDAV for a location. Every public method opens its own
 * ServerManager in a using block, so no configuration object is kept between calls, and changes
 * are written only by the CommitChanges call near the end of each changing method. Sites are
 * looked up by comparing their numeric Id, formatted with the invariant culture, against the
 * siteId string. Private helpers map Site, Application and ApplicationPool objects onto the
 * WebSite, WebVirtualDir and AppPool models, and GetSection turns any failure to open a section
 * into null, which callers skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace IISHelper
{
    public sealed class IIS7Manager : IISManager
    {
        /// <summary>
        /// Authentication section names such as anonymousAuthentication are appended to this prefix
        /// to form full section paths; GetAuth strips it again to recover the bare method name.
        /// </summary>
        const string authenticationPrefix = "system.webServer/security/authentication/";
        /// <summary>
        /// Metadata key on a Configuration object; GetAuth splits its value on commas to get the
        /// list of section paths.
        /// </summary>
        const string availableSectionsProp = "availableSections";
        const string anonymousAuth = "anonymousAuthentication";
        const string basicAuth = "basicAuthentication";
        const string digestAuth = "digestAuthentication";
        const string windowsAuth = "windowsAuthentication";
        const string userNameAttr = "userName";
        const string enabledAttr = "enabled";
        /// <summary>
        /// Section path of the built-in WebDAV authoring settings, read and changed by
        /// DisableBuiltWebDAV.
        /// </summary>
        const string webdavPrefix = "system.webServer/webdav/authoring";


        public IIS7Manager(string serverName) : base(serverName) { }

        public IIS7Manager() : this(null) { }

        /// <summary>
        /// Returns one WebSite per entry of the server's Sites collection, in that collection's
        /// order; the catch rethrows with the original stack.
        /// </summary>
        public override List<WebSite> GetWebSites()
        {
            var webSites = new List<WebSite>();


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    foreach (var webSite in server.Sites)
                    {
                        webSites.Add(ParseSiteProps(webSite));
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return webSites;
        }

        /// <summary>
        /// Returns one AppPool per application pool, each mapped by ParsePoolProps.
        /// </summary>
        public override List<AppPool> GetAppPools()
        {
            var appPools = new List<AppPool>();


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    foreach (var appPool in server.ApplicationPools)
                    {
                        appPools.Add(ParsePoolProps(appPool));
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return appPools;
        }



        /// <summary>
        /// Finds the pool by case-insensitive name. Single throws InvalidOperationException when no
        /// pool matches, or when two names differ only in case, and that exception passes out
        /// unchanged.
        /// </summary>
        public override AppPool GetAppPool(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) throw new ArgumentNullException("name");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var appPool = server.ApplicationPools.Where(
                        pool => pool.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Single();

                    return ParsePoolProps(appPool);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }




        /// <summary>
        /// Finds the site whose Id string matches siteId, then the application whose path equals
        /// "/" plus the prepared virtualPath, and describes it with ParseWebDir, extended by
        /// subPath when one is given. Returns null when either the site or the application is not
        /// found.
        /// </summary>
        public override WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath, string subPath)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    virtualPath = "/" + PrepareVirtualPath(virtualPath);

                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));

                    if (site != null)
                    {
                        // Only the first matching application is used, because the loop returns on
                        // its first pass.
                        foreach (var app in site.Applications.Where(
                            a => virtualPath.Equals(a.Path, StringComparison.OrdinalIgnoreCase)))
                        {
                            return ParseWebDir(app, subPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }


            return null;
        }

        /// <summary>
        /// Same lookup with a null subpath, so the result describes the application itself.
        /// </summary>
        public override WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath)
        {
            return GetWebVirtualDir(siteId, virtualPath, null);
        }

        public override string GetSiteUrl(string siteId)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));
                    if (site == null) return null;


                    Microsoft.Web.Administration.Binding binding = null;

                    // Keeps the last matching binding unless one's protocol equals httpProtocol
                    // exactly, which stops the loop there; if none equals it, the last prefix
                    // match is used.
                    foreach (var iter in site.Bindings.Where(b => b.Protocol.StartsWith(httpProtocol, StringComparison.OrdinalIgnoreCase)))
                    {
                        binding = iter;

                        if (binding.Protocol.Equals(httpProtocol, StringComparison.OrdinalIgnoreCase))
                            break; // prefer http over https
                    }


                    var strBuilder = new StringBuilder();

                    if (binding != null)
                    {
                        strBuilder.AppendFormat("{0}://", binding.Protocol);


                        // Without a host header the address part comes from the endpoint: an empty
                        // or "*" binding, or an address equal to emptyIP, falls back to
                        // ServerName; an IPv6 address is put in brackets as URLs require; any
                        // other address is written as is.
                        if (String.IsNullOrEmpty(binding.Host))
                        {
                            if (String.IsNullOrEmpty(binding.BindingInformation) ||
                                binding.BindingInformation.StartsWith("*", StringComparison.OrdinalIgnoreCase) ||
                                binding.EndPoint.Address.ToString() == emptyIP)
                            {
                                strBuilder.Append(ServerName);
                            }
                            else if (binding.EndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                strBuilder.AppendFormat("[{0}]", binding.EndPoint.Address.ToString());
                            }
                            else
                            {
                                strBuilder.Append(binding.EndPoint.Address.ToString());
                            }
                        }
                        else
                        {
                            strBuilder.Append(binding.Host);
                        }


                        // Ports 80 and 443 are left out whatever the protocol, while port 8080 on
                        // host h gives "<protocol>://h:8080/".
                        if (binding.EndPoint.Port != 80 && binding.EndPoint.Port != 443)
                        {
                            strBuilder.AppendFormat(":{0}", binding.EndPoint.Port);
                        }

                        strBuilder.Append('/');
                    }


                    // The builder stays empty only when no binding was chosen, and that case maps
                    // to null.
                    return strBuilder.Length == 0 ? null : strBuilder.ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Lists the site's non-root application paths, then the root application's virtual
        /// directories other than "/", each with leading slashes removed, so "/api" becomes "api".
        /// Any exception ends the scan and returns what was gathered so far, possibly an empty
        /// list.
        /// </summary>
        public override List<string> GetAppsAndVDirs(string siteId)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");


            var directories = new List<string>();
            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));

                    if (site != null)
                    {
                        Microsoft.Web.Administration.Application rootApp = null;

                        foreach (var app in site.Applications)
                        {
                            // The root application is held back so that its virtual directories
                            // are added after all applications.
                            if (app.Path == '/'.ToString())
                                rootApp = app;
                            else
                                directories.Add(app.Path.TrimStart('/'));
                        }


                        if (rootApp != null)
                        {
                            foreach (var vdir in rootApp.VirtualDirectories)
                            {
                                if (vdir.Path != '/'.ToString())
                                    directories.Add(vdir.Path.TrimStart('/'));
                            }
                        }
                    }
                }
            }
            catch { }


            return directories;
        }


        /// <summary>
        /// Removes the application at "/" plus the prepared appPath and commits. When the site or
        /// the application is not found, nothing changes and no error is raised.
        /// </summary>
        public override void RemoveApplication(string siteId, string appPath)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");
            if (String.IsNullOrWhiteSpace(appPath)) throw new ArgumentNullException("appPath");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));

                    if (site != null)
                    {
                        var vPath = "/" + PrepareVirtualPath(appPath);

                        var application = site.Applications.FirstOrDefault(
                            a => a.Path.Equals(vPath, StringComparison.OrdinalIgnoreCase));

                        if (application != null)
                        {
                            site.Applications.Remove(application);

                            server.CommitChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Makes anonymous the only enabled method among anonymous, basic, Windows and digest. The
        /// target location is siteName/virtualPath, or siteName/virtualPath/subPath when subPath is
        /// given.
        /// </summary>
        public override void SetAnonymousAuthentication(string siteId, string virtualPath, string subPath)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");
            if (String.IsNullOrWhiteSpace(virtualPath)) throw new ArgumentNullException("virtualPath");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));


                    // Configuration location paths are keyed by site name, so the name of the site
                    // found by Id starts the path.
                    var strBuilder = new StringBuilder(IISManager.PrepareVirtualPath(site.Name));
                    strBuilder.Append('/').Append(IISManager.PrepareVirtualPath(virtualPath));
                    if (!String.IsNullOrWhiteSpace(subPath))
                    {
                        strBuilder.Append('/').Append(IISManager.PrepareVirtualPath(subPath));
                    }


                    var location = strBuilder.ToString();
                    // All changes go into the server-level applicationHost configuration, scoped
                    // by location path.
                    var cfg = server.GetApplicationHostConfiguration();
                    Microsoft.Web.Administration.ConfigurationSection section;


                    // enable anonymous authentication
                    if ((section = GetSection(cfg, authenticationPrefix + anonymousAuth, location)) != null)
                    {
                        // A section that GetSection could not open comes back null and is skipped,
                        // while the remaining methods are still set.
                        section.SetAttributeValue(enabledAttr, true);
                    }


                    // disable basic authentication
                    if ((section = GetSection(cfg, authenticationPrefix + basicAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    // disable windows authentication
                    if ((section = GetSection(cfg, authenticationPrefix + windowsAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    // disable digest authentication
                    if ((section = GetSection(cfg, authenticationPrefix + digestAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    // One commit writes all four changes together; nothing is persisted before
                    // this call.
                    server.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        //! Disables Built-In WebDAV if enabled
        public override void DisableBuiltWebDAV(string siteId)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));

                    var cfg = server.GetApplicationHostConfiguration();


                    // WebDAV authoring is looked up at the site's own location, its name. The
                    // commit only happens when the enabled attribute is currently true, so an
                    // already disabled site is left untouched.
                    var section = GetSection(cfg, webdavPrefix, site.Name);
                    if (section != null && (bool)section.GetAttributeValue(enabledAttr))
                    {
                        section.SetAttributeValue(enabledAttr, false);
                        server.CommitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Same pattern as SetAnonymousAuthentication, but it enables basic and disables the other
        /// three, for siteName/virtualPath with no subpath.
        /// </summary>
        public override void SetBasicAuth(string siteId, string virtualPath)
        {
            if (String.IsNullOrWhiteSpace(siteId)) throw new ArgumentNullException("siteId");
            if (String.IsNullOrWhiteSpace(virtualPath)) throw new ArgumentNullException("virtualPath");


            try
            {
                using (var server = new Microsoft.Web.Administration.ServerManager())
                {
                    var site = server.Sites.FirstOrDefault(
                        s => s.Id.ToString(CultureInfo.InvariantCulture).Equals(siteId, StringComparison.OrdinalIgnoreCase));


                    var strBuilder = new StringBuilder(IISManager.PrepareVirtualPath(site.Name));
                    strBuilder.Append('/').Append(IISManager.PrepareVirtualPath(virtualPath));


                    var location = strBuilder.ToString();
                    var cfg = server.GetApplicationHostConfiguration();
                    Microsoft.Web.Administration.ConfigurationSection section;


                    // disable anonymous authentication
                    if ((section = GetSection(cfg, authenticationPrefix + anonymousAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    // enable basic authentication
                    if ((section = GetSection(cfg, authenticationPrefix + basicAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, true);
                    }


                    // disable windows authentication
                    if ((section = GetSection(cfg, authenticationPrefix + windowsAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    // disable digest authentication
                    if ((section = GetSection(cfg, authenticationPrefix + digestAuth, location)) != null)
                    {
                        section.SetAttributeValue(enabledAttr, false);
                    }


                    server.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }



        #region Helpers

        /// <summary>
        /// Reads a section at the given location, or at server level when location is null. Any
        /// exception, for example an unknown section name or location, becomes null.
        /// </summary>
        static Microsoft.Web.Administration.ConfigurationSection GetSection(Microsoft.Web.Administration.Configuration cfg, string name, string location)
        {
            try
            {
                if (location == null)
                    return cfg.GetSection(name);
                else
                    return cfg.GetSection(name, location);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a site to a WebSite from its invariant-culture Id string, its name and the physical
        /// path of its root.
        /// </summary>
        WebSite ParseSiteProps(Microsoft.Web.Administration.Site webSite)
        {
            return new WebSite(webSite.Id.ToString(CultureInfo.InvariantCulture), webSite.Name, GetPhysicalPath(webSite));
        }

        /// <summary>
        /// Physical path of the site's root application, or an empty string when there is no
        /// application at "/".
        /// </summary>
        string GetPhysicalPath(Microsoft.Web.Administration.Site site)
        {
            foreach (var app in site.Applications.Where(a => a.Path.Equals('/'.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return GetPhysicalPath(app);
            }
            return String.Empty;
        }

        /// <summary>
        /// Physical path of the application's "/" virtual directory with environment variables
        /// expanded, or an empty string when there is no such directory.
        /// </summary>
        static string GetPhysicalPath(Microsoft.Web.Administration.Application app)
        {
            foreach (var vdir in app.VirtualDirectories.Where(v => v.Path.Equals('/'.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                return Environment.ExpandEnvironmentVariables(vdir.PhysicalPath);
            }
            return String.Empty;
        }

        /// <summary>
        /// Builds the WebVirtualDir for an application, optionally narrowed to a subpath below it.
        /// The name is the application path plus the prepared subpath, the physical path is
        /// extended the same way, and the auth flags and anonymous user come from GetAuth.
        /// </summary>
        WebVirtualDir ParseWebDir(Microsoft.Web.Administration.Application dir, string subPath)
        {
            var def = IISManager.PrepareVirtualPath(subPath);

            var strBuilder = new StringBuilder(dir.Path);
            if (!String.IsNullOrWhiteSpace(def))
            {
                // Avoids a double slash for the root application: "/" with a prepared subpath
                // "img" gives "/img", and "/app" with "img" gives "/app/img".
                if (strBuilder[strBuilder.Length - 1] != '/')
                {
                    strBuilder.Append('/');
                }
                strBuilder.Append(def);
            }
            var wVDir = new WebVirtualDir(strBuilder.ToString());


            var phyPath = GetPhysicalPath(dir);
            if (def != null)
            {
                // Virtual path separators become the platform's directory separators before
                // combining, so "img/icons" under C:\site gives C:\site\img\icons.
                phyPath = Path.Combine(phyPath, def.Replace('/', Path.DirectorySeparatorChar));
            }
            wVDir.PhysicalPath = phyPath;


            try
            {
                string anonymUser = null;
                // Any failure reading authentication leaves Auth at its default and
                // AnonymousUserName null, instead of failing the whole lookup.
                wVDir.Auth = GetAuth(dir.GetWebConfiguration(), def, out anonymUser);
                wVDir.AnonymousUserName = anonymUser;
            }
            catch { }


            return wVDir;
        }

        /// <summary>
        /// Collects the enabled methods as IISAuth flags combined with bitwise OR, and reports the
        /// anonymous user name through anonymUser.
        /// </summary>
        IISAuth GetAuth(Microsoft.Web.Administration.Configuration configuration, string location, out string anonymUser)
        {
            anonymUser = null;
            var auth = IISAuth.None;
            string meth;
            Microsoft.Web.Administration.ConfigurationSection section;


            string[] locs;

            // With no location, the sections are found from the configuration's availableSections
            // list instead of fixed names.
            if (location == null)
            {
                locs = ((string)configuration.GetMetadata(availableSectionsProp)).Split(',');

                foreach (var loc in locs.Where(a => a.StartsWith(authenticationPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    meth = loc.Substring(authenticationPrefix.Length);

                    // The anonymous user name is read whether or not anonymous access is enabled.
                    if (meth.Equals(anonymousAuth))
                    {
                        anonymUser = (string)configuration.GetSection(loc).GetAttributeValue(userNameAttr);
                    }

                    // A section whose method is none of the four known names is still read, but it
                    // adds no flag.
                    if ((bool)configuration.GetSection(loc).GetAttributeValue(enabledAttr))
                    {
                        switch (meth)
                        {
                            case anonymousAuth:
                                auth |= IISAuth.Anonymous;
                                break;
                            case basicAuth:
                                auth |= IISAuth.Basic;
                                break;
                            case digestAuth:
                                auth |= IISAuth.Digest;
                                break;
                            case windowsAuth:
                                auth |= IISAuth.Windows;
                                break;
                        }
                    }
                }
            } 
            else
            {
                // With a location, each of the four sections is opened there. A missing section
                // adds no flag, and anonymUser stays null when the anonymous section is missing.
                section = GetSection(configuration, authenticationPrefix + anonymousAuth, location);
                if (section != null)
                {
                    anonymUser = (string)section.GetAttributeValue(userNameAttr);
                    if ((bool)section.GetAttributeValue(enabledAttr))
                        auth |= IISAuth.Anonymous;
                }

                section = GetSection(configuration, authenticationPrefix + basicAuth, location);
                if (section != null && (bool)section.GetAttributeValue(enabledAttr))
                    auth |= IISAuth.Basic;

                section = GetSection(configuration, authenticationPrefix + windowsAuth, location);
                if (section != null && (bool)section.GetAttributeValue(enabledAttr))
                    auth |= IISAuth.Windows;

                section = GetSection(configuration, authenticationPrefix + digestAuth, location);
                if (section != null && (bool)section.GetAttributeValue(enabledAttr))
                    auth |= IISAuth.Digest;
            }


            return auth;
        }

        /// <summary>
        /// Copies pool settings into an AppPool; the pipeline mode and identity type enums are
        /// passed as their integer values.
        /// </summary>
        static AppPool ParsePoolProps(Microsoft.Web.Administration.ApplicationPool pool)
        {
            var appPool = new AppPool(pool.Name);


            appPool.SetNetVersion(pool.ManagedRuntimeVersion);
            appPool.SetIntegratedMode((int)pool.ManagedPipelineMode);


            appPool.SetIdentity((int)pool.ProcessModel.IdentityType, pool.ProcessModel.UserName);
            appPool.MaxProcesses = pool.ProcessModel.MaxProcesses;


            appPool.LoadUserProfile = pool.ProcessModel.LoadUserProfile;


            return appPool;
        }

        #endregion
    }
}
