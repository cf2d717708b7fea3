// Stand-in for the Sphorium WebDAV framework (not served by any package registry): the processor. It finds the
// server's method classes by their base class in the assembly that creates it, and runs a new one per request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Sphorium.WebDAV.Server.Framework.BaseClasses;

namespace Sphorium.WebDAV.Server.Framework
{
    public class WebDavProcessor
    {
        private static readonly Dictionary<Type, string> MethodsByBase = new Dictionary<Type, string>
        {
            { typeof(DavOptionsBase), "OPTIONS" }, { typeof(DavGetBase), "GET" }, { typeof(DavHeadBase), "HEAD" },
            { typeof(DavPutBase), "PUT" }, { typeof(DavDeleteBase), "DELETE" }, { typeof(DavMKColBase), "MKCOL" },
            { typeof(DavCopyBase), "COPY" }, { typeof(DavMoveBase), "MOVE" }, { typeof(DavLockBase), "LOCK" },
            { typeof(DavUnlockBase), "UNLOCK" }, { typeof(DavPropFindBase), "PROPFIND" }, { typeof(DavPropPatchBase), "PROPPATCH" }
        };

        private readonly Dictionary<string, Type> handlers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WebDavProcessor() : this(Assembly.GetCallingAssembly()) { }

        private WebDavProcessor(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(DavMethodBase).IsAssignableFrom(t)))
                for (Type b = type.BaseType; b != null; b = b.BaseType)
                    if (MethodsByBase.ContainsKey(b))
                        handlers[MethodsByBase[b]] = type;
        }

        /// <summary>Answers the request with the method class of its HTTP method (501 without one) and ends it.</summary>
        public void ProcessRequest(HttpApplication httpApplication)
        {
            Type type;
            try
            {
                if (handlers.TryGetValue(httpApplication.Request.HttpMethod, out type))
                    ((DavMethodBase)Activator.CreateInstance(type)).Execute(httpApplication);
                else
                    httpApplication.Response.StatusCode = 501;
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                httpApplication.Context.AddError(ex);
                try
                {
                    httpApplication.Response.Clear();
                    httpApplication.Response.StatusCode = 500;
                }
                catch (HttpException) { }
            }
            httpApplication.CompleteRequest();
        }
    }
}
