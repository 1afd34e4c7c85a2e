/*
 * Settings type built from Config and handed straight to its base.
 */
namespace TokenVault.Connectors.DropBox;

public sealed class Settings(Config config) : PluginSettings(config);
