/*
 * Turns a long URL into a short one through a JSON web service, defaulting to Google's URL
 * shortener. A request object serializes itself with DataContractJsonSerializer into the POST
 * body, and the API key is appended to the service URL as a query parameter. The response stream
 * is deserialized into a response object whose id member is the short URL. HTTP errors that carry
 * a response body are rethrown with that body as the message, wrapping the original exception.
 */
using System;
using System.Net;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace HttpCommander
{
    /// <summary>
    /// Base for shortener services: a display name, an endpoint URL set by derived constructors,
    /// and the single operation that shortens a URL.
    /// </summary>
    abstract class UrlShortenerService : IUrlShortener
    {
        public string ServiceUrl { get; protected set; }

        protected UrlShortenerService() {}

        protected UrlShortenerService(string svcUrl)
        {
            ServiceUrl = svcUrl;
        }

        public abstract string Name { get; }

        public abstract string GetShortUrl(string longUrl);
    }

    sealed class GoogleUrlShortenerService : UrlShortenerService
    {

        /// <summary>
        /// The placeholders are the trimmed service URL, the separator ("?" or "&amp;") and the API
        /// key.
        /// </summary>
        private static readonly string svcUrlTemplate = "{0}{1}key={2}";

        #region Json Entities

        internal interface IJsonRequest
        {
            string GetJsonString();
            byte[] GetJsonBytes();
        }

        [DataContract]
        internal abstract class JsonRequest : IJsonRequest
        {
            /// <summary>
            /// Each concrete request sets this in its constructor to a serializer for its own type;
            /// both JSON methods depend on it being set.
            /// </summary>
            protected DataContractJsonSerializer serializer { get; set; }

            #region IJsonRequest Members

            public string GetJsonString()
            {
                // Any serialization failure is swallowed and yields an empty string; GetJsonBytes
                // likewise yields an empty array.
                string res = string.Empty;
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        serializer.WriteObject(ms, this);
                        byte[] json = ms.ToArray();
                        res = System.Text.Encoding.UTF8.GetString(json);
                    }
                }
                catch { }
                return res;
            }

            public byte[] GetJsonBytes()
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        serializer.WriteObject(ms, this);
                        return ms.ToArray();
                    }
                }
                catch
                {
                    return new byte[0];
                }
            }

            #endregion
        }

        [DataContract]
        internal sealed class ShortenLongUrlRequest : JsonRequest
        {
            [DataMember(IsRequired=true, Name="longUrl", Order=0)]
            public string LongUrl { get; set; }

            public ShortenLongUrlRequest()
            {
                serializer = new DataContractJsonSerializer(this.GetType());
            }

            public ShortenLongUrlRequest(string longUrl)
                : this()
            {
                // A null URL is serialized as an empty string, so the required longUrl member is
                // always present.
                LongUrl = longUrl ?? string.Empty;
            }
        }

        private class JsonResponseUtils
        {
            public static T GetObject<T>(Stream jsonStream) where T : class
            {
                // Returns null instead of throwing when the stream cannot be read as T.
                T res = default(T);
                try
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    return serializer.ReadObject(jsonStream) as T;
                }
                catch { }
                return res;
            }
        }

        [DataContract]
        internal abstract class JsonResponse
        {
        }

        [DataContract]
        internal sealed class ShortenLongUrlResponse : JsonResponse
        {
            [DataMember(IsRequired=true, Name="kind", Order=0)]
            public string Kind { get; set; }

            [DataMember(IsRequired = true, Name = "id", Order = 1)]
            public string Id { get; set; }

            [DataMember(IsRequired = true, Name = "longUrl", Order = 2)]
            public string LongUrl { get; set; }
        }

        [DataContract]
        internal sealed class ShortenerSubError : JsonResponse
        {
            [DataMember(Name = "domain", Order = 0)]
            public string Domain { get; set; }

            [DataMember(Name = "reason", Order = 1)]
            public string Reason { get; set; }

            [DataMember(Name = "message", Order = 2)]
            public string Message { get; set; }

            [DataMember(Name = "locationType", Order = 3)]
            public string LocationType { get; set; }

            [DataMember(Name = "location", Order = 4)]
            public string Location { get; set; }            
        }

        /// <summary>
        /// Maps an error object with a numeric code, a message and a list of detailed sub-errors;
        /// ShortenerErrorResponse wraps it under the "error" member.
        /// </summary>
        [DataContract]
        internal sealed class ShortenerError : JsonResponse
        {
            [DataMember(Name = "errors", Order = 0)]
            List<ShortenerSubError> Errors { get; set; }

            [DataMember(Name = "code", Order = 1)]
            public int Code { get; set; }

            [DataMember(Name = "message", Order = 2)]
            public string Message { get; set; }

            public ShortenerError()
            {
                Errors = new List<ShortenerSubError>();
            }
        }

        [DataContract]
        internal sealed class ShortenerErrorResponse : JsonResponse
        {
            [DataMember(Name = "error")]
            public ShortenerError Error { get; set; }
        }
        #endregion

        private const string contentType = "application/json";

        private const string svcUrlDefault = "https://www.googleapis.com/urlshortener/v1/url";

        private string _apiKey;

        public GoogleUrlShortenerService(string svcUrl, string apiKey)
        {
            // A null or empty URL falls back to the built-in default endpoint, but the API key is
            // mandatory.
            if (string.IsNullOrEmpty(svcUrl))
            {
                ServiceUrl = GoogleUrlShortenerService.svcUrlDefault;
            }
            else
            {
                ServiceUrl = svcUrl;
            }

            if (string.IsNullOrEmpty(apiKey)) 
            {
                throw new ArgumentNullException("APIKey.  For use Google URL Shortener service please set value for 'GoogleAPIKey' in settings.");
            }

            _apiKey = apiKey;
        }

        /// <summary>
        /// Reads the endpoint and API key from the Office settings section, so it throws when no
        /// API key is configured.
        /// </summary>
        public GoogleUrlShortenerService()
            : this(Utils.UserSettings.Office.GoogleURLShortenerUrl.Value, Utils.UserSettings.Office.GoogleAPIKey.Value)
        {
        }

        public override string Name { get { return "Google URL Shortener"; } }

        public override string GetShortUrl(string longUrl)
        {
            string res = null;

            string requestUrl = GoogleUrlShortenerService.svcUrlTemplate;
            // Trailing slashes are removed, so "svc/" becomes "svc?key=K", while a URL that
            // already has a query, such as "svc?a=1", gets "&key=K"; the "?" test runs on the
            // untrimmed value.
            string serviceUrl = this.ServiceUrl.TrimEnd('/');

            Uri url = new Uri(
                string.Format(
                    requestUrl,
                    serviceUrl,
                    (ServiceUrl.LastIndexOf('?') >= 0) ? "&" : "?",
                    _apiKey
                )
            );

            var wr = (HttpWebRequest)WebRequest.Create(url);
            wr.Method = "POST";
            wr.ContentType = GoogleUrlShortenerService.contentType;

            byte[] bData = new ShortenLongUrlRequest(longUrl).GetJsonBytes();
            // ContentLength must match the bytes written; an empty array from failed serialization
            // posts an empty body.
            wr.ContentLength = bData.Length;

            using (Stream stProxyRequest = wr.GetRequestStream())
            {
                stProxyRequest.Write(bData, 0, bData.Length);
                stProxyRequest.Flush();
                stProxyRequest.Close();
            }

            try
            {
                // A non-success status makes GetResponse throw a WebException, which is handled
                // below.
                using (var wp = (HttpWebResponse)wr.GetResponse())
                {
                    var resp = JsonResponseUtils.GetObject<ShortenLongUrlResponse>(wp.GetResponseStream());
                    // The short URL is the response's id member.
                    res = resp.Id;
                }
            }
            catch (WebException webExc)
            {
                if (webExc.Response != null)
                {
                    string errorText = null;
                    try
                    {
                        // Reading the error body is best effort; if it fails or the body is empty,
                        // the original WebException is rethrown unchanged.
                        using (StreamReader reader = new StreamReader(webExc.Response.GetResponseStream()))
                        {
                            errorText = reader.ReadToEnd();
                        }
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(errorText))
                        throw new WebException(errorText, webExc);
                }
                throw;
            }

            return res;
        }
    }
}
