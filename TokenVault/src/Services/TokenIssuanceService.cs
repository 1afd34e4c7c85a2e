/*
 * Turns a user's stored, encrypted refresh token for an authorization provider into a fresh access
 * token. IssueTokenAsync first checks, in order, the provider ID, the matching connector, whether
 * it is enabled, the user, the user's access and the scope set. It then loads and decrypts the
 * refresh token, asks the connector's plugin for an access token and re-encrypts a rotated refresh
 * token. Checks that fail come back as a TokenIssuanceResult with an error code; only the plugin
 * call is wrapped in a catch, so exceptions from repositories, decryption or plugin creation
 * propagate.
 */
using TokenVault.Core;
using TokenVault.RepositoryMeta;
using TokenVaultClient;

namespace TokenVault;

/// <summary>
/// Issues access tokens from the refresh tokens users stored for an authorization provider.
/// </summary>
public interface ITokenIssuanceService
{
    /// <param name="authProviderID">The provider's "AuthProviderID" setting.</param>
    /// <param name="scopeSetName">Null takes the user's only token of the provider; with several, one must be named.</param>
    /// <param name="redirectUri">The redirect URI registered at the provider.</param>
    Task<TokenIssuanceResult> IssueTokenAsync(string? authProviderID, string userPrincipalName, string? scopeSetName, string redirectUri);
}

/// <summary>
/// On failure only ErrorCode, ErrorMessage and possibly AuthProviderDisplayName are set, and
/// ValidUntilUtc keeps its default; on success ErrorMessage is null.
/// </summary>
public class TokenIssuanceResult
{
    public TokenVaultErrorCode ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    public string? AccessToken { get; init; }

    public DateTime ValidUntilUtc { get; init; }

    public string? UserEmail { get; init; }

    public string? AuthProviderDisplayName { get; init; }
}

public class TokenIssuanceService : ITokenIssuanceService
{
    private readonly ISettingRepository settingRepository;
    private readonly IConnectorRepository connectorRepository;
    private readonly IUserRepository userRepository;
    private readonly IRefreshTokenRepository refreshTokenRepository;
    private readonly IPluginFactory pluginFactory;
    private readonly IEncryptionService encryptionService;

    public TokenIssuanceService(ISettingRepository settingRepository, IConnectorRepository connectorRepository, IUserRepository userRepository,
        IRefreshTokenRepository refreshTokenRepository, IPluginFactory pluginFactory, IEncryptionService encryptionService)
    {
        this.settingRepository = settingRepository;
        this.connectorRepository = connectorRepository;
        this.userRepository = userRepository;
        this.refreshTokenRepository = refreshTokenRepository;
        this.pluginFactory = pluginFactory;
        this.encryptionService = encryptionService;
    }

