using System.Collections.Generic;
using TokenVault.Connectors;

namespace TokenVault.RepositoryMeta
{
    /// <summary>
    /// Manages application, plugin and Token Vault Server settings.
    /// </summary>
    public interface ISettingRepository
    {
        IEnumerable<(int PluginID, string AuthProviderID)> GetAuthProviderIDs();

        /// <summary>
        /// Returns the typed setting field for a plugin. A null plugin ID means a global setting.
        /// </summary>
        FieldType Get<FieldType>(
            int? pluginID,
            FieldType field
        ) where FieldType : SettingField;

        string GetValue(int? pluginID, string settingName);

        /// <summary>
        /// Checks if particular connector (authentication provider) allows
        /// account to access Token Vault.
        /// </summary>
        bool IsAuthProviderAvailableFor(int pluginID, string userName);

        void Set(int? pluginID, SettingField field);

        /// <summary>
        /// Set only stages changes, and they are persisted when this is called.
        /// </summary>
        void SaveChanges();
    }
}
