using System;
using Microsoft.Extensions.DependencyInjection;
using TokenVault.Connectors;
using TokenVault.RepositoryMeta;

namespace TokenVault.Core
{
  /// <summary>
  /// Builds connectors with their constructor's services (the connectors' IConfigurationProvider,
  /// HttpClient) taken from the container.
  /// </summary>
  public class PluginFactory : IPluginFactory
  {
    private readonly IServiceProvider services;
    private readonly IPluginLoader pluginLoader;
    private readonly IConnectorRepository connectorRepository;
    private readonly ISettingRepository settingRepository;

    public PluginFactory(IServiceProvider services, IPluginLoader pluginLoader, IConnectorRepository connectorRepository, ISettingRepository settingRepository)
    {
      this.services = services;
      this.pluginLoader = pluginLoader;
      this.connectorRepository = connectorRepository;
      this.settingRepository = settingRepository;
    }

    /// <summary>
    /// The connector of the Connectors row with this ID, its settings read from the Settings rows
    /// of that ID (fields without a stored row keep their defaults).
    /// </summary>
    public IConnector CreateInstance(Int32 pluginID)
    {
      var connector = connectorRepository.Get(pluginID)
        ?? throw new ArgumentException($"There is no authorization provider with ID {pluginID}.", nameof(pluginID));
      var plugin = CreateDefaultInstance(connector.PluginName);
      foreach (var field in plugin.Settings.Fields)
      {
        if (field.SettingName != null)
          settingRepository.Get(pluginID, field);
      }
      return plugin;
    }

    public IConnector CreateDefaultInstance(String pluginName)
    {
      return (IConnector)ActivatorUtilities.CreateInstance(services, pluginLoader.GetPluginType(pluginName));
    }
  }
}
