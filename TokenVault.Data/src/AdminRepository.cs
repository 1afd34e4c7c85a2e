/*
 * Tracks who may administer the vault in two ways: as rows in AdministratorGroups, and as users
 * whose AdminStatus is Implicit or Explicit. The lookups differ in which status counts.
 * TryRegisterAdminUser bootstraps the first administrator: it rechecks inside a transaction that
 * holds an exclusive lock on the Users table, so only one caller can become that first
 * administrator. Every method shares the one injected DB context, and each change is saved
 * immediately.
 */
using Microsoft.EntityFrameworkCore;

using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;

public class AdminRepository : IAdminRepository
{
    private readonly DB db;

    public AdminRepository(DB db)
    {
        this.db = db;
    }

    /// <summary>
    /// Any registered group counts, whatever its domain.
    /// </summary>
    public bool AreThereAnyAdmins()
    {
        using var log = Logger.CreateFunctionLogger();
        // Only AdminStatus.Explicit counts here; Implicit accounts do not, unlike
        // AreThereAnyAdminsFor.
        var ret = db.AdministratorGroups.Any()
               || db.UserEntities.Any(u => u.AdminStatus.HasValue && u.AdminStatus.Value == AdminStatus.Explicit);

        log.ReturnValue = ret.ToString();
        return ret;
    }

    /// <summary>
    /// Splits administrators by directory. A group with a null Domain counts as Azure, and so does
    /// a user with both Domain and SamAccountName null. Example: with azureActiveDirectory true and
    /// exceptUsers [7], if the only such administrator is user 7, the result is false.
    /// </summary>
    public bool AreThereAnyAdminsFor(bool azureActiveDirectory, int[] exceptGroups, int[] exceptUsers)
    {
        // Null arrays become empty, so Contains and the logged Join both work.
        exceptGroups ??= [];
        exceptUsers ??= [];

        using var log = Logger.CreateFunctionLogger($"azureActiveDirectory: {azureActiveDirectory}, exceptGroups: [{string.Join(',', exceptGroups.Select(g => g.ToString()))}], exceptUsers: [{string.Join(',', exceptUsers.Select(u => u.ToString()))}]");
        var ret = db.AdministratorGroups.Any(g => (g.Domain == null) == azureActiveDirectory && !exceptGroups.Contains(g.Id))
               || db.UserEntities.Any(u =>
                                            (u.AdminStatus == AdminStatus.Implicit || u.AdminStatus == AdminStatus.Explicit)
                                          && (u.Domain == null && u.SamAccountName == null) == azureActiveDirectory
                                          && !exceptUsers.Contains(u.Id));

        log.ReturnValue = ret.ToString();
        return ret;
    }

    public IEnumerable<AdministratorGroup> GetAdminGroups()
    {
        using var log = Logger.CreateFunctionLogger();
        return this.db.AdministratorGroups;
    }

    public IEnumerable<Administrator> GetAdminUsers()
    {
        // Only Explicit users are listed; Implicit ones are not. The projection maps
        // UserPrincipalName to Name inside the query.
        return this.db.UserEntities.Where(u => u.AdminStatus == AdminStatus.Explicit).Select(u => new Administrator { Id = u.Id, Name = u.UserPrincipalName });
    }

    public void RegisterAdminGroup(AdministratorGroup group)
    {
        using FunctionLogger log = Logger.CreateFunctionLogger("group: " + group);

        // Groups are matched by GroupID, not Id. An existing match is left unchanged, so a
        // different Name or Domain in the argument is not applied.
        var adminGroup = db.AdministratorGroups.FirstOrDefault(x => x.GroupID == group.GroupID);
        if (adminGroup == null)
        {
            // Only Domain, GroupID and Name are copied, so any Id on the argument is ignored and
            // the database assigns one.
            adminGroup = new AdministratorGroup
            {
                Domain = group.Domain,
                GroupID = group.GroupID,
                Name = group.Name
            };

            var entry = db.AdministratorGroups.Add(adminGroup);
            db.SaveChanges();

            log.ReturnValue = $"Success, created new (adminGroupID: {entry.Entity.Id})";
        }
        else
        {
            log.ReturnValue = $"Skipped, already existed (adminGroupID: {adminGroup.Id})";
        }
    }

