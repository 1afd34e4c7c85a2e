// Stand-in for the Box .NET SDK (Box.V2): client, configuration, OAuth 2.0 session and the current user.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Extensions;
using Box.V2.Models;
using Box.V2.Request;

namespace Box.V2
{
    public class BoxClient
    {
        public BoxClient(BoxConfig config)
        {
            Config = config;
            Auth = new AuthRepository(config);
            UsersManager = new BoxUsersManager(config, Auth);
        }

        public BoxConfig Config { get; }
        public AuthRepository Auth { get; }
        public BoxUsersManager UsersManager { get; }
    }

    public class BoxException : Exception
    {
        public BoxException(string message) : base(message) { }
    }
}

namespace Box.V2.Config
{
    public class BoxConfig
    {
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }
        public string ClientSecret { get; }
        public Uri RedirectUri { get; }
        public Uri BoxApiHostUri { get; } = new Uri("https://api.box.com/");
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }

    public class AuthRepository
    {
        private readonly BoxConfig config;

        internal AuthRepository(BoxConfig config)
        {
            this.config = config;
        }

        /// <summary>The session of the last successful authentication.</summary>
        public OAuthSession Session { get; private set; }

        /// <summary>Exchanges an authorization code for a session (POST oauth2/token).</summary>
        public async Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            var request = new BoxRequest(config.BoxApiHostUri, "oauth2/token")
                .Method(RequestMethod.Post)
                .Payload("grant_type", "authorization_code")
                .Payload("code", authCode)
                .Payload("client_id", config.ClientId)
                .Payload("client_secret", config.ClientSecret);
            var response = await new HttpRequestHandler().ExecuteAsync<OAuthSession>(request).ConfigureAwait(false);
            if (response.Status != ResponseStatus.Success)
                throw new BoxException("Box authentication failed: " + response.ContentString);
            return Session = response.ParseResults(new Converter.BoxJsonConverter()).ResponseObject;
        }
    }
}

namespace Box.V2.Models
{
    public class BoxUser
    {
        [JsonPropertyName("login")]
        public string Login { get; set; }
    }

    public class BoxUsersManager
    {
        private readonly BoxConfig config;
        private readonly AuthRepository auth;

        internal BoxUsersManager(BoxConfig config, AuthRepository auth)
        {
            this.config = config;
            this.auth = auth;
        }

        /// <summary>The signed-in user (GET 2.0/users/me with the session's access token).</summary>
        public async Task<BoxUser> GetCurrentUserInformationAsync()
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(config.BoxApiHostUri, "2.0/users/me"));
            // This stub sends the session token once and turns any failure into BoxException,
            // whereas the real SDK's users manager refreshes an expired session and retries the
            // call.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Session?.AccessToken);
            using var response = await HttpRequestHandler.Client.SendAsync(message).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new BoxException("Box user lookup failed: " + content);
            return JsonSerializer.Deserialize<BoxUser>(content);
        }
    }
}
