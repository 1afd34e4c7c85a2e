/*
 * Domain management views: a list of Active Directory domains and an edit form with grouped
 * fields, both defaulting to empty arrays and both carrying the shared settings flags.
 */
using System;
using TokenVault.Connectors;
using TokenVault.RepositoryMeta;

namespace TokenVault.Models
{
    public class ManageDomainsModel : SettingsModelBase
    {
        public ActiveDirectoryDomain[] Domains { get; init; } = Array.Empty<ActiveDirectoryDomain>();
    }

    public class DomainEditModel : SettingsModelBase
    {
        public int Id { get; init; }

        public SettingFieldGroup[] FieldGroups { get; init; } = Array.Empty<SettingFieldGroup>();
    }
}
