// Stand-in for the Box.V2 SDK (not served by any package registry): the members HTTP Commander calls, speaking the
// Box Content API 2.0 (JSON over HTTP, OAuth 2 bearer tokens). The hosts come from the appSettings BoxApiUrl
// (https://api.box.com/) and BoxUploadUrl (https://upload.box.com/api/), so that a run can point them at a stand-in
// service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Box.V2.Config
{
    public interface IBoxConfig
    {
        string ClientId { get; }
        string ClientSecret { get; }
        Uri RedirectUri { get; }
        Uri BoxApiUri { get; }
        Uri BoxUploadUri { get; }
    }

    public class BoxConfig : IBoxConfig
    {
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            RedirectUri = redirectUri;
            BoxApiUri = new Uri((ConfigurationManager.AppSettings["BoxApiUrl"] ?? "https://api.box.com/").TrimEnd('/') + "/");
            BoxUploadUri = new Uri((ConfigurationManager.AppSettings["BoxUploadUrl"] ?? "https://upload.box.com/api/").TrimEnd('/') + "/");
        }

        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }
        public Uri RedirectUri { get; private set; }
        public Uri BoxApiUri { get; private set; }
        public Uri BoxUploadUri { get; private set; }
    }
}

namespace Box.V2.Exceptions
{
    public class BoxException : Exception
    {
        public BoxException() { }

        public BoxException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}

namespace Box.V2.Request
{
    /// <summary>Sends the SDK's requests with one HttpClient; an answer of 400 or more throws a BoxException.</summary>
    public static class HttpRequestHandler
    {
        private static HttpClient _client = new HttpClient();

        internal static async Task<JObject> SendAsync(HttpRequestMessage request, string accessToken)
        {
            using (var response = await SendRawAsync(request, accessToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            }
        }

        internal static async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, string accessToken)
        {
            if (accessToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false);
            if ((int)response.StatusCode < 400)
                return response;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            response.Dispose();
            string message = body;
            try
            {
                message = (string)JObject.Parse(body)["message"] ?? (string)JObject.Parse(body)["error_description"] ?? body;
            }
            catch (JsonException) { }
            throw new BoxException(string.Format("The API returned an error [{0} | {1}] {2}", (int)response.StatusCode, response.StatusCode, message), response.StatusCode);
        }
    }
}

namespace Box.V2.Auth
{
    /// <summary>The OAuth 2 tokens of a signed-in Box user, serialized as the token answer of Box.</summary>
    public class OAuthSession
    {
        public OAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresIn = expiresIn;
            TokenType = tokenType;
        }

        [JsonProperty("access_token")]
        public string AccessToken { get; private set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; private set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; private set; }

        [JsonProperty("token_type")]
        public string TokenType { get; private set; }
    }

    public class AuthRepository
    {
        private readonly IBoxConfig config;

        internal AuthRepository(IBoxConfig config, OAuthSession session)
        {
            this.config = config;
            Session = session;
        }

        public OAuthSession Session { get; private set; }

        public async Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            return Session = await RequestTokenAsync("authorization_code", "code", authCode).ConfigureAwait(false);
        }

        /// <summary>Trades the session's refresh token for new tokens (the access token names the session to refresh).</summary>
        public async Task<OAuthSession> RefreshAccessTokenAsync(string accessToken)
        {
            return Session = await RequestTokenAsync("refresh_token", "refresh_token", Session.RefreshToken).ConfigureAwait(false);
        }

        public async Task LogoutAsync()
        {
            var form = new Dictionary<string, string> { { "token", Session.AccessToken }, { "client_id", config.ClientId }, { "client_secret", config.ClientSecret } };
            (await HttpRequestHandler.SendRawAsync(new HttpRequestMessage(HttpMethod.Post, new Uri(config.BoxApiUri, "oauth2/revoke")) { Content = new FormUrlEncodedContent(form) }, null).ConfigureAwait(false)).Dispose();
        }

        private async Task<OAuthSession> RequestTokenAsync(string grantType, string name, string value)
        {
            var form = new Dictionary<string, string> { { "grant_type", grantType }, { name, value }, { "client_id", config.ClientId }, { "client_secret", config.ClientSecret } };
            JObject token = await HttpRequestHandler.SendAsync(new HttpRequestMessage(HttpMethod.Post, new Uri(config.BoxApiUri, "oauth2/token")) { Content = new FormUrlEncodedContent(form) }, null).ConfigureAwait(false);
            return new OAuthSession((string)token["access_token"], (string)token["refresh_token"], (int)token["expires_in"], (string)token["token_type"]);
        }
    }
}

namespace Box.V2.Models
{
    public enum BoxType { file, folder }

    public class BoxItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("size")]
        public long? Size { get; set; }

        internal static BoxItem From(JToken item)
        {
            // Every entry whose type is not folder becomes a BoxFile here, a web_link entry too.
            // The Box SDK turns web_link entries into BoxWebLink.
            return (string)item["type"] == "folder" ? (BoxItem)item.ToObject<BoxFolder>() : item.ToObject<BoxFile>();
        }
    }

    public class BoxFilePermission
    {
        [JsonProperty("can_download")]
        public bool CanDownload { get; set; }
    }

    public class BoxFolderPermission
    {
        [JsonProperty("can_upload")]
        public bool CanUpload { get; set; }
    }

    public class BoxFile : BoxItem
    {
        [JsonProperty("permissions")]
        public BoxFilePermission Permissions { get; set; }
    }

    public class BoxFolder : BoxItem
    {
        [JsonProperty("permissions")]
        public BoxFolderPermission Permissions { get; set; }
    }

    public class BoxUser
    {
        [JsonProperty("max_upload_size")]
        public long? MaxUploadSize { get; set; }

        [JsonProperty("space_amount")]
        public long? SpaceAmount { get; set; }

        [JsonProperty("space_used")]
        public long? SpaceUsed { get; set; }
    }

    public class BoxCollection<T>
    {
        public int TotalCount { get; set; }

        public List<T> Entries { get; set; }
    }

    public class BoxRequestEntity
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BoxType Type { get; set; }
    }

    public class BoxFileRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("parent")]
        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxFolderRequest : BoxFileRequest { }
}

