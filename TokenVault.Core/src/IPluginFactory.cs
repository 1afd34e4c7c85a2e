/*
 * Declares how connectors are created, either from a numeric plugin ID or from a plugin name.
 */
using System;
using TokenVault.Connectors;

namespace TokenVault.Core
{
  public interface IPluginFactory
  {
    IConnector CreateInstance(Int32 pluginID);
    IConnector CreateDefaultInstance(String pluginName);
  }
}
