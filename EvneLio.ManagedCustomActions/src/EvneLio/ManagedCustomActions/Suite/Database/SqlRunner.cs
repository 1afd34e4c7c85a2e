using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using EvneLio.Utilities;
using ShareScan.Core.SqlLocalDbTools;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  /// <summary>
  /// Runs the script file or command text of one DatabaseInstallParameters, batch by batch (batches
  /// are split on GO lines). A LocalDB server is started through SqlLocalDbManager and reached by
  /// its named pipe. Any failure is thrown.
  /// </summary>
  internal class SqlRunner
  {
    private readonly ILogger logger;
    private readonly DatabaseInstallParameters installParameters;

    public SqlRunner(ILogger logger, DatabaseInstallParameters installParameters)
    {
      this.logger = logger;
      this.installParameters = installParameters;
    }

    public void RunScripts()
    {
      var sqlText = installParameters.SqlFile != null ? File.ReadAllText(installParameters.SqlFile) : installParameters.SqlCommandText;
      if (string.IsNullOrWhiteSpace(sqlText))
        throw new InvalidOperationException("No SQL file or command text to run!");

      // Null unless the server is LocalDB.
      var localDbManager = SqlLocalDbManager.GetInstance(installParameters);
      var connectionId = localDbManager?.StartServer() ?? 0;
      try
      {
        RunBatches(localDbManager?.NamedPipeName ?? installParameters.SqlServername, sqlText);
      }
      finally
      {
        localDbManager?.StopServer(connectionId);
      }
    }

    private void RunBatches(string dataSource, string sqlText)
    {
      var builder = new SqlConnectionStringBuilder
      {
        DataSource = dataSource,
        InitialCatalog = installParameters.DbCatalog,
      };
      if (installParameters.IsInstallUserWindowsAuthenticated)
      {
        builder.IntegratedSecurity = true;
      }
      else
      {
        builder.UserID = installParameters.DbInstallUsername;
        builder.Password = installParameters.DbInstallPassword;
      }

      using (var connection = new SqlConnection(builder.ConnectionString))
      {
        connection.InfoMessage += (sender, e) => logger.LogInfo(e.Message);
        connection.Open();

        // Only command text runs in one transaction; a script file (Backup.sql, Restore.sql, a
        // schema) runs as written, since BACKUP and RESTORE are not allowed inside a transaction.
        var transaction = installParameters.SqlCommandUseTransaction && installParameters.SqlFile == null
          ? connection.BeginTransaction()
          : null;
        try
        {
          foreach (var batch in Regex.Split(sqlText, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
          {
            if (string.IsNullOrWhiteSpace(batch))
              continue;

            using (var command = connection.CreateCommand())
            {
              command.CommandText = batch;
              command.CommandTimeout = installParameters.CommandTimeout;
              command.Transaction = transaction;
              AddParameters(command);
              command.ExecuteNonQuery();
            }
          }

          transaction?.Commit();
        }
        catch (Exception)
        {
          transaction?.Rollback();
          throw;
        }
        finally
        {
          transaction?.Dispose();
        }
      }
    }

    /// <summary>
    /// The additional parameters as @Name, and the service user as @userName, @userPassword and
    /// @winAuth (the names DatabaseClient.ExecuteSql gives scripts), each only where the batch uses it.
    /// </summary>
    private void AddParameters(SqlCommand command)
    {
      foreach (var parameter in installParameters.AdditionalSqlParameters)
        AddIfUsed(command, parameter.Key, parameter.Value);

      AddIfUsed(command, "userName", installParameters.DbServiceUsername);
      AddIfUsed(command, "userPassword", installParameters.DbServiceUserPassword);
      AddIfUsed(command, "winAuth", installParameters.IsServiceUserWindowsAuthenticated);
    }

    private static void AddIfUsed(SqlCommand command, string name, object value)
    {
      if (Regex.IsMatch(command.CommandText, "@" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
        command.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
    }
  }
}
