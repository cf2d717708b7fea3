// Stand-in for the Active Directory Authentication Library (ADAL): the members HTTP Commander calls, in their
// namespace. The served ADAL packages lack the synchronous calls, AuthenticationResult.RefreshToken and
// UserInfo.UserId that the code uses, and refuse an http authority. AuthenticationContext posts the OAuth 2 token
// requests to {authority}/oauth2/token; the user comes from the id_token's upn (or unique_name) claim.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; private set; }

        public string ClientSecret { get; private set; }
    }

    public class UserInfo
    {
        public string UserId { get; set; }

        public string DisplayableId { get; set; }
    }

    /// <summary>The tokens of a signed-in user, kept by the browser as JSON and sent back.</summary>
    public class AuthenticationResult
    {
        public string AccessTokenType { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset ExpiresOn { get; set; }

        public string IdToken { get; set; }

        public UserInfo UserInfo { get; set; }

        public string CreateAuthorizationHeader()
        {
            return "Bearer " + AccessToken;
        }
    }

    public class AdalServiceException : Exception
    {
        public AdalServiceException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; private set; }
    }

    public class AuthenticationContext
    {
        private static readonly HttpClient http = new HttpClient();

        public AuthenticationContext(string authority, bool validateAuthority)
        {
            // The validateAuthority argument is ignored, so the authority is never checked before
            // a request. ADAL, when it is true, validates the authority before acquiring a token.
            Authority = authority.TrimEnd('/');
        }

        public string Authority { get; private set; }

        public AuthenticationResult AcquireTokenByAuthorizationCode(string authorizationCode, Uri redirectUri, ClientCredential clientCredential, string resource)
        {
            return RequestToken(clientCredential, resource, "authorization_code", "code", authorizationCode,
                new KeyValuePair<string, string>("redirect_uri", redirectUri.ToString()));
        }

        public AuthenticationResult AcquireTokenByRefreshToken(string refreshToken, string clientId, ClientCredential clientCredential, string resource)
        {
            return RequestToken(clientCredential, resource, "refresh_token", "refresh_token", refreshToken);
        }

        private AuthenticationResult RequestToken(ClientCredential credential, string resource, string grantType, string name, string value,
            params KeyValuePair<string, string>[] more)
        {
            var form = new List<KeyValuePair<string, string>>(more)
            {
                new KeyValuePair<string, string>("grant_type", grantType), new KeyValuePair<string, string>(name, value),
                new KeyValuePair<string, string>("client_id", credential.ClientId), new KeyValuePair<string, string>("client_secret", credential.ClientSecret),
                new KeyValuePair<string, string>("resource", resource)
            };
            using (HttpResponseMessage response = http.PostAsync(Authority + "/oauth2/token", new FormUrlEncodedContent(form)).Result)
            {
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (!response.IsSuccessStatusCode)
                    throw new AdalServiceException((string)answer["error"], (string)answer["error_description"] ?? (string)answer["error"]);
                var result = new AuthenticationResult
                {
                    AccessTokenType = (string)answer["token_type"],
                    AccessToken = (string)answer["access_token"],
                    RefreshToken = (string)answer["refresh_token"],
                    ExpiresOn = DateTimeOffset.UtcNow.AddSeconds((int?)answer["expires_in"] ?? 3600),
                    IdToken = (string)answer["id_token"]
                };
                if (result.IdToken != null)
                {
                    JObject claims = JObject.Parse(Encoding.UTF8.GetString(Base64Url(result.IdToken.Split('.')[1])));
                    string user = (string)claims["upn"] ?? (string)claims["unique_name"];
                    result.UserInfo = new UserInfo { UserId = user, DisplayableId = user };
                }
                return result;
            }
        }

        private static byte[] Base64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }
    }
}
