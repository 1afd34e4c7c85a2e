/*
 * Adds a Region list field whose items come from the region table, each keyed by the enum name
 * that NetDocumentsRegion.GetUri later parses.
 */
using System.Linq;

namespace TokenVault.Connectors.NetDocuments;

/// <summary>
/// Settings of the NetDocuments Connector
/// </summary>
public sealed class Settings : PluginSettings
{
    /// <summary>
    /// Constructor
    /// </summary>
    public Settings(Config config) : base(config)
    {
        Fields.Add(Region = new ListField(nameof(Region))
        {
            SettingName = nameof(Region),
            DisplayName = Glossary[nameof(Region)],
            SelectedIndex = NetDocumentsRegion.All.ToList().FindIndex(kvp => kvp.Key == NetDocumentsRegion.ID.US),
            Items = NetDocumentsRegion.All.Select(kvp => new ListItem(kvp.Key.ToString(), $"{Glossary["Region_" + kvp.Key.ToString()]} - {kvp.Value.URI}", null)).ToArray(),
        });
    }

    /// <summary>
    /// Region
    /// </summary>
    public ListField Region { get; }
}
