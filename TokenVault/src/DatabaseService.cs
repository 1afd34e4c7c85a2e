using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.Data;
using TokenVault.RepositoryMeta;

namespace TokenVault;

/// <summary>
/// Service class for access to SQL database.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// The short timeout of database operations used for responsive user experience.
    /// </summary>
    private readonly TimeSpan shortTimeout;

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseService"/> class.
    /// </summary>
    /// <param name="options">General server options.</param>
    public DatabaseService(IOptions<GeneralOptions> options)
    {
        shortTimeout = TimeSpan.FromSeconds(options.Value.DatabaseShortTimeout);
    }

    /// <summary>
    /// Checks if the ‘securityadmin’ fixed server level role exists in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the role exists.</returns>
    public bool SecurityAdminServerLevelRoleExist(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data:{connectionData}");
        const string sqlQuery = "SELECT 1 FROM sys.server_principals WHERE type = 'R' AND name='securityadmin' AND is_fixed_role=1";
        // The role lives at server level, so the query always runs against the master catalog
        // whatever catalog the caller configured.
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if a login by the given name exists in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <param name="loginName">Login name to check.</param>
    /// <returns>True if the login exists.</returns>
    public bool DoesLoginExist(ConnectionData connectionData, string loginName)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data:{connectionData}, LoginName:{loginName}");
        const string sqlQuery = "SELECT 1 FROM sys.syslogins WHERE [name] = @loginName";
        // The login name goes in as a parameter, not concatenated, so quotes in it cannot alter
        // the statement.
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery, new SqlParameter("@loginName", loginName));
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the logged in principal has ‘Alter any login’ right in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the principal has the right.</returns>
    public bool HasAlterAnyLoginRight(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT 1 FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'ALTER ANY LOGIN'";
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the logged in principal has ‘Create any database’ right in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the principal has the right.</returns>
    public bool HasCreateAnyDatabaseRight(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT 1 FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'CREATE ANY DATABASE'";
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the logged in principal has ‘Alter any user’ right in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the principal has the right.</returns>
    public bool HasAlterAnyUserRight(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT 1 FROM fn_my_permissions(NULL, 'database') WHERE permission_name = 'ALTER ANY USER'";
        // fn_my_permissions with 'database' scope reports rights in the connected database, which
        // here is master, not the configured catalog.
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the catalog exists in the database server.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the database exists.</returns>
    public bool IsCatalogExists(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT 1 FROM sys.sysdatabases WHERE name = @catalog";
        // The catalog name is read from the original connection data before the override, while
        // the query itself runs in master.
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery, new SqlParameter("@catalog", connectionData.Catalog));
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the logged in principal is a ‘db_owner’ in the database.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the principal is ‘db_owner’.</returns>
    public bool IsDbOwner(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT CASE WHEN IS_ROLEMEMBER ('db_owner') = 1 THEN 1 ELSE 0 END AS dbowner";
        // Role membership is checked in the configured catalog, unlike the login-level checks that
        // switch to master.
        var returnValue = ExecuteBooleanQuery(connectionData, sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the logged in principal is a ‘loginmanager’ in the database server’s ‘master’ database.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the principal is ‘loginmanager’.</returns>
    public bool IsLoginManager(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        const string sqlQuery = "SELECT CASE WHEN IS_ROLEMEMBER ('loginmanager') = 1 THEN 1 ELSE 0 END AS loginmanager";
        var returnValue = ExecuteBooleanQuery(connectionData.OverrideCatalog("master"), sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Checks if the database server is an Azure SQL database.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the database server is an Azure SQL.</returns>
    public bool IsAzureSql(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        // Engine edition 5 is the value this check treats as Azure SQL; any other edition yields
        // false.
        const string sqlQuery = "SELECT CASE WHEN SERVERPROPERTY('EngineEdition') = 5 THEN 1 ELSE 0 END AS azureSql";
        var returnValue = ExecuteBooleanQuery(connectionData, sqlQuery);
        log.ReturnValue = returnValue.ToString();
        return returnValue;
    }

    /// <summary>
    /// Generates the database migration script based on the given parameters.
    /// </summary>
    /// <param name="migrationData">Old database version and version specific data.</param>
    /// <returns>The migration SQL script.</returns>
    public string CreateMigrationSqlScript(MigrationData migrationData)
    {
        var script = new StringBuilder();
        // Every value placed inside a literal goes through EscapeQuotes or qt, because the script
        // is built as text and not parameterised.
        script.AppendLine($"PRINT 'Data migration has been started for {migrationData.OldDatabaseVersion}...'");

        if (!string.IsNullOrWhiteSpace(migrationData.NetDocumentsRegion))
        {
            // The NOT EXISTS guard keeps an existing Region row per NetDocuments connector, so
            // running the script twice inserts at most one such row.
            script.AppendLine(@$"
PRINT 'Migrating NetDocuments ''Region'' setting to the database: {EscapeQuotes(migrationData.NetDocumentsRegion)}'

INSERT INTO [dbo].[Settings] ([PluginID],[Name],[Value])
SELECT [ID], 'Region', {qt(migrationData.NetDocumentsRegion)} FROM [dbo].[Connectors] c
WHERE c.[PluginName]='NetDocuments' AND NOT EXISTS (SELECT * FROM [dbo].[Settings] s WHERE s.[PluginID]=c.[Id] AND s.[Name]='Region')");
        }
        else
        {
            // Doubled quotes are the Transact-SQL escape; the printed text reads: There's no
            // NetDocuments 'Region' setting to migrate.
            script.AppendLine("PRINT 'There''s no NetDocuments ''Region'' setting to migrate.'");
        }

        // A null Domains or SettingFields array is skipped, although the initializers declare them
        // non-null.
        if (migrationData.Domains != null)
        {
            foreach (var domain in migrationData.Domains)
            {
                // Domain rows have no existence guard, so rerunning the script adds duplicate
                // domains.
                script.AppendLine(@$"
PRINT 'Migrating Active Directory domain: {EscapeQuotes(domain.ToString())}'
INSERT INTO [dbo].[ActiveDirectoryDomains] ([Name],[Server],[BaseDN],[UserName],[Password])
VALUES ({qt(domain.Name)},{qt(domain.Server)},{qt(domain.BaseDN)},{qt(domain.UserName)},{qt(domain.Password)})");
            }
        }

        if (migrationData.SettingFields != null)
        {
            foreach (var setting in migrationData.SettingFields)
            {
                // When ShouldEncryptValue is set, the PRINT line shows a placeholder in place of
                // the value, but the INSERT still writes setting.Value.
                script.AppendLine(@$"
PRINT 'Migrating configuration setting: {EscapeQuotes(setting.SettingName)}={(setting.ShouldEncryptValue ? "--- encrypted ---" : EscapeQuotes(setting.Value))}'
INSERT INTO [dbo].[Settings] ([Name],[Value],[PluginID])
VALUES ({qt(setting.SettingName)},{qt(setting.Value)},NULL)");
            }
        }

        script.AppendLine("PRINT 'Data migration has been completed.'");

        return script.ToString();
    }

    /// <summary>
    /// Checks if the specified user has full read/write permissions on the database.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the user has all the permissions.</returns>
    public bool UserHasReadWritePermissionsOnDatabase(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        // The count is 5 only when all five listed permissions are present, since each permission
        // appears once in the result.
        const string sqlQuery = @"SELECT COUNT(*) from sys.fn_my_permissions(null, 'DATABASE') WHERE permission_name in ('CONNECT', 'SELECT', 'DELETE', 'INSERT', 'UPDATE')";
        var permissionCount = ExecuteScalar<int>(connectionData, sqlQuery);
        log.ReturnValue = permissionCount.ToString();
        return permissionCount == 5;
    }

    /// <summary>
    /// Checks if the specified user has full read/write permissions on all the tables in the database.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the user has all the permissions on all the tables.</returns>
    public bool UserHasReadWritePermissionsOnAllTables(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        var tableNames = new[] { "ActiveDirectoryDomains", "Administrators", "AdministratorGroups", "Cache", "ClientConnectorPermissions", "Clients", "Connectors", "DatabaseVersions", "DataProtectionKeys", "RefreshTokens", "ServerNodes", "Settings", "Users", "Users2" };
        // Each subquery yields one row; a missing table counts as a full 4 so that it does not
        // fail the check.
        var childQueries = tableNames.Select(tableName =>
            // If object does not exists, number of privileges should be 4 and all of them should be 'true'
            $@"SELECT
                    (CASE WHEN OBJECT_ID('dbo.{tableName}') IS NOT NULL 
	                    THEN (SELECT COUNT(*) FROM sys.fn_my_permissions('dbo.{tableName}', 'OBJECT') WHERE (subentity_name IS NULL OR subentity_name = '') AND permission_name IN ('INSERT', 'SELECT', 'UPDATE', 'DELETE'))
                        ELSE 4
                    END) AS permissionCount");
        // With 14 tables the sum must be 56; any missing table-level permission lowers it.
        var sqlQuery = "SELECT SUM(permissionCount) FROM (" + string.Join(" UNION ALL ", childQueries) + ") AS PC";
        var permissionCount = ExecuteScalar<int>(connectionData, sqlQuery);
        log.ReturnValue = permissionCount.ToString();
        return permissionCount == tableNames.Length * 4;
    }

    /// <summary>
    /// Checks if the specified user has DENY privileges on the database tables or not.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <returns>True if the user has no DENY privileges on the database tables.</returns>
    public bool UserHasReadWritePermissionsOnAllObjects(ConnectionData connectionData)
    {
        using var log = Logger.CreateFunctionLogger($"Connection data: {connectionData}");
        // Any DENY on an object for the original login makes the count nonzero and the check
        // false.
        const string sqlQuery = @"SELECT COUNT(*)
                                FROM sys.database_permissions AS p 
                                JOIN sys.database_principals AS l ON p.grantee_principal_id = l.principal_id
                                JOIN sys.sysobjects O ON p.major_id = O.id
                                WHERE l.name=ORIGINAL_LOGIN() AND p.permission_name in ('CONNECT', 'SELECT', 'DELETE', 'INSERT', 'UPDATE') AND p.state_desc='DENY'";
        var permissionCount = ExecuteScalar<int>(connectionData, sqlQuery);
        log.ReturnValue = permissionCount.ToString();
        return permissionCount == 0;
    }

    /// <summary>
    /// Clears all database connection and database authentication token caches for all related connection pools.
    /// </summary>
    public void ClearAllPools()
    {
        SqlConnection.ClearAllPools();
        // Clearing both pools and cached Azure AD tokens makes the next connection authenticate
        // again with current credentials.
        ActiveDirectoryAuthenticationProvider.ClearUserTokenCache();
    }

    /// <summary>
    /// Executes a Transact-SQL statement that returns a typed value from the database service and returns true if the value is 1.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <param name="sqlQuery">Transact-SQL Command statement.</param>
    /// <param name="parameters">List of parametersspecific to the Transact-SQL Command.</param>
    /// <returns>True if the execution result is 1.</returns>
    private static bool ExecuteBooleanQuery(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters) => ExecuteScalar<int?>(connectionData, sqlQuery, parameters) == 1;

    /// <summary>
    /// Executes a Transact-SQL statement that returns a typed value from the database service.
    /// </summary>
    /// <typeparam name="TFieldType">The field type to retrun.</typeparam>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <param name="sqlQuery">Transact-SQL Command statement.</param>
    /// <param name="parameters">List of parametersspecific to the Transact-SQL Command.</param>
    /// <returns>The result of the executed query.</returns>
    private static TFieldType? ExecuteScalar<TFieldType>(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
        using var sqlConnection = connectionData.ToSqlConnection();
        sqlConnection.Open();
        using var sqlCommand = sqlConnection.CreateCommand();
        sqlCommand.CommandText = sqlQuery;
        sqlCommand.CommandTimeout = connectionData.CommandTimeout;
        sqlCommand.Parameters.AddRange(parameters);
        var result = sqlCommand.ExecuteScalar();
        // DBNull maps to default; the cast needs the scalar's runtime type to match TFieldType,
        // otherwise it throws.
        return result is DBNull ? default : (TFieldType)result;
    }
    private TFieldType? ExecuteScalarWithShortTimeout<TFieldType>(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
        // The source cancels after the short timeout, which ends both the query and the delay
        // task.
        using var cancellationTokenSource = new CancellationTokenSource(shortTimeout);
        // WhenAny returns whichever finishes first; on timeout the delay task is cancelled, so the
        // outer GetResult throws a cancellation exception rather than returning default.
        return Task.WhenAny(
            ExecuteScalarAsync<TFieldType>(connectionData, sqlQuery, parameters, cancellationTokenSource.Token),
            Task.Run(async () =>
            {
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationTokenSource.Token);
                return default(TFieldType);
            })
        ).GetAwaiter().GetResult().GetAwaiter().GetResult();
    }

    private static async Task<TFieldType?> ExecuteScalarAsync<TFieldType>(ConnectionData connectionData, string sqlQuery, SqlParameter[] parameters, CancellationToken cancellationToken)
    {
        using var connection = connectionData.ToSqlConnection();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = sqlQuery;
        command.CommandTimeout = connectionData.CommandTimeout;
        if (parameters != null)
            command.Parameters.AddRange(parameters);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return result is DBNull ? default : (TFieldType)result;
    }

    /// <summary>
    /// Executes a Transact-SQL statement against the database service.
    /// </summary>
    /// <param name="connectionData">Datbase connection settings.</param>
    /// <param name="sqlQuery">Transact-SQL Command statement.</param>
    /// <param name="parameters">List of parametersspecific to the Transact-SQL Command.</param>
    private static void ExecuteNonQuery(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
        using var sqlConnection = connectionData.ToSqlConnection();
        sqlConnection.Open();
        using var sqlCommand = sqlConnection.CreateCommand();
        sqlCommand.CommandText = sqlQuery;
        sqlCommand.CommandTimeout = connectionData.CommandTimeout;
        sqlCommand.Parameters.AddRange(parameters);
        sqlCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts quotes around a string or returns the string 'NULL' without quotes if it's null.
    /// </summary>
    /// <param name="value">The string to deal with.</param>
    /// <returns>Quoted value or the string 'NULL'.</returns>
    internal static string qt(string value)
    {
        // A null value becomes the unquoted keyword NULL, so the column gets SQL NULL rather than
        // an empty string.
        return value == null ? "NULL" : ("'" + EscapeQuotes(value) + "'");
    }

    /// <summary>
    /// Doubles the single quotes in a string so it can be placed inside a quoted Transact-SQL literal.
    /// </summary>
    /// <param name="value">The string to deal with.</param>
    /// <returns>The escaped value or an empty string if it's null.</returns>
    private static string EscapeQuotes(string? value)
    {
        // Null becomes an empty string here, unlike qt, which keeps SQL NULL.
        return value?.Replace("'", "''") ?? string.Empty;
    }

    /// <summary>
    /// Database migration parameters.
    /// </summary>
    public class MigrationData
    {
        /// <summary>
        /// Active Directory domains to migrate to the new database version.
        /// </summary>
        public ActiveDirectoryDomain[] Domains { get; init; } = null!;

        /// <summary>
        /// NetDocuments connector's region parameter's value to migrate to the new database.
        /// </summary>
        public string? NetDocumentsRegion { get; init; }

        /// <summary>
        /// The old database version...
        /// </summary>
        public Version OldDatabaseVersion { get; init; } = null!;

        /// <summary>
        /// Setting records that were stored as configurations in the server's ini file before the migration.
        /// </summary>
        public TokenVault.Connectors.SettingField[] SettingFields { get; init; } = null!;
    }
}
