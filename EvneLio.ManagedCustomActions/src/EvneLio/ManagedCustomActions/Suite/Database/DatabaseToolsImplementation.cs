using System;
using System.IO;
using System.Linq;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  /// <summary>
  /// Bodies of the DatabaseTools entry points. The Verify* and Check* steps report a failed check
  /// through ErrorDialogHandler (the UIErr_* properties); the other steps throw, which makes the
  /// handler return InstallFailure.
  /// </summary>
  internal class DatabaseToolsImplementation
  {
    private static readonly string[] SystemCatalogs = { "master", "model", "msdb", "tempdb" };

    /// <summary>
    /// The SA password typed for a new local server: not empty, typed twice alike, and strong
    /// enough for the server's password policy (8 characters, 3 of upper, lower, digit, other).
    /// </summary>
    public void CheckCustomSAPassword(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        if (suiteWrapper.GetBoolProperty(SuiteProperty.UILocalSQL_UseDefaultSAPwd))
          return;

        var password = suiteWrapper.GetProperty(SuiteProperty.SAUserPw) ?? string.Empty;
        if (password.Length == 0)
          throw new ValidationException(InstallerTextId.IDS_ERROR_EMPTYPASSWORD);
        if (password != suiteWrapper.GetProperty(SuiteProperty.UILocalSQL_SAUserPwRT))
          throw new ValidationException(InstallerTextId.IDS_ERROR_PASSWORDMISMATCH);

        var categories = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) };
        if (password.Length < 8 || categories.Count(category => password.Any(category)) < 3)
          throw new ValidationException(InstallerTextId.IDS_ERROR_PWDSTRENGTH);
      });
    }

    public void CopyDB(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForMaster(SuiteWrapperExtensions.CommandTimeout.Long);
      var patcher = new DatabasePatcherClientFactory(suiteWrapper, logger).Create();
      var copied = patcher.CopyDatabase(connectionData,
        suiteWrapper.GetProperty(SuiteProperty.DBName), suiteWrapper.GetProperty(SuiteProperty.DBNameTarget));
      ThrowIfFailed(copied, "Copying the database");
    }

    public void CreateCatalog(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName(SuiteWrapperExtensions.CommandTimeout.Long);
      new DatabaseClient(logger).CreateCatalog(connectionData.OverrideCatalog("master"), connectionData.Catalog);
    }

    /// <summary>
    /// Runs DBSQLFile, or else the text of DBSQLScript, in the catalog DBName; the runtime user is
    /// passed to the script as @userName, @userPassword and @winAuth.
    /// </summary>
    public void ExecuteSql(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName(SuiteWrapperExtensions.CommandTimeout.Long);
      var sqlFile = suiteWrapper.GetProperty(SuiteProperty.DBSQLFile);
      var sqlScript = suiteWrapper.GetProperty(SuiteProperty.DBSQLScript);

      if (connectionData.IsLocalDb())
      {
        var patcher = new DatabasePatcherClientFactory(suiteWrapper, logger).Create();
        var sqlText = string.IsNullOrWhiteSpace(sqlFile) ? sqlScript : File.ReadAllText(sqlFile);
        ThrowIfFailed(patcher.ExecuteSql(connectionData, sqlText), "Executing SQL");
      }
      else if (!string.IsNullOrWhiteSpace(sqlFile))
      {
        new DatabaseClient(logger).ExecuteSqlFile(connectionData, sqlFile, suiteWrapper.ReadRuntimeCredentials());
      }
      else
      {
        new DatabaseClient(logger).ExecuteSql(connectionData, sqlScript, suiteWrapper.ReadRuntimeCredentials());
      }
    }

    /// <summary>
    /// Lists the catalogs that hold a host product schema version, separated by "|" (a character no
    /// catalog name may contain).
    /// </summary>
    public void FillCatalogOtions(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForMaster();
      var databaseClient = new DatabaseClient(logger);
      var catalogs = databaseClient.GetCatalogs(connectionData)
        .Where(catalog => !SystemCatalogs.Contains(catalog, StringComparer.InvariantCultureIgnoreCase))
        .Where(catalog => !string.IsNullOrWhiteSpace(ReadShareScanDbVersion(databaseClient, connectionData.OverrideCatalog(catalog), logger)))
        .ToArray();
      suiteWrapper.SetProperty(SuiteProperty.UICat_ExistingShareScanCatalogList, string.Join("|", catalogs));
    }

    public void GetShareScanDBVersion(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var version = ReadDbVersion(suiteWrapper, logger, (client, connectionData) => client.GetShareScanDbVersion(connectionData));
      suiteWrapper.SetProperty(SuiteProperty.Feat_ShareScanDatabase_VersionFound, version);
    }

    /// <summary>
    /// The host product version of the catalog, as the TokenVault setup reads it (its database feature).
    /// </summary>
    public void GetShareScanDBVersion_TV(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var version = ReadDbVersion(suiteWrapper, logger, (client, connectionData) => client.GetShareScanDbVersion(connectionData));
      suiteWrapper.SetProperty(SuiteProperty.Feat_Database_VersionFound, version);
    }

    public void GetTokenVaultDBVersion(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var version = ReadDbVersion(suiteWrapper, logger, (client, connectionData) => client.GetTokenVaultDbVersion(connectionData));
      suiteWrapper.SetProperty(SuiteProperty.Feat_Database_VersionFound, version);
    }

    /// <summary>
    /// Found_SACreds tells whether the SA properties, or else Windows authentication, reach the
    /// server; with Windows authentication SAAuth becomes "Win".
    /// </summary>
    public void GuessDbAdminCreds(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForMaster();
      var databaseClient = new DatabaseClient(logger);
      var found = databaseClient.CanConnectToCatalog(connectionData);
      if (!found && !connectionData.AdminCredentials.IsWindowsAuthenticated)
      {
        connectionData.AdminCredentials = new AdminCredentials { IsWindowsAuthenticated = true };
        found = databaseClient.CanConnectToCatalog(connectionData);
        if (found)
          suiteWrapper.SetProperty(SuiteProperty.SAAuth, "Win");
      }

      suiteWrapper.SetProperty(SuiteProperty.Found_SACreds, found);
    }

    /// <summary>
    /// Installs the schema script DBSQLFile into the catalog DBName, with the runtime user, when the
    /// database feature is being installed; a LocalDB database gets its server name licensed.
    /// </summary>
    public void InstallDB(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      if (!suiteWrapper.IsDatabaseInstalling())
      {
        logger.LogMessage("Database feature is not installed.");
        return;
      }

      var connectionData = suiteWrapper.ReadConnectionDataForDbName(SuiteWrapperExtensions.CommandTimeout.Long);
      var patcher = new DatabasePatcherClientFactory(suiteWrapper, logger).Create();
      var installed = patcher.InstallShareScanDatabaseSchema(connectionData, suiteWrapper.ReadRuntimeCredentials(),
        suiteWrapper.GetProperty(SuiteProperty.DBSQLFile));
      ThrowIfFailed(installed, "Installing the database schema");

      if (connectionData.IsLocalDb())
        ThrowIfFailed(patcher.UpgradeLocalDbLicense(connectionData), "Licensing the LocalDB server");
    }

    /// <summary>
    /// The name of a LocalDB database is fixed; on another server it may be edited.
    /// </summary>
    public void SetDBNameIsEditable(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName();
      suiteWrapper.SetProperty(SuiteProperty.Upg_DBName_IsEditable, !connectionData.IsLocalDb());
    }

    /// <summary>
    /// Backs up the catalog DBName into Upg_LocalDB_BackupPath; when that is empty, into a file in
    /// the temp folder, whose path is then stored there for the restore.
    /// </summary>
    public void Upg_LocalDatabase_Backup(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName(SuiteWrapperExtensions.CommandTimeout.Long);
      var backupPath = suiteWrapper.GetProperty(SuiteProperty.Upg_LocalDB_BackupPath);
      if (string.IsNullOrWhiteSpace(backupPath))
      {
        backupPath = Path.Combine(Path.GetTempPath(), connectionData.Catalog + ".bak");
        suiteWrapper.SetProperty(SuiteProperty.Upg_LocalDB_BackupPath, backupPath);
      }

      var patcher = new DatabasePatcherClientFactory(suiteWrapper, logger).Create();
      ThrowIfFailed(patcher.BackupDatabase(connectionData, backupPath), "Backing up the database");
    }

    /// <summary>
    /// Restores Upg_LocalDB_BackupPath into the catalog UICat_DBNameRestore, for the runtime user.
    /// Restore.sql restores the catalog it connects to, so a missing catalog is created first.
    /// </summary>
    public void Upg_LocalDatabase_Restore(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName(SuiteWrapperExtensions.CommandTimeout.Long)
        .OverrideCatalog(suiteWrapper.GetProperty(SuiteProperty.UICat_DBNameRestore));
      new DatabaseClient(logger).CreateCatalog(connectionData.OverrideCatalog("master"), connectionData.Catalog);
      var patcher = new DatabasePatcherClientFactory(suiteWrapper, logger).Create();
      var restored = patcher.RestoreDatabase(connectionData, suiteWrapper.ReadRuntimeCredentials(),
        suiteWrapper.GetProperty(SuiteProperty.Upg_LocalDB_BackupPath));
      ThrowIfFailed(restored, "Restoring the database");
    }

    public void VerifyDBNameTarget(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
        new DatabaseSyntaxChecker(logger).CheckCatalogSyntax(suiteWrapper.ReadConnectionDataForDbNameTarget()));
    }

    /// <summary>
    /// The runtime user must not be sysadmin; the admin must be able to create its login, or it
    /// must reach the catalog already; an existing login must connect and not be sysadmin either.
    /// On LocalDB, where the checker skips logins and roles, the runtime user must connect.
    /// </summary>
    public void VerifyDBUser(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        var connectionData = suiteWrapper.ReadConnectionDataForDbName();
        var runtimeCredentials = suiteWrapper.ReadRuntimeCredentials();
        var checker = CreateChecker(suiteWrapper, logger, connectionData);
        if (connectionData.IsLocalDb())
        {
          checker.CheckRuntimeConnectRight(connectionData, runtimeCredentials);
          return;
        }

        checker.CheckRuntimeUserIsNotSysAdmin(connectionData, runtimeCredentials);
        checker.CheckAdminRightsForUser(connectionData, runtimeCredentials);
        if (checker.DoesLoginExist(connectionData, runtimeCredentials))
        {
          checker.CheckRuntimeConnectRight(connectionData, runtimeCredentials);
          checker.CheckCurrentUserIsNotSysAdmin(connectionData, runtimeCredentials);
        }
      });
    }

    public void VerifyDBUser_ShareScan(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        var connectionData = suiteWrapper.ReadConnectionDataForDbName();
        CreateChecker(suiteWrapper, logger, connectionData)
          .CheckRuntimeUserRights_ShareScan(connectionData, suiteWrapper.ReadRuntimeCredentials());
      });
    }

    public void VerifySAUser(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        var connectionData = suiteWrapper.ReadConnectionDataForMaster();
        if (!connectionData.AdminCredentials.IsWindowsAuthenticated && string.IsNullOrWhiteSpace(connectionData.AdminCredentials.User))
          throw new ValidationException(InstallerTextId.IDS_ERROR_EMPTYUSERNAME);

        CreateChecker(suiteWrapper, logger, connectionData).CheckAdminConnectRight(connectionData);
      });
    }

    /// <summary>
    /// The catalog DBName must be a valid name, and the admin must own it, or may create it when
    /// the database feature is being installed.
    /// </summary>
    public void VerifySAUserForCatalog(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        var connectionData = suiteWrapper.ReadConnectionDataForDbName();
        var checker = CreateChecker(suiteWrapper, logger, connectionData);
        checker.CheckCatalogSyntax(connectionData);
        checker.CheckAdminRightsForCatalog(connectionData, suiteWrapper.IsDatabaseInstalling());
      });
    }

    public void VerifySAUserForSecAdmin(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
      {
        var connectionData = suiteWrapper.ReadConnectionDataForMaster();
        CreateChecker(suiteWrapper, logger, connectionData).CheckAdminIsSecurityAdmin(connectionData);
      });
    }

    public void VerifySQLServerHost(ISuiteWrapper suiteWrapper, ILogger logger)
    {
      ReportFailedCheck(suiteWrapper, logger, () =>
        new DatabaseSyntaxChecker(logger).CheckSqlServerName(suiteWrapper.ReadConnectionDataForMaster()));
    }

    /// <summary>
    /// A check that fails shows its page through the suite's error properties, as FileSystemTools does.
    /// </summary>
    private static void ReportFailedCheck(ISuiteWrapper suiteWrapper, ILogger logger, Action checks)
    {
      try
      {
        checks();
      }
      catch (Exception e)
      {
        new ErrorDialogHandler(suiteWrapper, logger).HandleException(e);
      }
    }

    /// <summary>
    /// A LocalDB server is checked through the patcher, as MigrationTools does.
    /// </summary>
    private static DatabaseChecker CreateChecker(ISuiteWrapper suiteWrapper, ILogger logger, ConnectionData connectionData)
    {
      return connectionData.IsLocalDb()
        ? new DatabaseChecker(logger, new DatabasePatcherClientFactory(suiteWrapper, logger).Create())
        : new DatabaseChecker(logger);
    }

    /// <summary>
    /// The version of the catalog DBName, or empty when that catalog does not exist.
    /// </summary>
    private static string ReadDbVersion(ISuiteWrapper suiteWrapper, ILogger logger, Func<DatabaseClient, ConnectionData, string> readVersion)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbName();
      var databaseClient = new DatabaseClient(logger);
      return databaseClient.IsCatalogExists(connectionData) ? readVersion(databaseClient, connectionData) ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Null for a catalog the admin can't read.
    /// </summary>
    private static string ReadShareScanDbVersion(DatabaseClient databaseClient, ConnectionData connectionData, ILogger logger)
    {
      try
      {
        return databaseClient.GetShareScanDbVersion(connectionData);
      }
      catch (System.Data.SqlClient.SqlException ex)
      {
        logger.LogMessage($"Catalog {connectionData.Catalog} skipped: {ex.Message}");
        return null;
      }
    }

    private static void ThrowIfFailed(bool succeeded, string step)
    {
      if (!succeeded)
        throw new InvalidOperationException(step + " failed.");
    }
  }
}
