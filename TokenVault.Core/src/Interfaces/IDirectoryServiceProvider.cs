/*
 * Declares directory lookups for administrator users and groups, group membership checks,
 * credential validation and the splitting of down-level logon names.
 */
using System.Collections.Generic;
using TokenVault.RepositoryMeta;

namespace TokenVault.Core.Interfaces
{
  public interface IDirectoryServiceProvider
  {
    IEnumerable<AdministratorGroup> FindGroups(string filter, int maxCount, IEnumerable<AdministratorGroup> excluded);
    IEnumerable<Administrator> FindUsers(string filter, int maxCount, IEnumerable<Administrator> excluded);
    bool UserIsMemberOfAnyGroup(User user, IEnumerable<AdministratorGroup> groups);
    /// <summary>
    /// Both credentials may be null; a null User comes back with a possibly null error message in
    /// the out parameter.
    /// </summary>
    User? ValidateUser(string? userName, string? password, out string? errorMessage);
    (string UserID, string Domain) ParseUserName(string downLevelLogonName);
  }
}
