/*
 * Validates the SQL Server connection and permission prerequisites of an install. Each public
 * Check method asks DatabaseClient one or more questions, or asks DatabasePatcherClient for
 * LocalDB connect checks, and throws a ValidationException carrying an InstallerTextId on the
 * first failed requirement; otherwise it returns normally. Runtime checks first build a
 * ConnectionData through OverrideCredentials with the runtime credentials, while admin checks use
 * the connection data as given. LocalDB connections skip the catalog, schema, login and sysadmin
 * queries. Their connect check needs the patcher passed to the two-argument constructor.
 */
using System;
using System.Linq;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  public class DatabaseChecker : DatabaseSyntaxChecker
  {
    /// <summary>
    /// Created by both constructors, so it is never null; it serves every non-LocalDB query.
    /// </summary>
    private readonly DatabaseClient databaseClient;
    private readonly DatabasePatcherClient databasePatcher;

    public DatabaseChecker(ILogger logger)
      : base(logger)
    {
      this.databaseClient = new DatabaseClient(logger);
      // With this constructor any connect check against a LocalDB connection fails with
      // IDS_ERROR_SQLCONNECT, because CheckConnectRight turns the missing-patcher exception into a
      // failed result.
      this.databasePatcher = null; // optional except for the check of LocalDB
    }

    public DatabaseChecker(ILogger logger, DatabasePatcherClient databasePatcher)
      : base(logger)
    {
      this.databaseClient = new DatabaseClient(logger);
      this.databasePatcher = databasePatcher;
    }

    /// <summary>
    /// Runs the shared connect check with the connection data's own credentials; the traced
    /// argument is the admin credentials' string form.
    /// </summary>
    public void CheckAdminConnectRight(ConnectionData connectionData)
    {
      using (var tracer = new StackTracer(this.Logger, connectionData.AdminCredentials.ToString()))
      {
        this.CheckConnectRight(connectionData);
        tracer.ReturnValue(true);
      }
    }

    public void CheckAdminIsSecurityAdmin(ConnectionData connectionData)
    {
      using (var tracer = new StackTracer(this.Logger))
      {
        // The query runs against master and is true only when the server returns exactly 1 for
        // membership in securityadmin.
        var isSecurityAdmin = this.databaseClient.IsSecurityAdmin(connectionData);
        if (!isSecurityAdmin)
        {
          // The second argument, false, is passed to this validation exception only; its effect
          // lies in ValidationException.
          throw new ValidationException(InstallerTextId.IDS_WARNING_SECADMIN, false);
        }

        tracer.ReturnValue(isSecurityAdmin);
      }
    }

    public void CheckAdminRightsForCatalog(ConnectionData connectionData, bool isDatabaseCreationAllowed)
    {
      using (var tracer = new StackTracer(this.Logger))
      {
        // An existing catalog needs ownership and a missing one needs creation rights, so the two
        // branches test different permissions.
        if (this.databaseClient.IsCatalogExists(connectionData))
        {
          // IsDbOwner connects to the catalog itself, which is only possible after the existence
          // check has passed.
          if (!this.databaseClient.IsDbOwner(connectionData))
          {
            throw new ValidationException(InstallerTextId.IDS_ERROR_DBOWNER);
          }
        }
        else
        {
          if (isDatabaseCreationAllowed)
          {
            if (!this.databaseClient.HasCreateAnyDatabaseRight(connectionData))
            {
              throw new ValidationException(InstallerTextId.IDS_ERROR_DBCREATOR);
            }
          }
          else
          {
            // When creating a database is not allowed, a missing catalog fails at once, whatever
            // the admin's server rights are.
            throw new ValidationException(InstallerTextId.IDS_ERROR_CATALOG_NOT_EXISTS);
          }
        }

        tracer.ReturnValue(true);
      }
    }

    public void CheckAdminRightsForUser(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new StackTracer(this.Logger, runtimeCredentials.ToString()))
      {
        var hasAlterAnyLoginRight = this.databaseClient.HasAlterAnyLoginRight(connectionData);
        // The check passes when the admin can alter logins, or when the runtime credentials
        // already reach the catalog. The second query runs only if the first is false. A
        // SqlException in that query counts as false rather than escaping.
        if (!(hasAlterAnyLoginRight || this.databaseClient.CanConnectToCatalog(connectionData.OverrideCredentials(runtimeCredentials))))
        {
          throw new ValidationException(InstallerTextId.IDS_ERROR_SECADMIN);
        }

        tracer.ReturnValue(true);
      }
    }

    public void CheckRuntimeConnectRight(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new StackTracer(this.Logger, runtimeCredentials.ToString()))
      {
        // The reassignment makes the connect check run with the runtime credentials instead of the
        // admin ones.
        connectionData = connectionData.OverrideCredentials(runtimeCredentials);
        this.CheckConnectRight(connectionData);
        tracer.ReturnValue(true);
      }
    }

    public void CheckRuntimeUserRights_ShareScan(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new StackTracer(this.Logger, runtimeCredentials.ToString()))
      {
        connectionData = connectionData.OverrideCredentials(runtimeCredentials);

        // The connect check comes first, so an unreachable server reports IDS_ERROR_SQLCONNECT
        // before any catalog or permission error.
        this.CheckConnectRight(connectionData);

        if (!connectionData.IsLocalDb())
        {
          // Catalog must already exists
          if (!this.databaseClient.IsCatalogExists(connectionData))
          {
            throw new ValidationException(InstallerTextId.IDS_ERROR_SQLCONN2);
          }

          // Permissions are checked before the schema, so a user lacking rights gets
          // IDS_ERROR_USERRIGHTS rather than a schema error.
          this.CheckAllRightsForeCopyUser(connectionData);
          this.CheckSchemaForeCopyUser(connectionData);
        }

        tracer.ReturnValue(true);
      }
    }

    public void CheckRuntimeUserIsNotSysAdmin(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new StackTracer(this.Logger, runtimeCredentials.ToString()))
      {
        // Asks through the unmodified connection data whether the runtime login holds sysadmin.
        // The && order means the role query only runs for a login that exists on a non-LocalDB
        // server.
        if (!connectionData.IsLocalDb() && this.DoesLoginExist(connectionData, runtimeCredentials) && this.databaseClient.IsSysAdmin(connectionData, runtimeCredentials))
        {
          throw new ValidationException(InstallerTextId.IDS_ERROR_SYSADMIN);
        }
      }
    }

    public void CheckCurrentUserIsNotSysAdmin(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new StackTracer(this.Logger, runtimeCredentials.ToString()))
      {
        // Connects with the runtime credentials and asks the server about the connected login
        // itself, so no existence check is needed.
        if (!connectionData.IsLocalDb() && this.databaseClient.IsSysAdmin(connectionData.OverrideCredentials(runtimeCredentials)))
        {
          throw new ValidationException(InstallerTextId.IDS_ERROR_SYSADMIN);
        }
      }
    }

    public bool DoesLoginExist(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      var result = false;

      // Returns false for LocalDB without sending any query.
      if (!connectionData.IsLocalDb())
      {
        result = this.databaseClient.DoesLoginExist(connectionData, runtimeCredentials);
      }

      return result;
    }


    private void CheckAllRightsForeCopyUser(ConnectionData connectionData)
    {
      const string SelectConnectInsertDeleteUpdateExecute = "SELECT,CONNECT,INSERT,DELETE,UPDATE,EXECUTE";
      var expectedPermissions = SelectConnectInsertDeleteUpdateExecute.Split(',');

      var actualPermissions = this.databaseClient.GetPermissions_ShareScan(connectionData);

      // The comparison ignores case, and Except yields distinct names. For example, actual
      // {CONNECT, select, INSERT} leaves DELETE, UPDATE, EXECUTE missing; those are logged, then
      // the validation fails.
      var missingPermissions = expectedPermissions.Except(actualPermissions, StringComparer.InvariantCultureIgnoreCase).ToArray();
      if (missingPermissions.Any())
      {
        this.Logger.LogMessage("Missing permissions: " + string.Join(", ", missingPermissions));
        throw new ValidationException(InstallerTextId.IDS_ERROR_USERRIGHTS);
      }
    }

    private void CheckConnectRight(ConnectionData connectionData)
    {
      var result = false;
      try
      {
        // Any exception in either branch, including the missing-patcher one thrown here, is caught
        // below and becomes a false result.
        if (connectionData.IsLocalDb())
        {
          if (this.databasePatcher == null)
          {
            this.Logger.LogMessage("Database Patcher not set!");
            throw new InvalidOperationException("Database Patcher not set!");
          }

          result = this.databasePatcher.HasConnectRightLocalDb(connectionData);
        }
        else
        {
          result = this.databaseClient.HasConnectRight(connectionData);
        }
      }
      catch (Exception ex)
      {
        result = false;
        this.Logger.LogMessage("CheckConnectRight failed: " + ex.Message);
      }

      if (!result)
      {
        // Every connect failure, whether refused, thrown or caused by a missing patcher, surfaces
        // as this one text id; the cause is only in the log.
        throw new ValidationException(InstallerTextId.IDS_ERROR_SQLCONNECT);
      }
    }


    private void CheckSchemaForeCopyUser(ConnectionData connectionData)
    {
      var result = false;
      try
      {
        // A null, empty or whitespace version means the version procedure is absent or returned
        // nothing, and counts as a missing schema.
        result = !string.IsNullOrWhiteSpace(this.databaseClient.GetShareScanDbVersion(connectionData));
      }
      catch (Exception ex)
      {
        result = false;
        this.Logger.LogMessage("CheckSchemaForeCopyUser failed: " + ex.Message);
      }

      if (!result)
      {
        throw new ValidationException(InstallerTextId.IDS_ERROR_SCHEMA);
      }
    }
  }
}
