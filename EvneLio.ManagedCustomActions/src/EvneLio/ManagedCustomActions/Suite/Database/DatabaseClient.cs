/*
 * Runs the installer's SQL Server queries through SqlClient. Each public method builds a fixed
 * T-SQL string and passes caller values as SqlParameter. It then calls one private helper:
 * ExecuteBooleanQuery, ExecuteScalar, ExecuteQuery, ExecuteNonQuery, or ExecuteSql for scripts.
 * Every helper opens its own connection from CreateConnection and disposes it before returning, so
 * calls share no connection or transaction state. Server-level lookups go through a copy of the
 * connection data returned by OverrideCatalog with master, while ShareScan and connector-store
 * queries use the catalog given. Each call is wrapped in a OneLineStackTracer that logs its
 * argument and result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  public class DatabaseClient
  {
    private readonly ILogger logger;

    public DatabaseClient(ILogger logger)
    {
      this.logger = logger;
    }

    public bool CanConnectToCatalog(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var result = false;

        try
        {
          var sql = "SELECT 1";
          // SELECT 1 yields 1 once the connection to the catalog opens. A SqlException, such as a
          // refused login or a missing catalog, is logged and gives false; other exception types
          // propagate.
          result = ExecuteBooleanQuery(connectionData, sql);
          tracer.ReturnValue(result);
        }
        catch (SqlException ex)
        {
          tracer.ReturnValue(ex.GetFullErrorMessage());
        }

        return result;
      }
    }

    public void CreateCatalog(ConnectionData connectionData, string catalog)
    {
      using (new OneLineStackTracer(this.logger, "catalog:" + catalog))
      {
        // The existence test uses the parameter, but CREATE DATABASE takes no parameter for the
        // name. The name is therefore put inside brackets with each ] doubled, so a]b becomes
        // [a]]b].
        var sql = "IF NOT EXISTS (SELECT 1 FROM sys.sysdatabases WHERE[name] = @catalog) CREATE DATABASE[" + catalog?.Replace("]", "]]") + "]";
        var sqlParameterCatalog = new SqlParameter("@catalog", catalog);
        this.ExecuteNonQuery(connectionData, sql, sqlParameterCatalog);
      }
    }

    public bool DoesLoginExist(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new OneLineStackTracer(this.logger, "user:" + runtimeCredentials?.User))
      {
        var sql = "SELECT 1 FROM sys.syslogins WHERE [name] = @loginName";
        var sqlParameterLoginName = new SqlParameter("@loginName", runtimeCredentials.User);
        // True only when syslogins holds a row with exactly this name.
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql, sqlParameterLoginName); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    internal bool IsSysAdmin(ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      using (var tracer = new OneLineStackTracer(this.logger, "user:" + runtimeCredentials?.User))
      {
        // With a login argument the function reports that login's membership, returning 1, 0, or
        // NULL for a name the server does not know; NULL ends up false.
        var sql = "SELECT IS_SRVROLEMEMBER('sysadmin', @loginName)";
        var sqlParameterLoginName = new SqlParameter("@loginName", runtimeCredentials.User);
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql, sqlParameterLoginName); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    internal bool IsSysAdmin(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger, "user:" + connectionData.AdminCredentials.User))
      {
        // Without a login argument the membership is that of the login the connection itself uses.
        var sql = "SELECT IS_SRVROLEMEMBER('sysadmin')";
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    public bool DoesShareScanCatalogContainManagerIp(ConnectionData connectionData, string managerIp)
    {
      using (var tracer = new OneLineStackTracer(this.logger, "managerIp:" + managerIp))
      {
        var sql = "SELECT 1 FROM [ShareScan].[ServicesManager] WHERE [ServicesManagerIP] = @managerIp";
        var sqlParameterManagerIp = new SqlParameter("@managerIp", managerIp);
        var result = ExecuteBooleanQuery(connectionData, sql, sqlParameterManagerIp);
        return tracer.ReturnValue(result);
      }
    }

    public void ExecuteSqlFile(ConnectionData connectionData, string scriptPath, RuntimeCredentials runtimeCredentials)
    {
      using (new OneLineStackTracer(this.logger))
      {
        // The whole file is read into memory and handed on unchanged, so the GO splitting and
        // runtime parameters of ExecuteSql apply to it too.
        var sql = File.ReadAllText(scriptPath);
        this.ExecuteSql(connectionData, sql, runtimeCredentials);
      }
    }

    public void ExecuteSql(ConnectionData connectionData, string sqlCommandText, RuntimeCredentials runtimeCredentials = null)
    {
      using (new OneLineStackTracer(this.logger))
      {
        SqlConnection connection = null;
        SqlTransaction transaction = null;
        try
        {
          connection = this.CreateConnection(connectionData);
          // Server informational messages, such as PRINT output, are forwarded to the log while
          // the script runs; the handler is detached in the finally block.
          connection.InfoMessage += this.Connection_OnInfoMessage;

          connection.Open();

          transaction = connection.BeginTransaction();

          // Batches split only where a line of exactly GO is framed by CRLF on both sides. For
          // example, A\r\nGO\r\nB runs as batches A and B, while text with LF-only line ends is
          // sent as one batch.
          var sqlScripts = Regex.Split(sqlCommandText, @"\r\nGO\r\n");
          foreach (var sqlText in sqlScripts)
          {
            using (var command = connection.CreateCommand())
            {
              command.CommandText = sqlText;
              command.CommandTimeout = connectionData.CommandTimeout;
              command.Transaction = transaction;
              // The same three parameters are added to every batch whenever credentials are given,
              // so any batch can refer to @winAuth, @userName and @userPassword.
              if (runtimeCredentials != null)
              {
                command.Parameters.AddWithValue("@winAuth", runtimeCredentials.IsWindowsAuthenticated);
                command.Parameters.AddWithValue("@userName", runtimeCredentials.User);
                command.Parameters.AddWithValue("@userPassword", runtimeCredentials.Password);
              }

              command.ExecuteNonQuery();
            }
          }

          // All batches share one transaction, so a failure in any batch undoes every earlier one.
          transaction.Commit();
        }
        catch (Exception)
        {
          // A transaction the server already aborted has no connection left to roll back on.
          if (transaction?.Connection != null)
            transaction.Rollback();
          throw;
        }
        finally
        {
          transaction?.Dispose();
          if (connection != null)
          {
            connection.InfoMessage -= this.Connection_OnInfoMessage;
            connection.Dispose();
          }
        }
      }
    }

    public string[] GetCatalogs(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT name FROM master.dbo.sysdatabases";
        // Each row's first column becomes one entry.
        var result = this.ExecuteQuery<string>(connectionData.OverrideCatalog(catalog: "master"), sql).ToArray(); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    public int GetManagerCount(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT COUNT(*) FROM [ShareScan].[ServicesManager]";
        var result = this.ExecuteScalar<int>(connectionData, sql);
        return tracer.ReturnValue(result);
      }
    }

    public string[] GetPermissions_ShareScan(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        // Combines the database-level permissions with those on one procedure object; UNION drops
        // names that occur in both lists.
        var sql = "SELECT permission_name FROM fn_my_permissions(NULL, 'database') UNION SELECT permission_name FROM fn_my_permissions('ShareScan.Manager_ID_Get', 'object')";
        var result = this.ExecuteQuery<string>(connectionData, sql).ToArray();
        // Only the joined list goes to the trace; callers get the array.
        tracer.ReturnValue(string.Join(", ", result));
        return result;
      }
    }

    public string GetShareScanDbVersion(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger, connectionData.Catalog))
      {
        // Declared but never assigned when the version procedure is missing, so the final SELECT
        // returns NULL and the method returns null.
        var sql = @"DECLARE @dbversion varchar(30) 
                               IF EXISTS(SELECT 1 FROM sys.objects o INNER JOIN sys.schemas s ON o.schema_id = s.schema_id WHERE s.[name] = 'ShareScan' AND o.[name] = 'DBVersion_GET')
                               BEGIN
                                  EXEC[ShareScan].[DBVersion_Get]
                                  @dbversion = @dbversion OUTPUT
                               END
                               SELECT @dbversion AS 'DBVersion'";
        var result = this.ExecuteScalar<string>(connectionData, sql);
        return tracer.ReturnValue(result);
      }
    }

    public string GetTokenVaultDbVersion(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger, connectionData.Catalog))
      {
        // Picks the newest row by DateCreated and joins its four parts. For example, 5, 2, 0, 17
        // gives 5.2.0.17. Without the table the result is null.
        var sql = @"IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'DatabaseVersions')
                                   SELECT TOP (1) CONCAT([Major], '.', [Minor], '.', [Release], '.', [Build]) As DatabaseVersion
                                   FROM [DatabaseVersions]
                                   ORDER BY DateCreated DESC
                               ELSE
                                   SELECT NULL AS DatabaseVersion";
        var result = this.ExecuteScalar<string>(connectionData, sql);
        return tracer.ReturnValue(result);
      }
    }

    public bool HasAlterAnyLoginRight(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT 1 FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'ALTER ANY LOGIN'";
        // Server-level permissions are read from master and hold only for the login the connection
        // uses.
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql);
        return tracer.ReturnValue(result);
      }
    }

    public bool HasConnectRight(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT 1 FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'CONNECT SQL'";
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql);
        return tracer.ReturnValue(result);
      }
    }

    public bool HasCreateAnyDatabaseRight(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT 1 FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'CREATE ANY DATABASE'";
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql);
        return tracer.ReturnValue(result);
      }
    }

    public bool IsCatalogExists(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT 1 FROM sys.sysdatabases WHERE name = @catalog";
        // The parameter takes the original catalog before the connection is switched to master, so
        // the catalog being tested does not have to exist for the connection to open.
        var sqlParameterCatalog = new SqlParameter("@catalog", connectionData.Catalog);
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql, sqlParameterCatalog); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    public bool IsDbOwner(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        // Membership is checked for the connected user inside this connection's catalog, not in
        // master.
        var sql = "SELECT CASE WHEN IS_MEMBER('db_owner') = 1 THEN 1 ELSE 0 END AS 'isDbOwner'";
        var result = ExecuteBooleanQuery(connectionData, sql);
        return tracer.ReturnValue(result);
      }
    }

    public bool IsSecurityAdmin(ConnectionData connectionData)
    {
      using (var tracer = new OneLineStackTracer(this.logger))
      {
        var sql = "SELECT CASE WHEN IS_SRVROLEMEMBER('securityadmin') = 1 THEN 1 ELSE 0 END AS isSecurityAdmin";
        var result = ExecuteBooleanQuery(connectionData.OverrideCatalog(catalog: "master"), sql); // must be in "master"!
        return tracer.ReturnValue(result);
      }
    }

    /// <summary>
    /// The settings XML of one connector in the connector store; null when the store does not hold it.
    /// </summary>
    public string GetConnectorConfiguration(ConnectionData connectionData, string connectorId)
    {
      using (var tracer = new OneLineStackTracer(this.logger, "connectorId:" + connectorId))
      {
        var sql = "SELECT [Configuration] FROM [ShareScan].[ConnectorStore] WHERE [ConnectorID] = @connectorId";
        var result = this.ExecuteScalar<string>(connectionData, sql, new SqlParameter("@connectorId", connectorId));
        // Only whether a configuration was found is traced, not its XML.
        tracer.ReturnValue(result != null);
        return result;
      }
    }

    public void SetAdvancedSetting(ConnectionData connectionData, string name, string value)
    {
      using (new OneLineStackTracer(this.logger, name + ":" + value))
      {
        // Deleting every row with the name and then inserting one leaves, once both succeed, a
        // single row with this value whether or not the setting existed before.
        var sql = "DELETE FROM [ShareScan].[AdvancedSettings] WHERE [Name] = @name; INSERT INTO [ShareScan].[AdvancedSettings] ([Name], [Value]) VALUES (@name, @value)";
        this.ExecuteNonQuery(connectionData, sql, new SqlParameter("@name", name), new SqlParameter("@value", value));
      }
    }

    private void Connection_OnInfoMessage(object sender, SqlInfoMessageEventArgs e)
    {
      this.logger.LogMessage(e.Source + ":\r\n" + e.Message);
    }

    /// <summary>
    /// Always uses AdminCredentials. Which account actually connects therefore depends on the
    /// ConnectionData the caller passes, for example one returned by OverrideCredentials.
    /// </summary>
    private SqlConnection CreateConnection(ConnectionData connectionData)
    {
      var builder = new SqlConnectionStringBuilder
      {
        DataSource = connectionData.ServerHost,
        InitialCatalog = connectionData.Catalog,
      };
      if (connectionData.AdminCredentials.IsWindowsAuthenticated)
      {
        // Integrated security uses the process's Windows identity and ignores the user and
        // password.
        builder.IntegratedSecurity = true;
      }
      else
      {
        builder.UserID = connectionData.AdminCredentials.User;
        builder.Password = connectionData.AdminCredentials.Password;
      }

      return new SqlConnection(builder.ConnectionString);
    }

    private bool ExecuteBooleanQuery(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
      // True only when the scalar is the int 1. No row gives null, and a NULL value gives default
      // null; both become false, as does 0. The first column must be an int, because ExecuteScalar
      // unboxes it with a cast.
      return ExecuteScalar<int?>(connectionData, sqlQuery, parameters) == 1;
    }

    private IEnumerable<TFieldType> ExecuteQuery<TFieldType>(ConnectionData connectionData, string sqlQuery)
    {
      var result = new List<TFieldType>();
      using (var connection = this.CreateConnection(connectionData))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = sqlQuery;
          command.CommandTimeout = connectionData.CommandTimeout;
          using (var reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              // A NULL field becomes default(TFieldType): null for string, 0 for int.
              var current = default(TFieldType);
              if (!reader.IsDBNull(0))
              {
                current = reader.GetFieldValue<TFieldType>(0);
              }

              result.Add(current);
            }
          }
        }
      }

      return result;
    }

    private TFieldType ExecuteScalar<TFieldType>(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
      var result = default(TFieldType);
      using (var connection = this.CreateConnection(connectionData))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = sqlQuery;
          command.CommandTimeout = connectionData.CommandTimeout;
          foreach (var item in parameters)
          {
            command.Parameters.Add(item);
          }
          
          // Returns the first column of the first row, or null when the query returns no rows.
          var value = command.ExecuteScalar();

          if (!DBNull.Value.Equals(value))
          {
            // A plain unboxing cast, so TFieldType must match the column's SQL type exactly; for
            // example, COUNT(*) is int.
            result = (TFieldType)value;
          }
        }
      }

      return result;
    }

    private void ExecuteNonQuery(ConnectionData connectionData, string sqlQuery, params SqlParameter[] parameters)
    {
      using (var connection = this.CreateConnection(connectionData))
      {
        connection.Open();
        using (var command = connection.CreateCommand())
        {
          command.CommandText = sqlQuery;
          command.CommandTimeout = connectionData.CommandTimeout;
          foreach (var item in parameters)
          {
            command.Parameters.Add(item);
          }

          command.ExecuteNonQuery();
        }
      }
    }
  }
}
