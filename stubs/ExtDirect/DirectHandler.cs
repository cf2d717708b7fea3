// Stand-in for the Ext.Direct .NET router (not served by any package registry): a small working replacement with
// only the members HTTP Commander calls. GET of a handler answers the client API script of its action; POST routes
// one call or a batch of Ext.Direct "rpc" calls to the [DirectMethod] methods by reflection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ext.Direct
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectActionAttribute : Attribute
    {
        public DirectActionAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DirectMethodAttribute : Attribute { }

    /// <summary>The method gets the first item of the call's data as one JObject.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ParseAsJsonAttribute : Attribute { }

    public abstract class DirectHandler : IHttpHandler
    {
        public abstract string ProviderName { get; }

        public virtual string Namespace { get { return string.Empty; } }

        public bool IsReusable { get { return false; } }

        string ActionName
        {
            get
            {
                var a = (DirectActionAttribute)Attribute.GetCustomAttribute(GetType(), typeof(DirectActionAttribute));
                return a != null ? a.Name : GetType().Name;
            }
        }

        IEnumerable<MethodInfo> DirectMethods
        {
            get
            {
                return GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.IsDefined(typeof(DirectMethodAttribute), true));
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            string body = null;
            if (context.Request.HttpMethod == "POST")
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();

            if (string.IsNullOrEmpty(body))
            {
                context.Response.ContentType = "text/javascript";
                context.Response.Write(GetApiScript(context.Request.Path));
                return;
            }

            context.Response.ContentType = "application/json";
            // The body is always parsed as JSON, so an Ext.Direct form submission, which sends
            // extAction, extMethod and extTID as form fields, is not routed here the way the
            // Ext.Direct protocol provides for.
            JToken request = JToken.Parse(body);
            JToken response = request is JArray
                ? new JArray(((JArray)request).Select(call => Route((JObject)call)))
                : (JToken)Route((JObject)request);
            context.Response.Write(response.ToString(Formatting.None));
        }

        /// <summary>The client API: <c>ProviderName = {type:"remoting", url, namespace, actions}</c>.</summary>
        public string GetApiScript(string url)
        {
            var methods = new JArray(DirectMethods.Select(m => new JObject(
                new JProperty("name", m.Name), new JProperty("len", m.GetParameters().Length))));
            var api = new JObject(
                new JProperty("type", "remoting"),
                new JProperty("url", url),
                new JProperty("namespace", Namespace),
                new JProperty("actions", new JObject(new JProperty(ActionName, methods))));
            int dot = ProviderName.LastIndexOf('.');
            string ns = dot > 0 ? string.Format("Ext.ns('{0}');\n", ProviderName.Substring(0, dot)) : string.Empty;
            return string.Format("{0}{1} = {2};", ns, ProviderName, api.ToString(Formatting.None));
        }

        /// <summary>Runs one call <c>{action, method, data, tid, type}</c> and answers its result or its exception.</summary>
        public JObject Route(JObject call)
        {
            var action = (string)call["action"];
            var methodName = (string)call["method"];
            var answer = new JObject(
                new JProperty("type", "rpc"),
                new JProperty("tid", call["tid"]),
                new JProperty("action", action),
                new JProperty("method", methodName));
            try
            {
                if (action != ActionName)
                    throw new InvalidOperationException(string.Format("Unknown action '{0}'.", action));
                MethodInfo method = DirectMethods.FirstOrDefault(m => m.Name == methodName);
                if (method == null)
                    throw new InvalidOperationException(string.Format("Unknown method '{0}.{1}'.", action, methodName));

                var data = call["data"] as JArray ?? new JArray();
                ParameterInfo[] parameters = method.GetParameters();
                object[] args;
                if (method.IsDefined(typeof(ParseAsJsonAttribute), true))
                    args = new object[] { data.Count > 0 ? data[0] as JObject : null };
                else
                {
                    if (data.Count != parameters.Length)
                        throw new ArgumentException(string.Format("Method '{0}.{1}' takes {2} arguments, {3} given.",
                            action, methodName, parameters.Length, data.Count));
                    args = parameters.Select((p, i) => data[i].Type == JTokenType.Null ? null : data[i].ToObject(p.ParameterType)).ToArray();
                }
                object result = method.Invoke(this, args);
                answer.Add("result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                answer["type"] = "exception";
                answer.Add("message", ex.Message);
            }
            return answer;
        }
    }
}
