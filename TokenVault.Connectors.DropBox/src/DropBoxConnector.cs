/*
 * Runs a Dropbox OAuth2 flow in three steps. First it builds an authorization URI with a random
 * state. Then it exchanges the returned code for a refresh token and the account email. Finally it
 * trades that refresh token for access tokens at the token endpoint. Client ID and secret come
 * from the inherited settings.
 */
using Dropbox.Api;
using Dropbox.Api.Users;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace TokenVault.Connectors.DropBox;

/// <summary>
/// DropBox token management connector
/// </summary>
public sealed class DropBoxConnector : ConnectorBase<Config, Settings>
{
    private readonly HttpClient httpClient;

    public DropBoxConnector(IConfigurationProvider configurationProvider, HttpClient httpClient)
        : base(configurationProvider)
    {
        this.httpClient = httpClient;
        DropboxCertHelper.InitializeCertPinning();
    }

    /// <inheritdoc/>
    public override IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri)
    {
        // The "N" format gives 32 hex digits without dashes, and the value is handed back to the
        // caller with the URI.
        var state = Guid.NewGuid().ToString("N");
        // The offline access type asks Dropbox to issue a refresh token, which
        // AcquireRefreshTokenAsync later returns.
        var loginUri = DropboxOAuth2Helper.GetAuthorizeUri(
            OAuthResponseType.Code,
            settings.ClientID.Value,
            new Uri(redirectUri),
            state,
            tokenAccessType: TokenAccessType.Offline);

        // Only one request is ever yielded.
        yield return new TokenRequestInfo
        {
            RequestUri = loginUri.AbsoluteUri,
            State = state,
        };
    }

    /// <inheritdoc/>
    public override async Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri)
    {
        var oauth = await DropboxOAuth2Helper.ProcessCodeFlowAsync(
            accessCode,
            settings.ClientID.Value,
            settings.ClientSecret.Value,
            redirectUri);

        // The short-lived access token is used only for the account lookup, and the client is
        // disposed when the method ends.
        using var dpx = new DropboxClient(oauth.AccessToken);
        var currentAccount = await dpx.Users.GetCurrentAccountAsync();

        return new RefreshTokenResult(oauth.RefreshToken, currentAccount.Email, oauth.State);
    }

    /// <inheritdoc/>
    public override async Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo)
    {
        // Posts the refresh-token grant as form fields through the injected HttpClient rather than
        // the SDK; redirectUri and tokenInfo go unused.
        using var response = await httpClient.PostAsync(
            "https://api.dropbox.com/oauth2/token",
            new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken),
                new KeyValuePair<string, string>("client_id", settings.ClientID.Value),
                new KeyValuePair<string, string>("client_secret", settings.ClientSecret.Value),
            ]));
        // The body is read here, before the response is disposed.
        return new AccessTokenResult(await response.ReadAsOAuth2ResponseAsync());

    }
}
