/*
 * Dropbox connector configuration type, adding no members to its base.
 */
namespace TokenVault.Connectors.DropBox;

public sealed class Config : PluginConfig;
