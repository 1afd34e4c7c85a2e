/*
 * Lists authorization providers to choose from, each with its ID and its display and plugin names.
 */
namespace TokenVault.Models
{
    public class SelectAuthorizationProviderModel
    {
        public AuthorizationProviderDescription[] Providers { get; init; }
    }

    public class AuthorizationProviderDescription
    {
        public int ID { get; init; }

        public string DisplayName { get; init; }

        public string PluginName { get; init; }
    }
}
