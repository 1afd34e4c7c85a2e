/*
 * Immutable view data for editing one authorization provider: database ID, display and plugin
 * names, a timestamp string, the provider ID as a password field, grouped setting fields, redirect
 * URI and remove-button visibility.
 */
using Microsoft.Extensions.Configuration;
using TokenVault.Connectors;
using TokenVault.RepositoryMeta;
using TokenVault.Resources;

namespace TokenVault.Models
{
    public class AuthProviderEditModel
    {
        public int DbId { get; init; }

        public string DisplayName { get; init; }

        public string PluginName { get; init; }

        public string Timestamp { get; init; }

        public PasswordField AuthProviderID { get; init; }

        public SettingFieldGroup[] FieldGroups { get; init; }

        public string RedirectURI { get; init; }

        public bool ShowRemoveButton { get; init; }
    }
}
