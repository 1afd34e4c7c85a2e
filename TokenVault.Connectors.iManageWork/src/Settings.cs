/*
 * Adds a server URL field to the inherited plugin settings and makes the client ID and client
 * secret required only when that URL points at the iManage cloud host. The constructor puts one
 * extra rule in front of each credential field's existing rules. Each rule carries a JavaScript
 * condition for the browser and a C# condition for the server, and both test the same thing. A
 * script placed in the client ID description does three things in the page: it clears the
 * credentials when the URL moves between cloud and non-cloud, keeps empty credentials read-only on
 * cloud, and shows a button that opens a registration dialog.
 */
using System;
using System.Linq;

namespace TokenVault.Connectors.iManageWork
{
    public sealed class Settings : PluginSettings
    {
        public TextField ServerURL { get; }

        public Settings(Config config)
            : base(config)
        {
            // The null-conditional means that if ClientID has no rule array, it stays null and the
            // app-registration rule is not added.
            ClientID.ValidationRules = ClientID.ValidationRules?.Prepend(IsAppRegistrationRequired(nameof(ClientID), Glossary["Error_Required_AppRegistration"])).ToArray();
            // The description is rendered as script, so braces are doubled for C# interpolation
            // and glossary texts go through Escape because they sit inside single-quoted JS
            // strings. Closing the dialog unlocks both credential fields so the user can type the
            // registered values.
            ClientID.Description = $@"
<script type=""text/javascript"">
    var previousServerUrl = $('#ServerURL').val();

    $('#ServerURL')
        .on('change textInput input', handleServerURLChanged)
        .after('<div class=""input-group-append""><button type=""button"" id=""requestAppRegistrationButton"" class=""btn btn-primary"" onclick=""handleRequestAppRegistrationClicked()"">{Escape(Glossary["RequestAppRegistration"])}</button></div>');

    handleServerURLChanged();

    function handleRequestAppRegistrationClicked() {{
        showModalDialog(
            '{Escape(Glossary["RequestAppRegistration"])}', 
            '{Escape(Glossary["RequestAppRegistration_Details"])}',
            '{Escape(Glossary["Close"])}',
            null, 
            function () {{
                $('#ClientID').prop('readonly', false);
                $('#ClientSecret').prop('readonly', false);
            }},
            null, 
            {{ hideCloseButtonInHeader: true }});
    }}

    function handleServerURLChanged() {{
        var currentServerUrl = $('#ServerURL').val();
        var currentlyUsesCloud = currentServerUrl.toLowerCase() === 'https://cloudimanage.com' || currentServerUrl.toLowerCase().endsWith('.cloudimanage.com');
        var previouslyUsedCloud = previousServerUrl.toLowerCase() === 'https://cloudimanage.com' || previousServerUrl.toLowerCase().endsWith('.cloudimanage.com');

        if (currentlyUsesCloud !== previouslyUsedCloud) {{
            // The server URL has changed between cloud and on-prem
            $('#ClientID').val('');
            $('#ClientSecret').val('');
        }}

        $('#ClientID').prop('readonly', currentlyUsesCloud && $('#ClientID').val() === '');
        $('#ClientSecret').prop('readonly', currentlyUsesCloud && $('#ClientSecret').val() === '');
        $('#requestAppRegistrationButton').toggle(currentlyUsesCloud);

        previousServerUrl = currentServerUrl;
    }}
</script>
";

            // This gets the same treatment as ClientID, so both credentials are required together
            // on cloud.
            ClientSecret.ValidationRules = ClientSecret.ValidationRules?.Prepend(IsAppRegistrationRequired(nameof(ClientSecret), Glossary["Error_Required_AppRegistration"])).ToArray();

            // Inserting at index 0 puts the URL field ahead of the inherited fields. The
            // assignment inside the call also sets the ServerURL property that the connector
            // reads. The default is the cloud root URL, so a new form starts in cloud mode.
            Fields.Insert(0, ServerURL = new TextField(nameof(ServerURL))
            {
                SettingName = nameof(ServerURL),
                DisplayName = Glossary["ServerURL"],
                Value = "https://cloudimanage.com",
                ValidationRules = new[]
                    {
                        RuleFactory.IsRequired(nameof(ServerURL), Glossary["Error_Required"]),
                        RuleFactory.IsURL(nameof(ServerURL), Glossary["Error_ServerURL_Invalid"]),
                    },
            });
        }

        /// <summary>
        /// Only single quotes are escaped, for example "Don't" becomes "Don\'t", which is enough to
        /// keep the text inside a single-quoted JS literal.
        /// </summary>
        private static string Escape(string text)
        {
            return text.Replace("'", "\\'");
        }

        /// <summary>
        /// A field is in error when the URL is the cloud root, or its lowercased form ends in
        /// ".cloudimanage.com", and the field is empty. A URL ending in ".cloudimanage.com" with a
        /// blank ClientID fails, and any other host passes. The C# side also requires a non-blank
        /// URL and treats whitespace-only values as empty.
        /// </summary>
        private static FieldValidationRule IsAppRegistrationRequired(string field, string errorMessage)
        {
            // https://imanage.com/developer/refer_oauth/1_request_reg.html#richview-modal-21248-7

            return new FieldValidationRule
            {
                ErrorConditionJs = $"(ServerURL.toLowerCase() === 'https://cloudimanage.com' || ServerURL.toLowerCase().endsWith('.cloudimanage.com')) && (!{field} || {field}.length === 0)",
                ErrorConditionCSharp = e => !string.IsNullOrWhiteSpace(e.context["ServerURL"])
                    && (string.Equals(e.context["ServerURL"], "https://cloudimanage.com", StringComparison.OrdinalIgnoreCase) || e.context["ServerURL"].EndsWith(".cloudimanage.com", StringComparison.OrdinalIgnoreCase))
                    && string.IsNullOrWhiteSpace(e.context[field]),
                ErrorMessage = errorMessage,
            };
        }
    }
}
