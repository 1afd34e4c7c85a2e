namespace TokenVault.Connectors;

/// <summary>
/// The service's own setting fields. Each instance has its own fields, since pages fill them.
/// </summary>
public class SettingFields
{
    /// <summary>
    /// The fields of an Active Directory domain (a row of ActiveDirectoryDomains, not Settings).
    /// </summary>
    public DomainFields Domain { get; } = new();

    /// <summary>
    /// The service-wide settings (rows of Settings without a plug-in), the same for every node; a
    /// command that uses the database reads them over the "AppSettings" section of appsettings.json.
    /// </summary>
    public SettingField[] GetSettingFields() =>
        [.. new[] { "AllowRegisteredClientsOnly", "LoggingTraceLevel", "PreserveLogFilesInDays" }.Select(name => new TextField(name) { SettingName = name, DisplayName = name })];

    public class DomainFields
    {
        public TextField Name { get; } = new(nameof(Name))
        {
            DisplayName = "Domain name",
            ValidationRules = [RuleFactory.IsRequired(nameof(Name), "This field is required.")],
        };

        public TextField Server { get; } = new(nameof(Server)) { DisplayName = "Server" };

        public TextField BaseDN { get; } = new(nameof(BaseDN)) { DisplayName = "Base DN" };

        /// <summary>
        /// Item 0: no service account (the test credentials are used for the check); item 1: a
        /// service account.
        /// </summary>
        public ListField AccessMode { get; } = new(nameof(AccessMode))
        {
            DisplayName = "Access mode",
            SelectedIndex = 0,
            Items = [new("0", "No service account", null), new("1", "Service account", null)],
        };

        public TextField UserName { get; } = new(nameof(UserName))
        {
            DisplayName = "User name",
        };

        public PasswordField Password { get; } = new(nameof(Password))
        {
            DisplayName = "Password",
        };

        public TextField UserNameForTesting { get; } = new(nameof(UserNameForTesting))
        {
            DisplayName = "User name for testing",
        };

        public PasswordField PasswordForTesting { get; } = new(nameof(PasswordForTesting))
        {
            DisplayName = "Password for testing",
        };
    }
}
