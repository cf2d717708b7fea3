/*
 * Wraps one HttpClient as a browser session whose cookie container keeps the cookies from a
 * sign-in for the later calls of the same Client. Ext.Direct calls are posted as JSON under the
 * Handlers folder with a rising transaction id. WebForms buttons are clicked by replaying the
 * hidden fields of a freshly fetched page. Every call blocks on its task, so the tests stay
 * synchronous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace HttpCommander.Tests
{
    /// <summary>A browser session with the back end: the Forms cookie, the session cookie and the Ext.Direct calls.</summary>
    public sealed class Client : IDisposable
    {
        private readonly HttpClient http;
        /// <summary>
        /// Ext.Direct transaction id, raised before each call, so the first call sends 1.
        /// </summary>
        private int tid;

        public Client(HostFixture host)
        {
            // Redirects are not followed, so a successful sign-in shows as 302 Found and can be
            // told apart from a refused one.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            http = new HttpClient(handler) { BaseAddress = host.BaseUri, Timeout = TimeSpan.FromMinutes(2) };
        }

        public HttpResponseMessage SignIn(string user, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "userName", user }, { "password", password } });
            return http.PostAsync("Login.aspx?ReturnUrl=%2fDefault.aspx", form).Result;
        }

        public HttpResponseMessage Get(string path)
        {
            return http.GetAsync(path).Result;
        }

        public string GetString(string path)
        {
            return Get(path).Content.ReadAsStringAsync().Result;
        }

        public HttpResponseMessage Send(HttpRequestMessage request)
        {
            return http.SendAsync(request).Result;
        }

        public string PostForm(string path, HttpContent form)
        {
            return http.PostAsync(path, form).Result.Content.ReadAsStringAsync().Result;
        }

        public string PostBody(string path, string body)
        {
            return http.PostAsync(path, new StringContent(body)).Result.Content.ReadAsStringAsync().Result;
        }

        public JToken Post(string path, string body)
        {
            var response = http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            // The body is parsed as JSON whatever the status code, so an answer that is not JSON
            // throws here.
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>One Ext.Direct call: the whole answer (type, tid, action, method, result or message).</summary>
        public JObject Call(string handler, string action, string method, params object[] data)
        {
            var call = new JObject(new JProperty("action", action), new JProperty("method", method),
                new JProperty("data", new JArray(data)), new JProperty("type", "rpc"), new JProperty("tid", ++tid));
            return (JObject)Post("Handlers/" + handler, call.ToString());
        }

        /// <summary>The result of an Ext.Direct call that must not fail.</summary>
        public JToken Result(string handler, string action, string method, params object[] data)
        {
            JObject answer = Call(handler, action, method, data);
            // An answer of any other type, such as an Ext.Direct exception, is thrown with its
            // whole text, so the test output shows the server's message.
            if ((string)answer["type"] != "rpc")
                throw new InvalidOperationException(answer.ToString());
            return answer["result"];
        }

        /// <summary>Clicks a button of a WebForms page: posts the page's hidden state with the given fields.</summary>
        public string Postback(string page, string button, Dictionary<string, string> fields)
        {
            // Fetches the page first, because the postback must carry that page's current hidden
            // state fields.
            string html = GetString(page);
            var form = new Dictionary<string, string>(fields);
            // Posts the button's own value under its name, read from its input tag, so the server
            // can tell which button was clicked.
            form[button] = System.Text.RegularExpressions.Regex.Match(html, "name=\"" + button + "\" value=\"([^\"]*)\"").Groups[1].Value;
            // Copies every hidden input whose name is two underscores followed by capitals. The
            // pattern expects the attributes in the order type, name, id, value, and values are
            // HTML-decoded because they come from attributes.
            foreach (System.Text.RegularExpressions.Match hidden in System.Text.RegularExpressions.Regex.Matches(html,
                "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[hidden.Groups[1].Value] = System.Net.WebUtility.HtmlDecode(hidden.Groups[2].Value);
            // URL-encodes each key and value and joins them by hand into a form body.
            string body = string.Join("&", form.Select(f => System.Web.HttpUtility.UrlEncode(f.Key) + "=" + System.Web.HttpUtility.UrlEncode(f.Value)));
            return http.PostAsync(page, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
