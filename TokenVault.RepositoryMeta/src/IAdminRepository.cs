/*
 * Declares the store of administrators, who are either users or directory groups. It covers
 * registering and unregistering each kind, listing them, setting a user's AdminStatus and checking
 * whether any admins exist.
 */
using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IAdminRepository
    {
        bool AreThereAnyAdmins();

        IEnumerable<AdministratorGroup> GetAdminGroups();

        IEnumerable<Administrator> GetAdminUsers();

        void RegisterAdminGroup(AdministratorGroup group);

        void RegisterAdminUser(Administrator user);

        /// <summary>
        /// Tries to implicitly register user as administrator.
        /// </summary>
        bool TryRegisterAdminUser(string userPrincipalName);

        void UnregisterAdminGroup(int adminGroupID);

        void UnregisterAdminUser(int userID);

        /// <summary>
        /// The optional except arrays carry group and user IDs to leave out of the check, and both
        /// default to null.
        /// </summary>
        bool AreThereAnyAdminsFor(
            bool azureActiveDirectory, 
            int[] exceptGroups = null, 
            int[] exceptUsers = null
            );

        void SetUserAdminStatus(
            int userID,
            AdminStatus adminStatus
            );
    }
}
