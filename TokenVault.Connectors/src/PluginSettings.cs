namespace TokenVault.Connectors;

/// <summary>
/// The settings an administrator gives a connector: the client ID and secret of its app
/// registration, and the fields a connector adds. Texts come from the connector's glossary
/// (keys ClientID, ClientSecret and Error_Required here).
/// </summary>
public class PluginSettings
{
    public PluginSettings(PluginConfig config)
    {
        Glossary = new PluginGlossary(config.DataFolder);
        ClientID = new TextField(nameof(ClientID))
        {
            SettingName = nameof(ClientID),
            DisplayName = Glossary[nameof(ClientID)],
            ValidationRules = [RuleFactory.IsRequired(nameof(ClientID), Glossary["Error_Required"])],
        };
        ClientSecret = new PasswordField(nameof(ClientSecret))
        {
            SettingName = nameof(ClientSecret),
            DisplayName = Glossary[nameof(ClientSecret)],
            ValidationRules = [RuleFactory.IsRequired(nameof(ClientSecret), Glossary["Error_Required"])],
        };
        Fields = [ClientID, ClientSecret];
    }

    public PluginGlossary Glossary { get; }

    public TextField ClientID { get; }

    public PasswordField ClientSecret { get; }

    public List<SettingField> Fields { get; }
}
