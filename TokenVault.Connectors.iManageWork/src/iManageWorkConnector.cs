/*
 * Runs the OAuth2 authorization-code flow against the server named in the settings.
 * GetTokenRequests builds the authorize URL with a random state value. AcquireRefreshTokenAsync
 * exchanges the returned code, then queries the API with the new access token to label the
 * account. AcquireAccessTokenAsync renews access with the refresh token. Every endpoint is built
 * from Host, which is why a changed server URL makes the stored tokens obsolete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;

namespace TokenVault.Connectors.iManageWork
{
    /// <summary>
    /// This holds the logout path, which is appended to the server host.
    /// </summary>
    public sealed class Config : PluginConfig
    {
        public string LogoutRoute { get; set; } = "/auth/logout";
    }

    public sealed class iManageWorkConnector : ConnectorBase<Config, Settings>
    {
        private const string Scope = "user";
        private readonly HttpClient httpClient;

        public iManageWorkConnector(IConfigurationProvider configurationProvider, HttpClient httpClient)
            : base(configurationProvider)
        {
            this.httpClient = httpClient;

            // Prefixing '/' turns "auth/logout" into "/auth/logout", so joining it with the
            // slash-trimmed Host gives exactly one separator.
            if (!config.LogoutRoute.StartsWith('/'))
            {
                config.LogoutRoute = "/" + config.LogoutRoute;
            }
        }

        /// <summary>
        /// All trailing slashes are trimmed and the URL is lowercased, so routes such as
        /// "/auth/oauth2/token" can be appended directly.
        /// </summary>
        private string Host => settings.ServerURL.Value.TrimEnd('/').ToLower();

        /// <summary>
        /// Uses the refresh-token grant, sending the client credentials in the form body.
        /// </summary>
        public override async Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo)
        {
            // Request a new access token from the refresh token (https://imanage.com/developer/refer_oauth/4_get.html#renew).
            using HttpResponseMessage response = await httpClient.PostAsync($"{Host}/auth/oauth2/token", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken),
                new KeyValuePair<string, string>("client_id", settings.ClientID.Value),
                new KeyValuePair<string, string>("client_secret", settings.ClientSecret.Value),
            }));

            return new AccessTokenResult(await response.ReadAsOAuth2ResponseAsync());
        }

        /// <summary>
        /// Uses the authorization-code grant with the same redirect URI and scope that the
        /// authorize request used.
        /// </summary>
        public override async Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri)
        {
            // Acquire a refresh token from the access code (https://imanage.com/developer/refer_oauth/3_acquire.html#entire).
            using HttpResponseMessage response = await httpClient.PostAsync($"{Host}/auth/oauth2/token", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("code", accessCode),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("client_id", settings.ClientID.Value),
                new KeyValuePair<string, string>("client_secret", settings.ClientSecret.Value),
                new KeyValuePair<string, string>("scope", Scope),
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
            }));

            Oauth2Response oauth = await response.ReadAsOAuth2ResponseAsync();

            User? acc = await GetUserAccount(oauth.AccessToken);

            // The account label is the email when it is non-blank, otherwise the name, and null if
            // no user came back.
            return new RefreshTokenResult(oauth, !string.IsNullOrWhiteSpace(acc?.Email) ? acc.Email : acc?.Name);
        }

        public override IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri)
        {
            // The "N" format gives 32 hex digits with no dashes.
            string state = Guid.NewGuid().ToString("N");

            // The first tuple's key carries the base URL plus "?response_type", so joining yields
            // ".../authorize?response_type=code&scope=user&...".
            string url = UrlEncode(
                ($"{Host}/auth/oauth2/authorize?response_type", "code"),
                ("scope", Scope),
                ("redirect_uri", redirectUri),
                ("client_id", settings.ClientID.Value),
                ("state", state));

            yield return new TokenRequestInfo { RequestUri = url, State = state };
        }

        public override string GetLogOutUrl()
        {
            return $"{Host}{config.LogoutRoute}";
        }

        protected override bool WillExistingTokensGetObsoleteAfterChange()
        {
            // The server URL is checked in addition to the base conditions, because tokens issued
            // by one server do not apply to another.
            return base.WillExistingTokensGetObsoleteAfterChange() || settings.ServerURL.HasBeenModified();
        }

        /// <summary>
        /// Sends a GET to Host + "/api" with the token in the X-Auth-Token header, then walks
        /// data.user from the JSON body. Any missing level gives null.
        /// </summary>
        private async Task<User?> GetUserAccount(string accessToken)
        {
            using HttpResponseMessage response = await httpClient.SendAsync(new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri($"{Host}/api"),
                Headers = { { "X-Auth-Token", accessToken } },
            });

            using Stream stream = await response.Content.ReadAsStreamAsync();

            return (await JsonSerializer.DeserializeAsync<Discovery>(stream))?.Data?.User;
        }

        private static string UrlEncode(params (string Key, string Value)[] parameters)
        {
            // Only values are encoded, so HttpUtility turns a space into '+', while keys pass
            // through unchanged.
            return string.Join('&', parameters.Select(x => x.Key + "=" + HttpUtility.UrlEncode(x.Value)));
        }

        // https://cloudimanage.com/api/discovery
        public class Discovery
        {
            /// <summary>
            /// Maps the top-level "data" object of the discovery response.
            /// </summary>
            [JsonPropertyName("data")]
            public Data? Data { get; set; }
        }

        // https://cloudimanage.com/api/discovery
        public class Data
        {
            [JsonPropertyName("user")]
            public User? User { get; set; }
        }

        // https://cloudimanage.com/api/discovery
        public class User
        {
            /// <summary>
            /// Id, name and email map the lowercase JSON keys of the "user" object, and each may be
            /// absent.
            /// </summary>
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("email")]
            public string? Email { get; set; }
        }
    }
}
