using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IActiveDirectoryDomainRepository
    {
        void AddOrUpdate(ActiveDirectoryDomain domain);

        /// <param name="id">ID of domain to exclude, if updating existing domain.</param>
        bool IsNameUnique(int id, string name);

        IEnumerable<ActiveDirectoryDomain> GetAllDomains();

        ActiveDirectoryDomain GetById(int id);

        ActiveDirectoryDomain GetByName(string name);

        /// <summary>
        /// Removes domains by name, not by id.
        /// </summary>
        void Remove(string[] names);
    }
}
