using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IUserRepository
    {
        /// <summary>
        /// Finds user with ID specified.
        /// </summary>
        User Get(int id);

        /// <summary>
        /// Adds new user into database, if user with userPrincipalName
        /// supplied does not exist yet.
        /// </summary>
        User GetOrAdd(string userPrincipalName, string domainName, string samAccountName, string email);

        IEnumerable<User> FindBySamAccountName(string samAccountName);

        User FindByUserPrincipalName(string userPrincipalName);

        IEnumerable<User> GetAll();

        /// <summary>
        /// Deletes a user by id.
        /// </summary>
        void Delete(int userId);
    }
}
