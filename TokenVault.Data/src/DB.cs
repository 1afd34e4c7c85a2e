/*
 * An Entity Framework Core context for SQL Server that exposes every vault table used by the
 * repositories. It also stores ASP.NET Core Data Protection keys. Either constructor sets the
 * connection string, which is only checked when the context is first configured.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;

public class DB : DbContext, IDataProtectionKeyContext
{
    private readonly string? connectionString;

    public DB(string connectionString)
    {
        this.connectionString = connectionString;
    }

    public DB(DbContextOptions<DB> options, ConnectionData connectionData)
        : base(options)
    {
        // A null connectionData leaves the string null, so the failure appears at first use, not
        // here.
        connectionString = connectionData?.GetConnectionString();
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // EF Core calls OnConfiguring for every instance, including ones built with options, so a
        // missing string always throws here.
        if (connectionString == null)
        {
            throw new TokenVaultDatabaseConnectionException();
        }

        optionsBuilder.UseSqlServer(connectionString);
    }

    public DbSet<ActiveDirectoryDomain> ActiveDirectoryDomains { get; set; }
    public DbSet<AdministratorGroup> AdministratorGroups { get; set; }
    public DbSet<Client> Clients { get; set; }
    public DbSet<Connector> ConnectorEntities { get; set; }
    public DbSet<RefreshToken> RefreshTokenEntities { get; set; }
    public DbSet<User> UserEntities { get; set; }
    public DbSet<UserSecret> PasscodeEntities { get; set; }
    public DbSet<ServerNode> ServerNodes { get; set; }
    public DbSet<Setting> SettingEntities { get; set; }

    /// <summary>
    /// Required by IDataProtectionKeyContext, which stores Data Protection keys in this table.
    /// </summary>
    public DbSet<DataProtectionKey>? DataProtectionKeys { get; set; }
}
