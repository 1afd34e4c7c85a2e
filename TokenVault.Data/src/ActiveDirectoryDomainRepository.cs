/*
 * Stores Active Directory domain records through the shared DB context. A zero Id tells inserts
 * from updates, name lookups ignore case by upper-casing both sides, and removal stages every
 * deletion before one save.
 */
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;
public class ActiveDirectoryDomainRepository : IActiveDirectoryDomainRepository
{
    private readonly DB db;

    public ActiveDirectoryDomainRepository(DB db)
    {
        this.db = db;
    }

    /// <summary>
    /// An Id of 0 marks a new record. After SaveChanges, the database-generated key is read from
    /// the tracked entry and written back to the domain.
    /// </summary>
    public void AddOrUpdate(ActiveDirectoryDomain domain)
    {
        using FunctionLogger log = Logger.CreateFunctionLogger($"id: {domain.Id}, name: {domain.Name}, server: {domain.Server}, baseDN: {domain.BaseDN}, userName: {domain.UserName}");
        if (domain.Id == 0)
        {
            var entry = this.db.ActiveDirectoryDomains.Add(domain);
            this.db.SaveChanges();

            domain.Id = entry.Entity.Id;

            log.ReturnValue = "Success, created new - ID: " + domain.Id;
        }
        else
        {
            this.db.ActiveDirectoryDomains.Update(domain);
            this.db.SaveChanges();

            log.ReturnValue = "Success, updated";
        }
    }

    public IEnumerable<ActiveDirectoryDomain> GetAllDomains()
    {
        using FunctionLogger log = Logger.CreateFunctionLogger();
        // Count runs its own query, and the returned set is not materialized, so each enumeration
        // by the caller queries again.
        log.ReturnValue = this.db.ActiveDirectoryDomains.Count().ToString() + " domains";
        return this.db.ActiveDirectoryDomains;
    }

    public ActiveDirectoryDomain? GetById(int id)
    {
        return db.ActiveDirectoryDomains.SingleOrDefault(d => d.Id == id);
    }

    public ActiveDirectoryDomain? GetByName(string name)
    {
        name = name.ToUpper();
        // Both sides are upper-cased, so "corp" finds "CORP". If two names differ only in case,
        // SingleOrDefault throws instead of returning one.
        return db.ActiveDirectoryDomains.SingleOrDefault(d => d.Name.ToUpper() == name);
    }

    public bool IsNameUnique(int id, string name)
    {
        name = name.ToUpper();
        // The row with the given id is excluded, so domain 5 may be saved as "Corp" when only
        // domain 5 is already named "CORP".
        return !db.ActiveDirectoryDomains.Any(d => d.Id != id && d.Name.ToUpper() == name);
    }

    public void Remove(string[] names)
    {
        using var log = Logger.CreateFunctionLogger("domains: " + string.Join(", ", names));

        foreach (var name in names)
        {
            // Unlike GetByName, this compares the name as given, without upper-casing.
            var domain = db.ActiveDirectoryDomains.FirstOrDefault(d => d.Name == name);
            if (domain != null)
            {
                log.Verbose($"Deleting domain ({domain})");
                db.ActiveDirectoryDomains.Remove(domain);
            }
            else
            {
                log.Warning($"Deleting domain failed (domain: {name}). Domain is missing.");
            }
        }

        // A single save commits all staged removals together. Unknown names are only logged.
        db.SaveChanges();
        log.ReturnValue = "Succees";
    }
}