namespace Box.V2.Managers
{
    /// <summary>The calls of one resource kind, made with the client's session.</summary>
    public abstract class BoxResourceManager
    {
        private readonly IBoxConfig config;
        private readonly AuthRepository auth;

        internal BoxResourceManager(IBoxConfig config, AuthRepository auth)
        {
            this.config = config;
            this.auth = auth;
        }

        protected Uri Api(string path, List<string> fields = null)
        {
            return new Uri(config.BoxApiUri, "2.0/" + path + (fields != null && fields.Count > 0 ? "?fields=" + string.Join(",", fields) : string.Empty));
        }

        protected Uri Upload(string path)
        {
            return new Uri(config.BoxUploadUri, "2.0/" + path);
        }

        protected Task<JObject> SendAsync(HttpMethod method, Uri uri, HttpContent content = null)
        {
            return HttpRequestHandler.SendAsync(new HttpRequestMessage(method, uri) { Content = content }, auth.Session.AccessToken);
        }

        protected async Task<BoxFile> UploadContentAsync(Uri uri, object attributes, string fileName, Stream stream)
        {
            var form = new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(attributes)), "attributes" }, { new StreamContent(stream), "file", fileName } };
            JObject answer = await SendAsync(HttpMethod.Post, uri, form).ConfigureAwait(false);
            return answer["entries"][0].ToObject<BoxFile>();
        }

        protected Task<HttpResponseMessage> SendRawAsync(HttpMethod method, Uri uri)
        {
            return HttpRequestHandler.SendRawAsync(new HttpRequestMessage(method, uri), auth.Session.AccessToken);
        }
    }

    public class BoxFilesManager : BoxResourceManager
    {
        internal BoxFilesManager(IBoxConfig config, AuthRepository auth) : base(config, auth) { }

        public async Task<BoxFile> GetInformationAsync(string id, List<string> fields = null)
        {
            return (await SendAsync(HttpMethod.Get, Api("files/" + id, fields)).ConfigureAwait(false)).ToObject<BoxFile>();
        }

        public async Task<Stream> DownloadStreamAsync(string id)
        {
            HttpResponseMessage response = await SendRawAsync(HttpMethod.Get, Api("files/" + id + "/content")).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream)
        {
            return UploadContentAsync(Upload("files/content"), fileRequest, fileRequest.Name, stream);
        }

        public Task<BoxFile> UploadNewVersionAsync(string fileName, string fileId, Stream stream)
        {
            return UploadContentAsync(Upload("files/" + fileId + "/content"), new { name = fileName }, fileName, stream);
        }
    }

    public class BoxFoldersManager : BoxResourceManager
    {
        internal BoxFoldersManager(IBoxConfig config, AuthRepository auth) : base(config, auth) { }

        public async Task<BoxFolder> GetInformationAsync(string id, List<string> fields = null)
        {
            return (await SendAsync(HttpMethod.Get, Api("folders/" + id, fields)).ConfigureAwait(false)).ToObject<BoxFolder>();
        }

        public async Task<BoxFolder> CreateAsync(BoxFolderRequest folderRequest)
        {
            var json = new StringContent(JsonConvert.SerializeObject(folderRequest), System.Text.Encoding.UTF8, "application/json");
            return (await SendAsync(HttpMethod.Post, Api("folders"), json).ConfigureAwait(false)).ToObject<BoxFolder>();
        }

        /// <summary>One page of the items of a folder, and how many it has in all.</summary>
        public async Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset = 0, List<string> fields = null)
        {
            Uri uri = Api("folders/" + id + "/items", fields);
            uri = new Uri(uri + (uri.Query.Length > 0 ? "&" : "?") + "limit=" + limit + "&offset=" + offset);
            JObject page = await SendAsync(HttpMethod.Get, uri).ConfigureAwait(false);
            return new BoxCollection<BoxItem> { TotalCount = (int)page["total_count"], Entries = page["entries"].Select(BoxItem.From).ToList() };
        }
    }

    public class BoxUsersManager : BoxResourceManager
    {
        internal BoxUsersManager(IBoxConfig config, AuthRepository auth) : base(config, auth) { }

        public async Task<BoxUser> GetCurrentUserInformationAsync()
        {
            return (await SendAsync(HttpMethod.Get, Api("users/me")).ConfigureAwait(false)).ToObject<BoxUser>();
        }
    }
}

namespace Box.V2
{
    using Box.V2.Managers;

    public class BoxClient
    {
        public BoxClient(IBoxConfig boxConfig, OAuthSession authSession)
        {
            Auth = new AuthRepository(boxConfig, authSession);
            FilesManager = new BoxFilesManager(boxConfig, Auth);
            FoldersManager = new BoxFoldersManager(boxConfig, Auth);
            UsersManager = new BoxUsersManager(boxConfig, Auth);
        }

        public AuthRepository Auth { get; private set; }
        public BoxFilesManager FilesManager { get; private set; }
        public BoxFoldersManager FoldersManager { get; private set; }
        public BoxUsersManager UsersManager { get; private set; }
    }
}
