namespace TokenVault;

/// <summary>
/// Base of each connector's Config, bound from the connector's data folder (see
/// TokenVault.Connectors.IConfigurationProvider).
/// </summary>
public class PluginConfig
{
    /// <summary>
    /// The connector's data folder (ConnectorUtilities.GetDataFolder), set by ConnectorBase; the
    /// settings read their glossary from it.
    /// </summary>
    public string? DataFolder { get; internal set; }
}
