/*
 * Builds a DatabasePatcherClient from suite properties. It requires a non-blank SETUPSUPPORTDIR
 * and throws InvalidDataException otherwise. The SQL directory is the Database subfolder of that
 * path, and the support directory itself is used when the subfolder is absent. The found ShareScan
 * version is passed through unchecked.
 */
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

using System.IO;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
	class DatabasePatcherClientFactory
	{
		readonly ISuiteWrapper suiteWrapper;
		readonly ILogger logger;

		public DatabasePatcherClientFactory(ISuiteWrapper suiteWrapper, ILogger logger)
		{
			this.suiteWrapper = suiteWrapper;
			this.logger = logger;
		}

		public DatabasePatcherClient Create()
		{
			string setupSupportDir = suiteWrapper.GetProperty(SuiteProperty.SETUPSUPPORTDIR);
			logger.LogMessage("SETUPSUPPORTDIR: " + setupSupportDir);

			if (string.IsNullOrWhiteSpace(setupSupportDir))
				throw new InvalidDataException("Empty SETUPSUPPORTDIR!");

			string sqlFileDir = Path.Combine(setupSupportDir, "Database");

			// If SETUPSUPPORTDIR is C:\Setup and C:\Setup\Database is missing, the SQL files are
			// looked up directly in C:\Setup, and a warning is logged.
			if (!Directory.Exists(sqlFileDir))
			{
				logger.LogWarning($"SQL file directory \"{sqlFileDir}\" does not exist. Using SETUPSUPPORTDIR (\"{setupSupportDir}\") as SQL folder.");
				sqlFileDir = setupSupportDir;
			}

			logger.LogMessage("Directory of accessory SQL files: " + sqlFileDir);

			string foundVersion = suiteWrapper.GetProperty(SuiteProperty.Found_ShareScanVersion);
			logger.LogMessage("Found_ShareScanVersion: " + foundVersion);

			return new DatabasePatcherClient(logger, sqlFileDir, foundVersion);
		}
	}
}
