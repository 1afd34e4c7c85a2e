// Stand-in for the Dropbox .NET SDK (Dropbox.Api): the OAuth 2.0 authorize link and code exchange.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Code }

    public enum TokenAccessType { Online, Offline }

    public static class DropboxCertHelper
    {
        /// <summary>Certificates are checked by the platform's usual chain validation; nothing is pinned here.</summary>
        public static void InitializeCertPinning()
        {
        }
    }

    public sealed class OAuth2Response
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>The state of the authorize request; a code exchange does not return one.</summary>
        [JsonPropertyName("state")]
        public string State { get; set; }
    }

    public class OAuth2Exception : Exception
    {
        public OAuth2Exception(string message) : base(message) { }
    }

    public static class DropboxOAuth2Helper
    {
        internal static readonly HttpClient Client = new HttpClient();

        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, Uri redirectUri, string state, TokenAccessType tokenAccessType)
        {
            return new Uri("https://www.dropbox.com/oauth2/authorize"
                + "?response_type=" + oauthResponseType.ToString().ToLowerInvariant()
                + "&client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString())
                + "&state=" + Uri.EscapeDataString(state)
                + "&token_access_type=" + tokenAccessType.ToString().ToLowerInvariant());
        }

        /// <summary>Exchanges an authorization code for tokens (POST oauth2/token).</summary>
        public static async Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string appSecret, string redirectUri)
        {
            using var response = await Client.PostAsync("https://api.dropboxapi.com/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["grant_type"] = "authorization_code",
                ["client_id"] = appKey,
                ["client_secret"] = appSecret,
                ["redirect_uri"] = redirectUri,
            })).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new OAuth2Exception("Dropbox code exchange failed: " + content);
            return JsonSerializer.Deserialize<OAuth2Response>(content);
        }
    }
}
