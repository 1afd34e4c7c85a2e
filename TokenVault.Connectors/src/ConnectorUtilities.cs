namespace TokenVault;

public static class ConnectorUtilities
{
    /// <summary>
    /// The folder of a connector's own files, "Connectors/&lt;pluginName&gt;" under the program's
    /// folder: config.json (its Config, see TokenVault.Connectors.DataFolderConfigurationProvider),
    /// glossary.xml (its texts, see TokenVault.Connectors.PluginGlossary) and Logo.png.
    /// </summary>
    public static string GetDataFolder(string pluginName) => Path.Combine(AppContext.BaseDirectory, "Connectors", pluginName);
}
