/*
 * Runs database maintenance steps for the installer by filling in a DatabaseInstallParameters and
 * handing it to a SqlRunner. Each public method starts from CreateConnectionDataArguments, which
 * copies server, catalog, admin credentials, timeout and the found version. It then adds one of
 * three script sources: an inline command, a file under sqlFileDir, or an embedded resource, plus
 * any named SQL parameters. LaunchDatabasePatcher then validates the parameters and runs them.
 * Calls share only the logger, directory and version fixed at construction, so they can be made in
 * any order.
 */
using EvneLio.Utilities;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
	public class DatabasePatcherClient
	{
		readonly string sqlFileDir;
		readonly string versionFound;
		readonly ILogger logger;

		public DatabasePatcherClient(ILogger logger, string sqlFileDir, string versionFound)
		{
			this.logger = logger;
			this.sqlFileDir = sqlFileDir;
			this.versionFound = versionFound;
		}

		public bool UpgradeLocalDbLicense(ConnectionData connectionData)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData);
			// The value is taken from the server's own @@SERVERNAME when the procedure executes,
			// so the stored LocalDbServerName matches whichever instance the connection reaches.
			databaseInstallParameters.SqlCommandText = "EXEC [ShareScan].[LicenseData_Set] @dataKey = N'LocalDbServerName', @dataValue = @@SERVERNAME";

			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool BackupDatabase(ConnectionData connectionData, string backupPath)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData);
			databaseInstallParameters.SqlFile = Path.Combine(sqlFileDir, "Backup.sql");
			// Backup.sql receives the destination through the named parameter "BackupTo" rather
			// than as literal text.
			databaseInstallParameters.AdditionalSqlParameters.Add("BackupTo", backupPath);

			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool RestoreDatabase(ConnectionData connectionData, RuntimeCredentials runtimeCredentials, string restoreFrom)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData);
			// Restore also sets the service account, unlike backup, which runs with the admin
			// credentials only.
			databaseInstallParameters.DbServiceUsername = runtimeCredentials.User;
			databaseInstallParameters.DbServiceUserPassword = runtimeCredentials.Password;
			databaseInstallParameters.IsServiceUserWindowsAuthenticated = runtimeCredentials.IsWindowsAuthenticated;
			databaseInstallParameters.SqlFile = Path.Combine(sqlFileDir, "Restore.sql");
			databaseInstallParameters.AdditionalSqlParameters.Add("RestoreFrom", restoreFrom);

			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool CopyDatabase(ConnectionData connectionData, string sourceCatalog, string targetCatalog)
		{
			// The command runs in master, and the source and target catalogs are passed only as
			// parameters.
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData.OverrideCatalog("master"));
			databaseInstallParameters.SqlCommandText = GetSqlFileFromResource("CopyDatabase.master.sql");
			databaseInstallParameters.SqlCommandUseTransaction = false;
			databaseInstallParameters.AdditionalSqlParameters.Add("TargetCatalog", targetCatalog);
			databaseInstallParameters.AdditionalSqlParameters.Add("SourceCatalog", sourceCatalog);
			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool InstallShareScanDatabaseSchema(ConnectionData connectionData, RuntimeCredentials runtimeCredentials, string sqlFile)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData);
			databaseInstallParameters.DbServiceUsername = runtimeCredentials.User;
			databaseInstallParameters.DbServiceUserPassword = runtimeCredentials.Password;
			databaseInstallParameters.IsServiceUserWindowsAuthenticated = runtimeCredentials.IsWindowsAuthenticated;
			databaseInstallParameters.SqlFile = sqlFile;
			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool ExecuteSql(ConnectionData connectionData, string sqlCommandText)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData);
			databaseInstallParameters.SqlCommandText = sqlCommandText;
			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		public bool HasConnectRightLocalDb(ConnectionData connectionData)
		{
			var databaseInstallParameters = CreateConnectionDataArguments(connectionData.OverrideCatalog("master"));
			// Only an exception makes this return false. No query result is read here, so the
			// boolean reports whether the run completed.
			databaseInstallParameters.SqlCommandText = "SELECT '1' FROM fn_my_permissions(NULL, 'server') WHERE permission_name = 'CONNECT SQL'";

			return LaunchDatabasePatcher(databaseInstallParameters);
		}

		/// <summary>
		/// Service credentials stay unset here; only restore and schema install fill them in
		/// afterwards. A null AdminCredentials throws here, before LaunchDatabasePatcher's try
		/// block, so the exception reaches the caller.
		/// </summary>
		private DatabaseInstallParameters CreateConnectionDataArguments(ConnectionData connectionData)
		{
			return new DatabaseInstallParameters()
			{
				SqlServername = connectionData.ServerHost,
				DbCatalog = connectionData.Catalog,
				DbInstallUsername = connectionData.AdminCredentials.User,
				DbInstallPassword = connectionData.AdminCredentials.Password,
				IsInstallUserWindowsAuthenticated = connectionData.AdminCredentials.IsWindowsAuthenticated,
				CommandTimeout = connectionData.CommandTimeout,
				VersionFound = versionFound
			};
		}

		/// <summary>
		/// Validation sits inside the try, so a blank server or catalog produces false rather than
		/// an exception. Failures are written to both the Windows event log and the logger. The
		/// finally line always reports the elapsed time, for example "Patching database failed (in
		/// 3.47 sec)."
		/// </summary>
		private bool LaunchDatabasePatcher(DatabaseInstallParameters installParameters)
		{
			var success = true;

			var stopWatch = Stopwatch.StartNew();
			try
			{
				ValidateInstallParameters(installParameters);
				var sqlRunner = new SqlRunner(logger, installParameters);
				sqlRunner.RunScripts();
			} catch(Exception ex)
			{
				success = false;
				EventLog.WriteEntry("ShareScanTools", ex.ToString(), EventLogEntryType.Error);
				logger.LogError("ERROR: " + ex.ToString());
			} finally
			{
				logger.LogInfo($"Patching database {(success ? "succeeded" : "failed")} (in {stopWatch.Elapsed.TotalSeconds:F2} sec).");
			}

			return success;
		}

		/// <summary>
		/// The resource name is this type's namespace plus ".Sql." plus fileName, for example
		/// "EvneLio.ManagedCustomActions.Suite.Database.Sql.CopyDatabase.master.sql". If no
		/// resource matches, the null stream makes StreamReader throw, and that exception escapes
		/// CopyDatabase.
		/// </summary>
		private string GetSqlFileFromResource(string fileName)
		{
			string sqlCommand;

			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType().Namespace + ".Sql." + fileName))
			{
				using (TextReader reader = new StreamReader(stream))
					sqlCommand = reader.ReadToEnd();
			}

			return sqlCommand;
		}

		/// <summary>
		/// Empty or whitespace-only values count as missing; the exceptions carry the names
		/// "sqlSrv" and "dbName".
		/// </summary>
		private static void ValidateInstallParameters(DatabaseInstallParameters installParameters)
		{
			if (string.IsNullOrWhiteSpace(installParameters.SqlServername))
				throw new ArgumentNullException("sqlSrv");

			if (string.IsNullOrWhiteSpace(installParameters.DbCatalog))
				throw new ArgumentNullException("dbName");
		}
	}
}
