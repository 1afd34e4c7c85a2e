using Microsoft.Extensions.Configuration;
using TokenVault.Authentication;
using TokenVault.Core;

namespace TokenVault;

/// <summary>
/// Settings bound from the configuration root. The database connection comes from
/// "AppSettings:DatabaseConnectionString", the key the installer writes beside "AppSettings:Port".
/// </summary>
public class AppSettings
{
    public AuthenticationProviderOptions? AuthenticationProvider { get; set; } = new();

    [ConfigurationKeyName("AppSettings")]
    public DatabaseSettings? Database { get; set; }

    /// <summary>
    /// Null when no connection string is configured.
    /// </summary>
    public ConnectionData? DatabaseConnectionData =>
        string.IsNullOrWhiteSpace(Database?.DatabaseConnectionString) ? null : new ConnectionData(Database.DatabaseConnectionString);

    public class DatabaseSettings
    {
        public string? DatabaseConnectionString { get; set; }
    }
}

/// <summary>
/// The "Maintenance" section; a missing section counts as off.
/// </summary>
public class MaintenanceOptions
{
    public bool Enabled { get; set; }
}

/// <summary>
/// The "VaultConfiguration" section, validated when the host starts.
/// </summary>
public class VaultConfigurationOptions
{
}
