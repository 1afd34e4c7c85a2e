using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TokenVault.Connectors;

/// <summary>
/// The JSON answer of an OAuth 2.0 token endpoint (RFC 6749 5.1 and 5.2, plus OpenID Connect's id_token).
/// </summary>
public class Oauth2Response
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("expires_in")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("id_token")]
    public string? IdToken { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }
}

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// Reads the token endpoint's answer; an error answer (RFC 6749 5.2) or a failure status
    /// throws HttpRequestException with the error the endpoint gave.
    /// </summary>
    public static async Task<Oauth2Response> ReadAsOAuth2ResponseAsync(this HttpResponseMessage response)
    {
        Oauth2Response? oauth = null;
        try
        {
            oauth = await response.Content.ReadFromJsonAsync<Oauth2Response>();
        }
        catch (System.Text.Json.JsonException) when (!response.IsSuccessStatusCode)
        {
        }

        if (!response.IsSuccessStatusCode || oauth == null || oauth.Error != null)
        {
            throw new HttpRequestException(
                $"The token request failed ({(int)response.StatusCode}): {oauth?.Error} {oauth?.ErrorDescription}".TrimEnd(),
                null,
                response.StatusCode);
        }
        return oauth;
    }
}

public class AccessTokenResult
{
    public AccessTokenResult()
    {
    }

    public AccessTokenResult(Oauth2Response response)
    {
        AccessToken = response.AccessToken;
        RefreshToken = response.RefreshToken;
        ValidUntilUtc = DateTime.UtcNow.AddSeconds(response.ExpiresIn);
    }

    public string? AccessToken { get; set; }

    /// <summary>
    /// A new refresh token when the service rotates it, else null.
    /// </summary>
    public string? RefreshToken { get; set; }

    public DateTime ValidUntilUtc { get; set; }
}

public class RefreshTokenResult
{
    public RefreshTokenResult(string? refreshToken, string? account)
    {
        RefreshToken = refreshToken;
        Account = account;
    }

    public RefreshTokenResult(string? refreshToken, string? account, string? state)
        : this(refreshToken, account)
    {
        State = state;
    }

    public RefreshTokenResult(Oauth2Response response, string? account)
        : this(response.RefreshToken, account)
    {
    }

    public string? RefreshToken { get; }

    /// <summary>
    /// The user's account at the service.
    /// </summary>
    public string? Account { get; }

    public string? State { get; }
}

public class RefreshTokenInfo
{
    public DateTime AcquiredAt { get; set; }

    /// <summary>
    /// Null when the service gives no expiry.
    /// </summary>
    public DateTime? ExpiryDateTime { get; set; }
}

/// <summary>
/// A sign-in address for the user to visit; its State comes back with the authorization code.
/// </summary>
public class TokenRequestInfo
{
    public string RequestUri { get; set; } = "";

    public string? State { get; set; }

    /// <summary>
    /// The scope set the token is for, when a connector asks for one token per scope set.
    /// </summary>
    public string? TokenName { get; set; }
}
