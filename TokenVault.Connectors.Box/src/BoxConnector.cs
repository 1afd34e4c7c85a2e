/*
 * Runs the Box OAuth 2 authorization-code flow for the connector base class. GetTokenRequests
 * builds the authorize URL the user visits. AcquireRefreshTokenAsync exchanges the returned code
 * for a refresh token and the user's login. AcquireAccessTokenAsync later trades that refresh
 * token for a short-lived access token. Client ID and secret are read from the inherited settings
 * on each call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Converter;
using Box.V2.Extensions;
using Box.V2.Request;
using Box.V2.Services;

namespace TokenVault.Connectors.Box
{
    public sealed class BoxConnector : ConnectorBase<Config, Settings>
    {
        private const string BOX_API_URL = "https://api.box.com";
        private const string BOX_AUTH_URL = "https://account.box.com/api/oauth2/authorize";
        /// <summary>
        /// Kept between AcquireRefreshTokenAsync calls, which is the only method that reads or
        /// replaces it.
        /// </summary>
        private BoxClient _boxClient;

        public BoxConnector(IConfigurationProvider configurationProvider)
            : base(configurationProvider)
        {
        }

        /// <summary>
        /// Posts a refresh_token grant straight to the token endpoint without touching _boxClient;
        /// redirectUri and tokenInfo are not read.
        /// </summary>
        public override async Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo)
        {
            //Build Refresh Token Request
            var request = new BoxRequest(new Uri(BOX_API_URL), "oauth2/token")
                .Method(RequestMethod.Post)
                .Payload("grant_type", "refresh_token")
                .Payload("refresh_token", refreshToken)
                .Payload("client_id", settings.ClientID.Value)
                .Payload("client_secret", settings.ClientSecret.Value);

            //Setup for Access Token Request
            IBoxResponse<OAuthSession> response;
            var service = new BoxService(new HttpRequestHandler());
            var converter = new BoxJsonConverter();

            //Refresh the Access Token
            response = await service.ToResponseAsync<OAuthSession>(request);
            // Any non-success status gives null rather than an exception.
            if (response.Status == ResponseStatus.Success)
            {
                response.ParseResults(converter);
                // Expiry counts from local UTC now, so ExpiresIn of 3600 gives a time one hour
                // after the response arrived.
                return new AccessTokenResult()
                {
                    AccessToken = response.ResponseObject.AccessToken,
                    RefreshToken = response.ResponseObject.RefreshToken,
                    ValidUntilUtc = DateTime.UtcNow.AddSeconds(response.ResponseObject.ExpiresIn)
                };
            }
            return null;
        }

        public override async Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri)
        {
            // A new client is built when none exists yet or when the ID, secret or redirect URI no
            // longer match the cached configuration.
            if (_boxClient == null ||
                _boxClient.Config.ClientId != settings.ClientID.Value || 
                _boxClient.Config.ClientSecret != settings.ClientSecret.Value || 
                _boxClient.Config.RedirectUri.ToString() != redirectUri)
            {
                _boxClient = new BoxClient(new BoxConfig(
                    settings.ClientID.Value, 
                    settings.ClientSecret.Value, 
                    new Uri(redirectUri)));
            }
            var boxAuthenicatedSession = await _boxClient.Auth.AuthenticateAsync(accessCode);
            // Runs against the session that the preceding AuthenticateAsync call stored in the
            // client.
            var userInfo = await _boxClient.UsersManager.GetCurrentUserInformationAsync();

            return new RefreshTokenResult(boxAuthenicatedSession.RefreshToken, userInfo.Login);
        }

        public override IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri)
        {
            // A fresh random state is made on each call and returned with the URI so the caller
            // can match the redirect back to this request.
            var state = Guid.NewGuid().ToString("N");
            yield return new TokenRequestInfo()
            {
                RequestUri = $"{BOX_AUTH_URL}?response_type=code&client_id={settings.ClientID.Value}&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}",
                State = state
            };
        }
    }
}
