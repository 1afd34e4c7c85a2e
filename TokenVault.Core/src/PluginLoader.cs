using System;
using System.Collections.Generic;
using System.Linq;
using TokenVault.Connectors.Box;
using TokenVault.Connectors.DropBox;
using TokenVault.Connectors.iManageWork;
using TokenVault.Connectors.NetDocuments;
using TokenVault.Connectors.Office365;

namespace TokenVault.Core
{
  /// <summary>
  /// The connector plug-ins that ship with TokenVault, by plug-in name (the Connectors table's
  /// PluginName, compared ignoring case; ConnectorBase's name for the data folder).
  /// </summary>
  public class PluginLoader : IPluginLoader
  {
    private static readonly Dictionary<String, Type> Plugins = new Dictionary<String, Type>(StringComparer.OrdinalIgnoreCase)
    {
      { "Box", typeof(BoxConnector) },
      { "DropBox", typeof(DropBoxConnector) },
      { "iManageWork", typeof(iManageWorkConnector) },
      { "NetDocuments", typeof(NetDocumentsConnector) },
      { "Office365", typeof(Office365Connector) },
    };

    public String[] GetPluginNames() => Plugins.Keys.ToArray();

    public Type GetPluginType(String pluginName)
    {
      if (pluginName == null || !Plugins.TryGetValue(pluginName, out var type))
        throw new ArgumentException($"There is no connector plug-in named '{pluginName}'.", nameof(pluginName));
      return type;
    }
  }
}
