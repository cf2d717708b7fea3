/*
 * Reads and changes IIS settings through ADSI directory entries under the W3SVC node of the chosen
 * server, carrying out the IISManager operations against the metabase. Sites come from the W3SVC
 * children whose schema class is the web server class, and pools come from its AppPools child.
 * Virtual directories are reached through GetVDEntry, which joins the site id, "/ROOT", the
 * virtual path and an optional sub-path. Read methods turn entries into WebSite, AppPool and
 * WebVirtualDir objects through the Parse helpers. Write methods set properties and then call
 * CommitChanges, which must follow or ADSI keeps the change only in its cache.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace IISHelper
{
    public sealed class IIS6Manager : IISManager
    {
        /// <summary>
        /// ADSI path of the W3SVC node for the server name given to the constructor. Every site,
        /// directory and restriction path is built under it.
        /// </summary>
        private string iisEntry;
        /// <summary>
        /// The AppPools child of that node. A single pool is reached by appending "/" and the pool
        /// name.
        /// </summary>
        private string iisPoolsEntry;

        private const string iisEntryTemplate = "IIS://{0}/W3SVC";

        private const string serverBindingsProp = "ServerBindings";
        private const string bindingsProp = "Bindings";
        private const string secureBindingsProp = "SecureBindings";
        private const string serverCommentProp = "ServerComment";

        /// <summary>
        /// Schema class names, compared case-insensitively with SchemaClassName to tell sites,
        /// plain directories and virtual directories apart. The IIsWebDirectory class is the one
        /// given to directories created by FindAndCreateIfNotExists.
        /// </summary>
        private const string iisWebServerProp = "iiswebserver";
        private const string iisWebDirectoryProp = "iiswebdirectory";
        private const string iisWebVirtualDirProp = "iiswebvirtualdir";
        private const string iisWebDirSchemaClassName = "IIsWebDirectory";

        private const string webSvcExtRestrictionList = "WebSvcExtRestrictionList";

        private const string appRootProp = "AppRoot";
        private const string root = "/ROOT";
        private const string path = "Path";

        private const string runtimeVersionProp = "ManagedRuntimeVersion";
        private const string pipelineModeProp = "ManagedPipelineMode";
        private const string identityTypeProp = "AppPoolIdentityType";
        private const string wamUserNameProp = "WAMUserName";
        private const string maxProcessesProp = "MaxProcesses";
        private const string authFlagsProp = "AuthFlags";
        private const string anonymousUserNameProp = "AnonymousUserName";
        private const string enable32BitAppOnWin64Prop = "Enable32BitAppOnWin64";
        private const string scriptMapsProp = "ScriptMaps";

        /// <summary>
        /// Prefix used to find an existing wildcard script map for the same ISAPI path, whatever
        /// its trailing fields are.
        /// </summary>
        private const string wildcardStartTemplate = "*,{0}";
        /// <summary>
        /// Full wildcard entry that is written, e.g. path C:\isapi.dll gives
        /// "*,C:\isapi.dll,0,All".
        /// </summary>
        private const string wildcardTemplate = "*,{0},0,All";

        private const string httpextDllEntry = "httpext.dll";
        private const string webdavDllEntry = "webdav.dll";
        /// <summary>
        /// Leading two characters of a restriction list entry. DisableBuiltWebDAV swaps the first
        /// for the second, using Substring(2) to drop exactly these two characters.
        /// </summary>
        private const string enabledValue = "1,";
        private const string disabledValue = "0,";

        public IIS6Manager(string serverName)
            : base(serverName)
        {
            iisEntry = string.Format(CultureInfo.InvariantCulture, iisEntryTemplate, ServerName);
            iisPoolsEntry = iisEntry + "/AppPools";
        }
        /// <summary>
        /// Passes a null server name, the same key the factory uses for the local machine.
        /// </summary>
        public IIS6Manager()
            : this(null)
        {
        }

        /// <summary>
        /// Only children whose schema class matches the web server class are parsed, so other nodes
        /// under W3SVC are skipped.
        /// </summary>
        public override List<WebSite> GetWebSites()
        {
            List<WebSite> list = new List<WebSite>();
            try
            {
                using (DirectoryEntry site = new DirectoryEntry(iisEntry))
                    foreach (DirectoryEntry child in site.Children)
                        if (child.SchemaClassName.Equals(iisWebServerProp, StringComparison.OrdinalIgnoreCase))
                            list.Add(ParseSiteProps(child));
            }
            catch (Exception)
            {
                // The catch only rethrows, so errors reach the caller unchanged; the same holds
                // for the other catch-and-throw blocks below.
                throw;
            }
            return list;
        }

        /// <summary>
        /// Every child of AppPools is parsed, with no schema class filter.
        /// </summary>
        public override List<AppPool> GetAppPools()
        {
            List<AppPool> list = new List<AppPool>();
            try
                {
                using (DirectoryEntry forPools = new DirectoryEntry(iisPoolsEntry))
                    foreach (DirectoryEntry entry in forPools.Children)
                        list.Add(ParsePoolProps(entry));
                }
            catch (Exception)
            {
                throw;
            }

            return list;
        }

        /// <summary>
        /// The pool name is appended to the path unchecked, so a missing pool is not caught here;
        /// it surfaces as an exception once ParsePoolProps reads the entry.
        /// </summary>
        public override AppPool GetAppPool(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException("name");

            try
            {
                using (DirectoryEntry de = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", iisPoolsEntry, name)))
                    return ParsePoolProps(de);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Only siteId is required. The virtual and sub paths go to GetVDEntry, where a blank
        /// sub-path is left out.
        /// </summary>
        public override WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath, string subPath)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");

            try
                {
                    using (DirectoryEntry dir = GetVDEntry(siteId, virtualPath, subPath))
                        return ParseWebDir(dir);
                }
            catch (Exception)
            {
                throw;
            }
        }
        public override WebVirtualDir GetWebVirtualDir(string siteId, string virtualPath)
        {
            return GetWebVirtualDir(siteId, virtualPath, null);
        }

        /// <summary>
        /// Builds a URL from the site's first binding. It tries ServerBindings, then Bindings, then
        /// SecureBindings, and only the last adds "s" after httpProtocol. Each read is wrapped in
        /// its own catch, so a missing property falls through to the next. It returns null when no
        /// property has a value or the first binding is blank.
        /// </summary>
        public override string GetSiteUrl(string siteId)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");

            try
            {
                using (DirectoryEntry forSite = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", iisEntry, siteId)))
                {
                    StringBuilder format = new StringBuilder(httpProtocol);
                    PropertyCollection props = forSite.Properties;
                    object bindings = null;
                    try
                    {
                        bindings = props[serverBindingsProp].Value;
                    }
                    catch { }
                    if (bindings == null)
                        try
                        {
                            bindings = props[bindingsProp].Value;
                        }
                        catch { }
                    if (bindings == null)
                        try
                        {
                            bindings = props[secureBindingsProp].Value;
                            if (bindings != null)
                                format.Append('s');
                        }
                        catch { }
                    if (bindings == null)
                        return null;
                    format.Append("://");
                    //assume bindings - ip:port:hostname
                    //IP|Port|Hostname
                    string bind = null;
                    // The binding value may be a single string or an array; from an array only the
                    // first element is used, and only if it is a string.
                    if (bindings is string)
                        bind = (string)bindings;
                    else if (bindings is object[])
                    {
                        object[] bindArray = (object[])bindings;
                        if (bindArray.Length > 0 && bindArray[0] != null && bindArray[0] is string)
                            bind = (string)bindArray[0];
                    }
                    if (string.IsNullOrWhiteSpace(bind))
                        return null;

                    string ip = null;
                    string hostName = null;
                    //ipv6
                    if (bind.StartsWith("[", StringComparison.OrdinalIgnoreCase))
                    {
                        // For a bracketed IPv6 binding such as "[::1]" followed by a port field,
                        // ip keeps the text up to and including "]". Only the rest is split, and
                        // because ip is already set, the first split field is not taken as the
                        // address.
                        int startIndex = bind.IndexOf("]", StringComparison.OrdinalIgnoreCase);
                        //if there is port
                        if (startIndex >= 0 && startIndex < bind.Length - 1)
                        {
                            //remove port
                            ip = bind.Substring(0, startIndex + 1);
                            //remove ip
                            bind = bind.Substring(startIndex + 1);
                        }
                    }
                    string[] array = bind.Split(portDelimeter);
                    // The first field becomes the address only when it is non-blank, does not
                    // start with "*" and differs from emptyIP. A wildcard or empty address
                    // therefore leaves ip null.
                    if (ip == null && ((array.Length > 0 && (!string.IsNullOrWhiteSpace(array[0]) && !array[0].StartsWith("*") && array[0] != emptyIP))))
                        ip = array[0];
                    if (array.Length > 2 && !string.IsNullOrWhiteSpace(array[2]))
                        hostName = array[2];
                    // A host name field wins over the address. When neither is present, ServerName
                    // is used as the host.
                    if (hostName == null && ip != null)
                        format.Append(ip);
                    else
                        format.Append(hostName == null ? ServerName : hostName);

                    if (array.Length > 1 && !string.IsNullOrWhiteSpace(array[1]))
                    {
                        int port = 80;
                        // The port is appended only when it parses and is neither 80 nor 443, e.g.
                        // field "8080" adds ":8080" while "80" or "443" adds nothing.
                        if (int.TryParse(array[1], out port) && port != 80 && port != 443)
                            format.AppendFormat(":{0}", port);
                    }
                    // The result is httpProtocol, an optional "s", "://", the host, an optional
                    // ":port" and always a trailing "/".
                    return format.Append('/').ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override List<string> GetAppsAndVDirs(string siteId)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");
            List<string> list = new List<string>();
            try
            {
                using (DirectoryEntry pathSite = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}{2}", iisEntry, siteId, root)))
                {
                    // Offset just past the ROOT entry's ADSI path and its following slash.
                    // FillAppsAndVDirs uses it to cut each child path down to the part below ROOT,
                    // e.g. ".../1/ROOT/app" becomes "app".
                    int startIndex = pathSite.Path.Length + 1;
                    foreach (DirectoryEntry child in pathSite.Children)
                        FillAppsAndVDirs(child, startIndex, ref list);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return list;
        }

        public override void RemoveApplication(string siteId, string appPath)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");
            if (string.IsNullOrWhiteSpace(appPath))
                throw new ArgumentNullException("appPath");

            DirectoryEntry forApp = null;
            DirectoryEntry parent = null;

            // Failures while building the entry are ignored, leaving forApp null so nothing is
            // deleted.
            try { forApp = GetVDEntry(siteId, appPath, null); }
            catch { }
            try
            {
                if (forApp != null)
                {
                    // Reading and refreshing the parent may fail without stopping the delete;
                    // parent then stays null or unrefreshed, and its commit is skipped or ignored.
                    try { parent = forApp.Parent; parent.RefreshCache(); }
                    catch { }
                    // DeleteTree removes the entry with all its children. Its failure is the one
                    // error here that reaches the caller, and both entries are still disposed in
                    // finally.
                    forApp.DeleteTree();
                    if (parent != null)
                        try { parent.CommitChanges(); }
                        catch { }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (forApp != null)
                    forApp.Dispose();
                if (parent != null)
                    parent.Dispose();
            }
        }

        /// <summary>
        /// Sets AuthFlags to Anonymous on a virtual directory or on a folder below it. Sub-path
        /// segments that do not exist yet are created as IIsWebDirectory entries. A blank sub-path
        /// after PrepareVirtualPath is treated as none, so the virtual directory itself is changed.
        /// </summary>
        public override void SetAnonymousAuthentication(string siteId, string virtualPath, string subPath)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");
            if (string.IsNullOrWhiteSpace(virtualPath))
                throw new ArgumentNullException("virtualPath");

            DirectoryEntry dir = null;
            try
            {
                subPath = PrepareVirtualPath(subPath);
                if (string.IsNullOrWhiteSpace(subPath))
                    subPath = null;
                dir = GetVDEntry(siteId, virtualPath, subPath);
                // Reading NativeGuid forces ADSI to bind, which exposes a missing path here
                // instead of at the property write.
                try { string g = dir.NativeGuid; }
                catch (COMException ex) 
                {
                    if (ex.ErrorCode == -2147024893/*system cannot find path*/ && subPath != null)
                        dir = null;
                    else
                        throw;
                }
                // Starting from the virtual directory, each segment is found or created in order.
                // For example, subPath "a/b" finds or adds "a" under the directory and then "b"
                // under "a".
                if (dir == null && subPath != null)
                {
                    dir = GetVDEntry(siteId, virtualPath, null);
                    string[] parts = subPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0, count = parts.Length; i < count; i++)
                        dir = FindAndCreateIfNotExists(dir, parts[i]);
                }
                // The assignment replaces the whole flag set, so any Basic or Windows flag set
                // before is cleared.
                dir.Properties[authFlagsProp].Value = (int)IISAuth.Anonymous;
                dir.CommitChanges();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (dir != null)
                    dir.Dispose();
            }
        }

        public override void SetBasicAuth(string siteId, string virtualPath)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");
            if (string.IsNullOrWhiteSpace(virtualPath))
                throw new ArgumentNullException("virtualPath");

            try
            {
                using (DirectoryEntry dir = GetVDEntry(siteId, virtualPath, null))
                {
                    // As with anonymous access, this overwrites AuthFlags with the single Basic
                    // flag and does not add it to flags already set.
                    dir.Properties[authFlagsProp].Value = IISAuth.Basic;
                    dir.CommitChanges();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override void DisableBuiltWebDAV(string siteId)
        {
            try
            {
                using (DirectoryEntry site = new DirectoryEntry(iisEntry))
                {
                    // The list is read from the W3SVC node itself, so the change is server-wide.
                    object[] restrictions = (object[])site.Properties[webSvcExtRestrictionList].Value;

                    if (restrictions == null)
                        return;

                    bool restricsionsChanged = false;
                    // Scanning stops at the first entry that mentions httpext.dll or webdav.dll.
                    // If that entry does not start with "1,", it is left alone and nothing is
                    // written.
                    for (int i = 0, count = restrictions.Length; i < count; i++)
                        if (restrictions[i] != null)
                        {
                            string restriciton = restrictions[i].ToString();
                            if (restriciton.IndexOf(httpextDllEntry, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                restriciton.IndexOf(webdavDllEntry, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (!restriciton.StartsWith(enabledValue, StringComparison.OrdinalIgnoreCase))
                                    break;

                                // For example, "1,C:\x\httpext.dll,..." becomes
                                // "0,C:\x\httpext.dll,...", so at most one entry changes per call.
                                restrictions[i] = disabledValue + restriciton.Substring(2);

                                restricsionsChanged = true;
                                break;
                            }
                        }

                    // The property is written and committed only when an entry was actually
                    // rewritten.
                    if (restricsionsChanged)
                    {
                        site.Properties[webSvcExtRestrictionList].Value = restrictions;
                        site.CommitChanges();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void AddAspNetIsapiWildcard(string siteId, string virtualPath, string aspNetIsapiPath)
        {
            if (string.IsNullOrWhiteSpace(siteId))
                throw new ArgumentNullException("siteId");
            if (string.IsNullOrWhiteSpace(aspNetIsapiPath))
                throw new ArgumentNullException("aspNetIsapiPath");

            try
            {
                using (DirectoryEntry dir = GetVDEntry(siteId, virtualPath, null))
                {
                    object[] scriptMaps = null;
                    try
                    {
                        object scriptMapsValue = dir.Properties[scriptMapsProp].Value;
                        // ScriptMaps comes back as a single string when it holds one entry, so
                        // that case is wrapped in an array. Any read or cast error leaves
                        // scriptMaps null.
                        scriptMaps = scriptMapsValue is string ? new object[] { scriptMapsValue } : (object[])scriptMapsValue;
                    }
                    catch { }

                    string value = string.Format(CultureInfo.InvariantCulture, wildcardTemplate, aspNetIsapiPath);
                    // An entry that already starts with "*,<path>" is replaced in place, and
                    // changed is set false to skip appending. Otherwise the wildcard is added at
                    // the end, e.g. [".aspx,..."] becomes [".aspx,...", "*,P,0,All"].
                    if (scriptMaps != null)
                    {
                        string startValue = string.Format(wildcardStartTemplate, aspNetIsapiPath);
                        bool changed = true;
                        for (int i = 0, count = scriptMaps.Length; i < count; i++)
                            if (scriptMaps[i] != null && scriptMaps[i].ToString().StartsWith(startValue, StringComparison.OrdinalIgnoreCase))
                            {
                                scriptMaps[i] = value;

                                changed = false;
                                break;
                            }
                        if (changed)
                        {
                            object[] newScriptMaps = new object[scriptMaps.Length + 1];
                            scriptMaps.CopyTo(newScriptMaps, 0);
                            newScriptMaps[newScriptMaps.Length - 1] = value;
                            scriptMaps = newScriptMaps;
                        }
                    }
                    else
                        scriptMaps = new object[] { value };

                    dir.Properties[scriptMapsProp].Value = scriptMaps;
                    dir.CommitChanges();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Finds a child by case-insensitive name, or adds a new IIsWebDirectory child. Errors
        /// while enumerating are ignored and treated as not found. A newly added child is not
        /// committed here; the caller's CommitChanges saves it.
        /// </summary>
        private static DirectoryEntry FindAndCreateIfNotExists(DirectoryEntry parent, string name)
        {
            DirectoryEntry res = null;
            try
            {
                //workaround. "Don't call External.Children.Count or External.Children.SchemaClassName before adding a child using this method."
                System.Collections.IEnumerator iterator = parent.Children.GetEnumerator();
                while (iterator.MoveNext())
                    if (iterator.Current != null && string.Equals(name, ((DirectoryEntry)iterator.Current).Name, StringComparison.OrdinalIgnoreCase))
                    {
                        res = (DirectoryEntry)iterator.Current;
                        break;
                    }
            }
            catch { }
            if (res == null)
                res = parent.Children.Add(name, iisWebDirSchemaClassName);
            return res;
        }
        /// <summary>
        /// Builds the path iisEntry/siteId/ROOT followed by the virtual path and an optional
        /// sub-path, e.g. site "1" with "app" and "img" gives ".../W3SVC/1/ROOT/app/img". The entry
        /// is not bound yet, so a missing path fails only on first use, and the caller must dispose
        /// it.
        /// </summary>
        private DirectoryEntry GetVDEntry(string siteId, string virtualPath, string subPath)
        {
            string innerSubPath = PrepareVirtualPath(subPath);
            StringBuilder vdSubPath = new StringBuilder();
            vdSubPath.Append('/').Append(PrepareVirtualPath(virtualPath));
            if (!string.IsNullOrWhiteSpace(innerSubPath))
            {
                // A slash is inserted only when the virtual part does not already end with one. An
                // empty virtual path gives "/", and the sub-path then follows directly, as in
                // "/ROOT/img".
                if (vdSubPath[vdSubPath.Length - 1] != '/')
                    vdSubPath.Append('/');
                vdSubPath.Append(innerSubPath);
            }

            return new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}{2}{3}", iisEntry, siteId, root, vdSubPath.ToString()));
        }

        /// <summary>
        /// Get Enable32BitAppOnWin64 parameter value from app pools node
        /// </summary>
        /// <returns>Enable32BitAppOnWin64 parameter value from app pools node or null if parameter does not exists or error</returns>
        public bool? GetEnable32BitAppOnWin64()
        {
            // Besides a missing property, a value that is not a bool makes the cast throw, and the
            // catch turns that into null too.
            bool? res = null;
            try
            {
                using (DirectoryEntry forPools = new DirectoryEntry(iisPoolsEntry))
                {
                    object value = forPools.Properties[enable32BitAppOnWin64Prop].Value;
                    if (value != null)
                        res = (bool)value;
                }
            }
            catch { }
            return res;
        }
        /// <summary>
        /// Set Enable32BitAppOnWin64 to true parameter value on app pools node
        /// </summary>
        /// <returns>True if operation finished with successful</returns>
        public bool Enable32BitAppOnWin64()
        {
            return Enable32BitAppOnWin64(true);
        }
        /// <summary>
        /// Set Enable32BitAppOnWin64 parameter value on app pools node
        /// </summary>
        /// <param name="enabled">Parameter value</param>
        /// <returns>True if operation finished with successful</returns>
        public bool Enable32BitAppOnWin64(bool enabled)
        {
            // Any failure in InvokeSet or CommitChanges is swallowed and returned as false instead
            // of thrown.
            bool res = false;
            try
            {
                using (DirectoryEntry forPools = new DirectoryEntry(iisPoolsEntry))
                {
                    forPools.InvokeSet(enable32BitAppOnWin64Prop, enabled);
                    forPools.CommitChanges();
                    res = true;
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Walks the tree recursively. A virtual directory is listed without descending into it. A
        /// plain web directory is listed when its AppRoot ends with its path below ROOT, otherwise
        /// its children are searched. Entries of other classes are skipped with their whole
        /// subtree. The ref list is created if the caller passes null.
        /// </summary>
        private void FillAppsAndVDirs(DirectoryEntry de, int pos, ref List<string> list)
        {
            if (de != null)
            {
                if (list == null)
                    list = new List<string>();
                bool isAppOrVDir = de.SchemaClassName.Equals(iisWebVirtualDirProp, StringComparison.OrdinalIgnoreCase);
                bool isDir = de.SchemaClassName.Equals(iisWebDirectoryProp, StringComparison.OrdinalIgnoreCase);
                if (isAppOrVDir || isDir)
                {
                    string appRootValue = string.Empty;
                    string path = de.Path.Substring(pos);
                    try//to find AppRoot Property
                    {
                        // A missing AppRoot leaves the empty string, so EndsWith fails for any
                        // non-empty path and the directory is searched instead of listed.
                        appRootValue = de.Properties[appRootProp].Value.ToString();
                    }
                    catch { }
                    //isAppOrVDir - virtual directory
                    //isDir - apps
                    if (isAppOrVDir || isDir && appRootValue.EndsWith(path, StringComparison.OrdinalIgnoreCase))
                        list.Add(path);
                    else
                        foreach (DirectoryEntry child in de.Children)
                            FillAppsAndVDirs(child, pos, ref list);
                }
            }
        }

        private string GetPhysicalPath(DirectoryEntry site)
        {
            // Opens the site's ROOT entry by the site's name and returns its Path property; a
            // value that is not a string makes the cast throw.
            using (DirectoryEntry root = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture, "{0}/{1}{2}", iisEntry, site.Name, IIS6Manager.root)))
                return (string)root.Properties[IIS6Manager.path].Value;
        }

        private static WebVirtualDir ParseWebDir(DirectoryEntry dir)
        {
            PropertyCollection props = dir.Properties;
            return new WebVirtualDir(
                dir.Name.StartsWith('/'.ToString(), StringComparison.OrdinalIgnoreCase) ? dir.Name : '/' + dir.Name)
            {
                Auth = props[authFlagsProp].Value == null ? IISAuth.None : (IISAuth)props[authFlagsProp].Value,
                PhysicalPath = props[path].Value == null ? null : (string)props[path].Value,
                AnonymousUserName = props[anonymousUserNameProp].Value == null ? null : (string)props[anonymousUserNameProp].Value
            };
        }
        private WebSite ParseSiteProps(DirectoryEntry site)
        {
            return new WebSite(
                site.Name,
                site.Properties[serverCommentProp].Value == null ? "null" : (string)site.Properties[serverCommentProp].Value, 
                GetPhysicalPath(site));
        }
        private static AppPool ParsePoolProps(DirectoryEntry pool)
        {
            AppPool newPool = new AppPool(pool.Name);
            // LoadUserProfile is always false for these pools. Each other property is applied only
            // when present, so absent ones keep the AppPool defaults, except MaxProcesses, which
            // falls back to 1.
            newPool.LoadUserProfile = false;
            PropertyCollection props = pool.Properties;
            if (props[runtimeVersionProp].Value != null)
                newPool.SetNetVersion((string)props[runtimeVersionProp].Value);
            if (props[pipelineModeProp].Value != null)
                newPool.SetIntegratedMode((int)props[pipelineModeProp].Value);
            if (props[identityTypeProp].Value != null)
                newPool.SetIdentity(
                    (int)props[identityTypeProp].Value, 
                    props[wamUserNameProp].Value == null ? null : (string)props[wamUserNameProp].Value);
            newPool.MaxProcesses = props[maxProcessesProp].Value == null ? 1 : (int)props[maxProcessesProp].Value;
            return newPool;
        }
    }
}
