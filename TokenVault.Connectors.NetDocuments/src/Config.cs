namespace TokenVault.Connectors.NetDocuments;

/// <summary>
/// Configuration of the NetDocuments Connector
/// </summary>
public sealed class Config : PluginConfig
{
    /// <summary>
    /// Constructor
    /// </summary>
    public Config()
    {
    }
}
