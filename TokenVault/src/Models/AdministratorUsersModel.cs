/*
 * View data for listing administrator users, with flags telling the view whether Azure AD and
 * on-premises AD are supported.
 */
using TokenVault.RepositoryMeta;

namespace TokenVault.Models
{
    public class AdministratorUsersModel
    {
        public Administrator[] Administrators { get; init; }

        public bool SupportAzureAD { get; init; }

        public bool SupportOnPremAD { get; init; }
    }
}
