/*
 * Declares plugin discovery: it lists the plugin names and resolves a given name to its Type.
 */
using System;

namespace TokenVault.Core
{
  public interface IPluginLoader
  {
    String[] GetPluginNames();
    Type GetPluginType(String pluginName);
  }
}
