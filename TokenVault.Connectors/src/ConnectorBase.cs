namespace TokenVault.Connectors;

/// <summary>
/// What the service asks of a connector.
/// </summary>
public interface IConnector
{
    PluginSettings Settings { get; }

    Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo);

    Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri);

    IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri);

    /// <summary>
    /// After the settings were changed (values against their stored DbValue): true when tokens
    /// acquired before no longer fit them.
    /// </summary>
    bool WillExistingTokensGetObsoleteAfterChange();
}

/// <summary>
/// Base of the connectors: the plug-in name is the class name without "Connector" (BoxConnector:
/// Box); the Config comes from that plug-in's data folder, the Settings are built from the Config.
/// </summary>
public abstract class ConnectorBase<TConfig, TSettings> : IConnector
    where TConfig : PluginConfig, new()
    where TSettings : PluginSettings
{
    protected TConfig config;
    protected TSettings settings;

    protected ConnectorBase(IConfigurationProvider configurationProvider)
    {
        var pluginName = GetType().Name;
        if (pluginName.EndsWith("Connector"))
            pluginName = pluginName[..^"Connector".Length];

        var dataFolder = ConnectorUtilities.GetDataFolder(pluginName);
        config = configurationProvider.GetConfig<TConfig>(dataFolder);
        config.DataFolder = dataFolder;
        settings = (TSettings)Activator.CreateInstance(typeof(TSettings), config)!;
    }

    public PluginSettings Settings => settings;

    public abstract Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo);

    public abstract Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri);

    public abstract IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri);

    /// <summary>
    /// Null: the service has no log-out page to send the user to.
    /// </summary>
    public virtual string? GetLogOutUrl() => null;

    /// <summary>
    /// The service gives no expiry unless a connector knows one.
    /// </summary>
    public virtual RefreshTokenInfo GetRefreshTokenInfo(RefreshTokenInfo refreshTokenInfo) => refreshTokenInfo;

    /// <summary>
    /// Tokens belong to the app registration, so another client ID makes them obsolete.
    /// </summary>
    protected virtual bool WillExistingTokensGetObsoleteAfterChange() => settings.ClientID.HasBeenModified();

    bool IConnector.WillExistingTokensGetObsoleteAfterChange() => WillExistingTokensGetObsoleteAfterChange();
}