    public void RegisterAdminUser(Administrator user)
    {
        using FunctionLogger log = Logger.CreateFunctionLogger("user: " + user);

        var userPrincipalName = user.Name;
        // Equality is case-insensitive under the default collation; the name is no pattern.
        var account = db.UserEntities.FirstOrDefault(x => x.UserPrincipalName == userPrincipalName);
        // A new user is created as Explicit. An existing user is promoted to Explicit, whatever
        // status it had before.
        if (account == null)
        {
            account = new User
            {
                AdminStatus = AdminStatus.Explicit,
                UserPrincipalName = userPrincipalName,
                DateCreated = DateTime.UtcNow,
                DateModified = DateTime.UtcNow,
            };

            var entry = db.UserEntities.Add(account);
            db.SaveChanges();

            log.ReturnValue = $"Success, created new user account (userID: {entry.Entity.Id})";
        }
        else
        {
            account.AdminStatus = AdminStatus.Explicit;
            db.SaveChanges();

            log.ReturnValue = $"Success, updated user account (userID: {account.Id})";
        }
    }

    /// <summary>
    /// Returns true when this call registers the first administrator. It also returns true when
    /// another caller got there between the two checks and this user is Explicit. If administrators
    /// already exist at the first check, it returns false without looking at the user.
    /// </summary>
    public bool TryRegisterAdminUser(string userPrincipalName)
    {
        using var log = Logger.CreateFunctionLogger("userPrincipalName: " + userPrincipalName);

        var register = false;
        if (!AreThereAnyAdmins())
        {
            using var trans = db.Database.BeginTransaction();
            // TABLOCKX takes an exclusive lock on the whole Users table, and HOLDLOCK keeps it
            // until the transaction ends. Concurrent callers therefore wait here, one at a time.
            db.Database.ExecuteSqlRaw("SELECT TOP 1 [Id] FROM [dbo].[Users] WITH (TABLOCKX, HOLDLOCK)");

            // This operation must be atomic. Hence we have to check one more time if there are any admins
            if (!db.AdministratorGroups.Any()
             && !db.UserEntities.Any(u => u.AdminStatus.HasValue && u.AdminStatus.Value == AdminStatus.Explicit))
            {
                // RegisterAdminUser saves inside the open transaction, so the insert becomes
                // durable only at Commit.
                RegisterAdminUser(new Administrator() { Name = userPrincipalName });
                log.Info($"There were no registered Token Vault administrators yet. \"{userPrincipalName}\" has been registered as an administrator.");
                register = true;
            }
            else
            {
                // A missing user gives null, which is not Explicit, so the result is false.
                register = db.UserEntities.FirstOrDefault(u => u.UserPrincipalName == userPrincipalName)?.AdminStatus == AdminStatus.Explicit;
            }

            // Commit releases the table lock. If an exception occurs earlier, disposing the
            // uncommitted transaction rolls it back.
            trans.Commit();
        }

        return register;
    }

    /// <summary>
    /// Removal uses the primary key Id, whereas RegisterAdminGroup matches on GroupID.
    /// </summary>
    public void UnregisterAdminGroup(int adminGroupID)
    {
        using FunctionLogger log = Logger.CreateFunctionLogger("adminGroupID: " + adminGroupID);

        var adminGroup = db.AdministratorGroups.FirstOrDefault(x => x.Id == adminGroupID);
        if (adminGroup != null)
        {
            db.AdministratorGroups.Remove(adminGroup);
            db.SaveChanges();
            log.ReturnValue = "Succees";
        }
        else
        {
            log.ReturnValue = "Failed, not found";
        }
    }

    public void UnregisterAdminUser(int userID)
    {
        using FunctionLogger log = Logger.CreateFunctionLogger("userID: " + userID);

        var user = db.UserEntities.FirstOrDefault(x => x.Id == userID);
        if (user != null)
        {
            // The user row is kept, and only the status is cleared, which also drops an Implicit
            // status.
            user.AdminStatus = null;
            db.SaveChanges();
            log.ReturnValue = "Succees";
        }
        else
        {
            log.ReturnValue = "Failed, not found";
        }
    }

    /// <summary>
    /// A missing user is not an error; it is only recorded in the log's return value.
    /// </summary>
    public void SetUserAdminStatus(int userID, AdminStatus adminStatus)
    {
        using var log = Logger.CreateFunctionLogger($"userID: {userID}, adminStatus: {adminStatus}");

        var user = db.UserEntities.FirstOrDefault(u => u.Id == userID);
        if (user != null)
        {
            user.AdminStatus = adminStatus;
            db.SaveChanges();
            log.ReturnValue = "Success";
        }
        else
        {
            log.ReturnValue = "Skipped, user not found";
        }
    }
}