    public async Task<TokenIssuanceResult> IssueTokenAsync(string? authProviderID, string userPrincipalName, string? scopeSetName, string redirectUri)
    {
        // The logger is disposed when the method exits, and each exit path sets its ReturnValue
        // first.
        using var log = Logger.CreateFunctionLogger($"authProviderID: {Connector.GetProviderIDLogString(authProviderID)}, user: {userPrincipalName}, scopeSetName: {scopeSetName}");

        // An empty string is treated like null here.
        if (string.IsNullOrEmpty(authProviderID))
            return Failed(log, TokenVaultErrorCode.ProviderIdIsNotSpecified, "The authorization provider ID is not specified.");

        // The match ignores case, so "Box" finds a connector configured as "box".
        var connector = FindConnector(settingRepository, connectorRepository, authProviderID);
        if (connector == null)
            return Failed(log, TokenVaultErrorCode.InvalidProviderID, "The authorization provider ID is invalid.");

        if (!connector.Enabled)
            return Failed(log, TokenVaultErrorCode.ProviderIsDisabled, $"The authorization provider \"{connector.DisplayName}\" is disabled.", connector);

        var user = userRepository.FindByUserPrincipalName(userPrincipalName);
        if (user == null)
            return Failed(log, TokenVaultErrorCode.UnknownUser, $"The user \"{userPrincipalName}\" is unknown.", connector);

        // This check comes after the user lookup, so an unknown user gets UnknownUser rather than
        // AccessDenied.
        if (!settingRepository.IsAuthProviderAvailableFor(connector.Id, userPrincipalName))
            return Failed(log, TokenVaultErrorCode.AccessDenied, $"The authorization provider \"{connector.DisplayName}\" is not available for the user \"{userPrincipalName}\".", connector);

        var plugin = pluginFactory.CreateInstance(connector.Id);
        // A null scopeSetName skips this check; a named one must equal a TokenName exactly,
        // because == on strings is case-sensitive.
        if (scopeSetName != null && !plugin.GetTokenRequests(redirectUri).Any(r => r.TokenName == scopeSetName))
            return Failed(log, TokenVaultErrorCode.InvalidScopeSet, $"The scope set \"{scopeSetName}\" is not defined for the authorization provider \"{connector.DisplayName}\".", connector);

        // The out count reports how many scope sets the user authorized. For example, a user who
        // authorized "read" and "write" but named neither gets null here plus a count of 2, which
        // the next check turns into InvalidScopeSet.
        var refreshToken = refreshTokenRepository.Get(user.Id, connector.Id, scopeSetName, out var authorizedScopeSetCount);
        // The list offered in the message is every scope set the plugin defines, not only the ones
        // the user authorized.
        if (refreshToken == null && scopeSetName == null && authorizedScopeSetCount > 1)
            return Failed(log, TokenVaultErrorCode.InvalidScopeSet, $"The user has authorized several scope sets of \"{connector.DisplayName}\": a scope set must be named ({string.Join(", ", plugin.GetTokenRequests(redirectUri).Select(r => r.TokenName))}).", connector);
        if (refreshToken == null)
            return Failed(log, TokenVaultErrorCode.RefreshTokenNotFound, $"The user has not authorized \"{connector.DisplayName}\" yet: authorize/{authProviderID}?user={Uri.EscapeDataString(userPrincipalName)}", connector);

        // A stored null or empty token decrypts to "", which is also the value compared against
        // the returned token below.
        var storedRefreshToken = Decrypt(refreshToken.EncryptedToken);
        Connectors.AccessTokenResult result;
        try
        {
            // EncryptedTokenInfo is decrypted the same way and passed with the token and redirect
            // URI.
            result = await plugin.AcquireAccessTokenAsync(storedRefreshToken, redirectUri, Decrypt(refreshToken.EncryptedTokenInfo));
        }
        catch (Exception ex)
        {
            // Any exception is caught, and its message is returned to the caller as ErrorMessage.
            log.Warning("Acquiring the access token failed.", ex);
            return Failed(log, TokenVaultErrorCode.CannotAcquireAccessToken, ex.Message, connector);
        }

        // The null-conditional covers a null result; past this check, result and its AccessToken
        // are known to be set.
        if (string.IsNullOrEmpty(result?.AccessToken))
            return Failed(log, TokenVaultErrorCode.CannotAcquireAccessToken, $"\"{connector.DisplayName}\" returned no access token.", connector);

        // Services that rotate refresh tokens return a new one with each access token.
        if (!string.IsNullOrEmpty(result.RefreshToken) && result.RefreshToken != storedRefreshToken)
        {
            // Only the token is re-encrypted and saved; EncryptedTokenInfo is left as it was. An
            // empty returned token keeps the stored one.
            refreshToken.EncryptedToken = encryptionService.EncryptString(result.RefreshToken);
            refreshTokenRepository.Update(refreshToken);
        }

        log.ReturnValue = "Ok";
        return new TokenIssuanceResult
        {
            ErrorCode = TokenVaultErrorCode.Ok,
            AccessToken = result.AccessToken,
            ValidUntilUtc = result.ValidUntilUtc,
            UserEmail = user.EmailAddress,
            AuthProviderDisplayName = connector.DisplayName,
        };
    }

    /// <summary>
    /// The Connectors row whose "AuthProviderID" setting is <paramref name="authProviderID"/>
    /// (ignoring case), or null.
    /// </summary>
    internal static Connector? FindConnector(ISettingRepository settingRepository, IConnectorRepository connectorRepository, string authProviderID)
    {
        // The cast to int? makes FirstOrDefault give null when nothing matches, instead of 0,
        // which could be a real ID. If several settings match ignoring case, the first wins.
        var connectorID = settingRepository.GetAuthProviderIDs()
            .Where(p => string.Equals(p.AuthProviderID, authProviderID, StringComparison.OrdinalIgnoreCase))
            .Select(p => (int?)p.PluginID).FirstOrDefault();
        // A provider ID whose PluginID has no Connectors row also yields null.
        return connectorID == null ? null : connectorRepository.GetAll().FirstOrDefault(c => c.Id == connectorID);
    }

    /// <summary>
    /// Refresh tokens of services that do not use them are stored as empty strings.
    /// </summary>
    private string Decrypt(string? encrypted) => string.IsNullOrEmpty(encrypted) ? "" : encryptionService.DecryptString(encrypted);

    /// <summary>
    /// The log records "code: message", e.g. "UnknownUser: The user \"x\" is unknown.". Failures
    /// found before a connector is known carry no display name.
    /// </summary>
    private static TokenIssuanceResult Failed(FunctionLogger log, TokenVaultErrorCode errorCode, string message, Connector? connector = null)
    {
        log.ReturnValue = $"{errorCode}: {message}";
        return new TokenIssuanceResult { ErrorCode = errorCode, ErrorMessage = message, AuthProviderDisplayName = connector?.DisplayName };
    }
}
