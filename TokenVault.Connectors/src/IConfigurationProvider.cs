using Microsoft.Extensions.Configuration;

namespace TokenVault.Connectors;

/// <summary>
/// Gives a connector its Config from the connector's data folder.
/// </summary>
public interface IConfigurationProvider
{
    TConfig GetConfig<TConfig>(string dataFolder) where TConfig : PluginConfig, new();
}

/// <summary>
/// Binds the Config from the file config.json in the data folder (a JSON object whose properties
/// are the Config's, e.g. { "LogoutRoute": "/auth/logout" }); without the file the Config keeps
/// its defaults.
/// </summary>
public class DataFolderConfigurationProvider : IConfigurationProvider
{
    public TConfig GetConfig<TConfig>(string dataFolder) where TConfig : PluginConfig, new()
    {
        var config = new TConfig();
        new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(dataFolder, "config.json"), optional: true)
            .Build()
            .Bind(config);
        return config;
    }
}
