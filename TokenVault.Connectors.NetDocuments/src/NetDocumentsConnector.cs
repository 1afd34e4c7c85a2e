/*
 * Implements the OAuth 2 authorization-code flow against a NetDocuments region. GetTokenRequests
 * gives the browser sign-in URL. AcquireRefreshTokenAsync trades the returned code for tokens and
 * then reads the user's email. AcquireAccessTokenAsync later trades a refresh token for a new
 * access token. Both exchanges go through PostTokenRequest, and every URL is built from the host
 * of the region chosen in settings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TokenVault.Connectors.NetDocuments;

/// <summary>
/// This is NetDocuments Connector
/// </summary>
public sealed class NetDocumentsConnector : ConnectorBase<Config, Settings>
{
    private const string scope = "full";
    /// <summary>
    /// Used both as the response_type on the sign-in URL and as the form key that carries the
    /// authorization code in the token exchange.
    /// </summary>
    private const string responseType = "code";

    private readonly HttpClient httpClient;

    /// <summary>
    /// Constructor
    /// </summary>
    public NetDocumentsConnector(IConfigurationProvider configurationProvider, HttpClient httpClient) : base(configurationProvider)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// Host only, with no scheme. The sign-in and logout pages use it directly, while the token and
    /// user-info calls prefix it with "api.". An unrecognised region value resolves to the US host.
    /// </summary>
    private string WebServiceUri => NetDocumentsRegion.GetUri(settings.Region.Value);

    /// <summary>
    /// AcquireAccessTokenAsync
    /// </summary>
    public override async Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo)
    {
        Oauth2Response response = await PostTokenRequest(settings.ClientID.Value, settings.ClientSecret.Value, new KeyValuePair<string, string>("grant_type", "refresh_token"), new KeyValuePair<string, string>("refresh_token", refreshToken));

        return new AccessTokenResult(response);
    }

    /// <summary>
    /// AcquireRefreshTokenAsync
    /// </summary>
    public override async Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri)
    {
        Oauth2Response response = await PostTokenRequest(settings.ClientID.Value, settings.ClientSecret.Value, new KeyValuePair<string, string>("grant_type", "authorization_code"), new KeyValuePair<string, string>(responseType, accessCode), new KeyValuePair<string, string>("redirect_uri", redirectUri));
        // The email comes from a second call made with the fresh access token; if that call fails,
        // null is passed on as the email.
        UserInfo userInfo = await GetUserInfo(response.AccessToken);

        return new RefreshTokenResult(response, userInfo?.Email);
    }

    /// <summary>
    /// GetTokenRequests
    /// </summary>
    public override IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri)
    {
        // Yields a single request whose scope and response_type come from the constants above.
        yield return new TokenRequestInfo { RequestUri = $"https://{WebServiceUri}/neWeb2/OAuth.aspx?client_id={settings.ClientID.Value}&scope={scope}&response_type={responseType}&redirect_uri={redirectUri}&ie7warn=N" };
    }

    /// <summary>
    /// GetLogOutUrl
    /// </summary>
    public override string GetLogOutUrl()
    {
        return $"https://{WebServiceUri}/neWeb2/logout.aspx";
    }

    /// <summary>
    /// WillExistingTokensGetObsoleteAfterChange
    /// </summary>
    protected override bool WillExistingTokensGetObsoleteAfterChange()
    {
        // Every endpoint host is derived from the region, so changing it also marks existing
        // tokens obsolete, on top of the base class rules.
        return base.WillExistingTokensGetObsoleteAfterChange() || settings.Region.HasBeenModified();
    }

    /// <summary>
    /// Parameters are sent form-encoded, so each caller passes its grant-specific fields as
    /// key/value pairs.
    /// </summary>
    private async Task<Oauth2Response> PostTokenRequest(string clientId, string clientSecret, params KeyValuePair<string, string>[] parameters)
    {
        // HTTP Basic credentials: the base64 of the ASCII bytes of "clientId:clientSecret".
        string authString = Convert.ToBase64String(Encoding.ASCII.GetBytes(clientId + ":" + clientSecret));
        HttpResponseMessage response = await httpClient.SendAsync(new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = new Uri($"https://api.{WebServiceUri}/v1/oauth"),
            Content = new FormUrlEncodedContent(parameters),
            Headers =
            {
                { HttpRequestHeader.Authorization.ToString(), "Basic " + authString },
            },
        });

        return await response.ReadAsOAuth2ResponseAsync();
    }

    private async Task<UserInfo> GetUserInfo(string accessToken)
    {
        bool useXML = false;
        // useXML is false, so Accept is application/json, which matches the JSON deserializer
        // below.
        string format = useXML ? "application/xml" : "application/json";
        UserInfo response = null;

        // Any exception from the request or from deserialisation is swallowed, and the method then
        // returns null.
        try
        {
            using HttpResponseMessage httpResponse = await httpClient.SendAsync(new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri($"https://api.{WebServiceUri}/v1/user/info"),
                Headers =
                {
                    { HttpRequestHeader.Authorization.ToString(), "Bearer " + accessToken },
                    { HttpRequestHeader.Accept.ToString(), format },
                },
            });

            var content = await httpResponse.Content.ReadAsStreamAsync();
            response = await System.Text.Json.JsonSerializer.DeserializeAsync<UserInfo>(content);
        }
        catch (System.Exception)
        {
        }

        return response;
    }

    /// <summary>
    /// Only the "email" property of the JSON reply is mapped; other fields are ignored.
    /// </summary>
    private class UserInfo
    {
        [JsonPropertyName("email")]
        public string Email { get; set; }
    }
}
