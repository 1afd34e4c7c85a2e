/*
 * Runs the database custom actions against a separate SQL server process that is started once for
 * the whole collection, passing each one the property table the suite would pass. The fixture
 * finds the repository root and starts the server DLL with dotnet on a free loopback port. It
 * waits for the server's ready line, creates and fills the main catalog, and adds two extra
 * logins, one of them sysadmin. Tests call an entry point through Run, which adds the server and
 * admin properties, checks the return value and returns the table for asserts on error ids,
 * versions and flags, while Scalar reads results directly. All tests share one server, so catalogs
 * and rows made by one test remain for the others.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EvneLio.ManagedCustomActions.Suite;
using EvneLio.ManagedCustomActions.SuiteExtension;
using Xunit;

namespace EvneLio.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from the repository's build output (stubs/SqlServer, built by
    /// the solution before these tests run) on a free port, and installs the product schema stand-in
    /// into the catalog "ShareScan" with the entry points CreateCatalog and InstallDB.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// The admin password is passed to the server at start and to every Run. The runtime
        /// password is given to the catalog's database user at install, and later tests log in with
        /// it.
        /// </summary>
        public const string SaPassword = "Sa-Passw0rd!";
        public const string RuntimePassword = "Runtime-Passw0rd!";
        private readonly Process process;
        /// <summary>
        /// Data directory handed to the server; Dispose deletes it once the process has exited.
        /// </summary>
        private readonly string dataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public string Root { get; }
        public string Server { get; }

        public SqlServerFixture()
        {
            // Walks up from the test output directory until it finds the solution file; if none
            // exists, GetDirectoryName eventually gives null and Path.Combine throws.
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "Security.sln")))
                Root = Path.GetDirectoryName(Root);
            // Takes whichever of the Release and Debug builds exists and was written last; First
            // throws when neither exists.
            var dll = new[] { "Release", "Debug" }.Select(c => Path.Combine(Root, "stubs", "SqlServer", "bin", c, "net10.0", "SqlServer.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();

            // Port 0 lets the OS choose a free port; the listener is stopped again so the server
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{dataDir}\" --sa-password {SaPassword}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string line;
            // Blocks until the server prints a line containing "listening on", or until its output
            // ends, so the setup calls below find it ready.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening on")) { }
            // Both redirected streams are read in the background so the server never stalls on a
            // full output pipe.
            System.Threading.Tasks.Task.Run(() => process.StandardOutput.ReadToEnd());
            System.Threading.Tasks.Task.Run(() => process.StandardError.ReadToEnd());
            // The SQL client's host,port form of the data source.
            Server = "127.0.0.1," + port;

            // Order matters: the catalog must exist before InstallDB loads the schema and creates
            // the runtime user. The two logins go into master through ExecuteSql, with GO lines
            // separating the batches.
            Run(new DatabaseTools().CreateCatalog, CustomActionReturnValue.Success, "ShareScan");
            Run(new DatabaseTools().InstallDB, CustomActionReturnValue.Success, "ShareScan", "Feat_Database=True",
                "DBSQLFile=" + Path.Combine(Root, "stubs", "ProductDatabase", "Schema.sql"), "DBUser=sscan", "DBUserPw=" + RuntimePassword);
            Run(new DatabaseTools().ExecuteSql, CustomActionReturnValue.Success, "master", "DBSQLScript=CREATE LOGIN [low] WITH PASSWORD = 'Low-Passw0rd!'\r\nGO\r\n" +
                "CREATE LOGIN [boss] WITH PASSWORD = 'Boss-Passw0rd!'\r\nGO\r\nALTER SERVER ROLE [sysadmin] ADD MEMBER [boss]");
        }

        /// <summary>Runs an entry point as sa on the catalog, with more Name=Value properties.</summary>
        public Hashtable Run(Func<object, CustomActionReturnValue> entryPoint, CustomActionReturnValue expected, string catalog, params string[] nameValues)
        {
            // Defaults come first and the test's nameValues are appended after them; this is how
            // tests replace SAUser, SAUserPw or SQLsrv. SETUPSUPPORTDIR points at the test output
            // directory.
            return Suite.Run(entryPoint, expected, new[] { "SQLsrv=" + Server, "SAUser=sa", "SAUserPw=" + SaPassword, "DBName=" + catalog,
                "SETUPSUPPORTDIR=" + AppDomain.CurrentDomain.BaseDirectory }.Concat(nameValues).ToArray());
        }

        /// <summary>
        /// Opens its own admin connection on each call and returns the first column of the first
        /// row, so tests can check effects without going through the entry points.
        /// </summary>
        public object Scalar(string catalog, string sql)
        {
            using (var connection = new SqlConnection($"Data Source={Server};Initial Catalog={catalog};User ID=sa;Password={SaPassword}"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Kill, then WaitForExit, so the server has let go of its files before the directory
            // is deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(dataDir, true);
        }
    }

    /// <summary>
    /// The fixture is built once for every class in this collection and disposed after the last
    /// one.
    /// </summary>
    [CollectionDefinition("SQL Server stand-in")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture> { }

    [Collection("SQL Server stand-in")]
    public class DatabaseToolsTests
    {
        private readonly SqlServerFixture sql;
        private readonly DatabaseTools tools = new DatabaseTools();

        public DatabaseToolsTests(SqlServerFixture sql)
        {
            this.sql = sql;
        }

        [Theory]
        [InlineData("sa", SqlServerFixture.SaPassword, null)]
        [InlineData("sa", "wrong", "IDS_ERROR_SQLCONNECT")]
        [InlineData("", "", "IDS_ERROR_EMPTYUSERNAME")]
        public void VerifySAUser_ChecksTheAdminLogin(string user, string password, string error)
        {
            // Success is expected even for a bad login: the failure is reported as an id in
            // UIErr_Text, and a valid login leaves it null.
            Assert.Equal(error, sql.Run(tools.VerifySAUser, CustomActionReturnValue.Success, "master", "SAUser=" + user, "SAUserPw=" + password).Get(SuiteProperty.UIErr_Text));
        }

        [Theory]
        [InlineData("sa", SqlServerFixture.SaPassword, "ShareScan", "False", null)]
        [InlineData("sa", SqlServerFixture.SaPassword, "NewOne", "True", null)]
        [InlineData("sa", SqlServerFixture.SaPassword, "NewOne", "False", "IDS_ERROR_CATALOG_NOT_EXISTS")]
        [InlineData("sscan", SqlServerFixture.RuntimePassword, "ShareScan", "True", "IDS_ERROR_DBOWNER")]
        [InlineData("low", "Low-Passw0rd!", "NewOne", "True", "IDS_ERROR_DBCREATOR")]
        [InlineData("sa", SqlServerFixture.SaPassword, "New?One", "True", "IDS_ERROR_INVALIDCATALOGNAME")]
        public void VerifySAUserForCatalog_NeedsOwnerOrCreatorRights(string user, string password, string catalog, string installing, string error)
        {
            // Cases: an existing catalog passes without creation rights. A new catalog passes only
            // when Feat_Database is True. The runtime login gets IDS_ERROR_DBOWNER on the existing
            // catalog, a login with no server roles cannot create one, and a name containing '?'
            // is rejected.
            var properties = sql.Run(tools.VerifySAUserForCatalog, CustomActionReturnValue.Success, catalog, "Feat_Database=" + installing,
                "SAUser=" + user, "SAUserPw=" + password);
            Assert.Equal(error, properties.Get(SuiteProperty.UIErr_Text));
        }

        [Fact]
        public void VerifySAUserForSecAdmin_WarnsWhenTheAdminIsNoSecurityAdmin()
        {
            // The default admin raises nothing; the login without server roles gets a warning id
            // with the WarningDialog type instead of an error.
            Assert.Null(sql.Run(tools.VerifySAUserForSecAdmin, CustomActionReturnValue.Success, "master").Get(SuiteProperty.UIErr_Text));
            var properties = sql.Run(tools.VerifySAUserForSecAdmin, CustomActionReturnValue.Success, "master", "SAUser=low", "SAUserPw=Low-Passw0rd!");
            Assert.Equal("IDS_WARNING_SECADMIN", properties.Get(SuiteProperty.UIErr_Text));
            Assert.Equal("WarningDialog", properties.Get(SuiteProperty.UIErr_DialogType));
        }

        [Theory]
        [InlineData("sscan", SqlServerFixture.RuntimePassword, "sa", null)]
        [InlineData("newuser", "New-Passw0rd!", "sa", null)]
        [InlineData("boss", "Boss-Passw0rd!", "sa", "IDS_ERROR_SYSADMIN")]
        [InlineData("newuser", "New-Passw0rd!", "low", "IDS_ERROR_SECADMIN")]
        public void VerifyDBUser_RefusesASysAdminOrAUserTheAdminCannotCreate(string user, string password, string admin, string error)
        {
            // With the default admin, both the existing runtime user and an unknown new user are
            // accepted. A sysadmin login is refused as runtime user, and an admin without
            // security-admin rights cannot create the new user.
            var properties = sql.Run(tools.VerifyDBUser, CustomActionReturnValue.Success, "ShareScan", "DBUser=" + user, "DBUserPw=" + password,
                "SAUser=" + admin, "SAUserPw=" + (admin == "sa" ? SqlServerFixture.SaPassword : "Low-Passw0rd!"));
            Assert.Equal(error, properties.Get(SuiteProperty.UIErr_Text));
        }

        [Theory]
        [InlineData("ShareScan", SqlServerFixture.RuntimePassword, null)]
        [InlineData("ShareScan", "wrong", "IDS_ERROR_SQLCONNECT")]
        [InlineData("NoSuchCatalog", SqlServerFixture.RuntimePassword, "IDS_ERROR_SQLCONN2")]
        public void VerifyDBUser_ShareScan_ChecksTheRuntimeUsersRightsInTheCatalog(string catalog, string password, string error)
        {
            // The check connects as the runtime user: a wrong password gives the first connect
            // error, and a catalog that does not exist gives the second.
            var properties = sql.Run(tools.VerifyDBUser_ShareScan, CustomActionReturnValue.Success, catalog, "DBUser=sscan", "DBUserPw=" + password);
            Assert.Equal(error, properties.Get(SuiteProperty.UIErr_Text));
        }

        [Fact]
        public void CreateCatalog_InstallDB_GetTokenVaultDBVersion_InstallTheTokenVaultSchema()
        {
            var schema = Path.Combine(sql.Root, "TokenVault.Data", "TokenVault.sql");
            sql.Run(tools.CreateCatalog, CustomActionReturnValue.Success, "TV");
            // A missing schema file makes InstallDB fail; the version read afterwards is an empty
            // string, not null.
            sql.Run(tools.InstallDB, CustomActionReturnValue.InstallFailure, "TV", "Feat_Database=True", "DBSQLFile=" + schema + ".missing");
            Assert.Equal("", sql.Run(tools.GetTokenVaultDBVersion, CustomActionReturnValue.Success, "TV").Get(SuiteProperty.Feat_Database_VersionFound));

            sql.Run(tools.InstallDB, CustomActionReturnValue.Success, "TV", "Feat_Database=True", "DBSQLFile=" + schema);
            // After a real install the version is four dotted numbers, while the other version
            // entry point finds nothing in this catalog.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", sql.Run(tools.GetTokenVaultDBVersion, CustomActionReturnValue.Success, "TV").Get(SuiteProperty.Feat_Database_VersionFound));
            Assert.Equal("", sql.Run(tools.GetShareScanDBVersion, CustomActionReturnValue.Success, "TV").Get(SuiteProperty.Feat_ShareScanDatabase_VersionFound));
            // A wrong admin password makes CreateCatalog return InstallFailure instead of
            // throwing.
            sql.Run(tools.CreateCatalog, CustomActionReturnValue.InstallFailure, "TV2", "SAUserPw=wrong");
        }

        [Fact]
        public void GetShareScanDBVersion_ReadsTheVersionProcedure_AndFillCatalogOtionsListsItsCatalogs()
        {
            // Both version entry points read the main catalog's version, each into its own
            // property, and a missing catalog gives an empty string. The catalog list holds only
            // the main catalog, even when other tests in the collection have made catalogs without
            // its schema.
            Assert.Equal("7.3.0.0", sql.Run(tools.GetShareScanDBVersion, CustomActionReturnValue.Success, "ShareScan").Get(SuiteProperty.Feat_ShareScanDatabase_VersionFound));
            Assert.Equal("7.3.0.0", sql.Run(tools.GetShareScanDBVersion_TV, CustomActionReturnValue.Success, "ShareScan").Get(SuiteProperty.Feat_Database_VersionFound));
            Assert.Equal("", sql.Run(tools.GetShareScanDBVersion, CustomActionReturnValue.Success, "NoSuchCatalog").Get(SuiteProperty.Feat_ShareScanDatabase_VersionFound));
            Assert.Equal("ShareScan", sql.Run(tools.FillCatalogOtions, CustomActionReturnValue.Success, "master").Get(SuiteProperty.UICat_ExistingShareScanCatalogList));
            sql.Run(tools.FillCatalogOtions, CustomActionReturnValue.InstallFailure, "master", "SAUserPw=wrong");
        }

        [Fact]
        public void CopyDB_CopiesTheCatalog_ButNotOntoAnExistingOne()
        {
            // The copy carries the table's data across; a second copy onto the now existing target
            // must fail.
            sql.Run(tools.CreateCatalog, CustomActionReturnValue.Success, "Original");
            sql.Run(tools.ExecuteSql, CustomActionReturnValue.Success, "Original", "DBSQLScript=CREATE TABLE [dbo].[Kept] ([Name] nvarchar(20))\r\nGO\r\nINSERT INTO [dbo].[Kept] VALUES ('copied')");
            sql.Run(tools.CopyDB, CustomActionReturnValue.Success, "Original", "DBNameTarget=Copy");
            Assert.Equal("copied", sql.Scalar("Copy", "SELECT [Name] FROM [dbo].[Kept]"));
            sql.Run(tools.CopyDB, CustomActionReturnValue.InstallFailure, "Original", "DBNameTarget=Copy");
        }

        [Fact]
        public void ExecuteSql_RunsTheScriptInOneTransaction()
        {
            sql.Run(tools.ExecuteSql, CustomActionReturnValue.Success, "ShareScan", "DBSQLScript=CREATE TABLE [dbo].[Probe] ([Id] int)\r\nGO\r\nINSERT INTO [dbo].[Probe] VALUES (1)");
            // The first batch would succeed alone, but the second fails. The count stays at 1, so
            // the whole script is rolled back as one unit.
            sql.Run(tools.ExecuteSql, CustomActionReturnValue.InstallFailure, "ShareScan", "DBSQLScript=INSERT INTO [dbo].[Probe] VALUES (2)\r\nGO\r\nINSERT INTO [dbo].[NoTable] VALUES (3)");
            Assert.Equal(1, sql.Scalar("ShareScan", "SELECT COUNT(*) FROM [dbo].[Probe]"));
        }

        [Theory]
        [InlineData(SqlServerFixture.SaPassword, "true", null)]
        [InlineData("wrong", "false", null)]
        public void GuessDbAdminCreds_TellsWhetherTheAdminLoginWorks(string password, string found, string auth)
        {
            // Success either way; Found_SACreds holds the outcome as lower-case text, and SAAuth
            // stays unset in both cases.
            var properties = sql.Run(tools.GuessDbAdminCreds, CustomActionReturnValue.Success, "master", "SAUserPw=" + password);
            Assert.Equal(found, properties.Get(SuiteProperty.Found_SACreds));
            Assert.Equal(auth, properties.Get(SuiteProperty.SAAuth));
        }

        [Fact]
        public void MigrateConnectorStoreAndDocumentumConfig_CarryTheSettingsOverForThisManager()
        {
            var migration = new MigrationTools();
            // One manager row and two connector store entries. Only the first entry carries a
            // MaxSubFolders value (500); the second entry is empty.
            sql.Run(tools.ExecuteSql, CustomActionReturnValue.Success, "ShareScan", "DBSQLScript=INSERT INTO [ShareScan].[ServicesManager] ([ServicesManagerIP]) VALUES ('10.0.0.1')\r\nGO\r\n" +
                "INSERT INTO [ShareScan].[ConnectorStore] VALUES ('Documentum', '<ConnectorNode><Item Key=\"Groups.AllUsers\"><UserNode><Item Key=\"MaxSubFolders\"><int>500</int></Item></UserNode></Item></ConnectorNode>')\r\nGO\r\n" +
                "INSERT INTO [ShareScan].[ConnectorStore] VALUES ('ScanToUSB', '<ConnectorNode />')");
            Func<object> settings = () => sql.Scalar("ShareScan", "SELECT COUNT(*) FROM [ShareScan].[AdvancedSettings]");

            // ManagerIP matches the only manager row, so the first entry's 500 becomes one setting
            // row.
            sql.Run(migration.MigrateDocumentumConfig, CustomActionReturnValue.Success, "ShareScan", "DBNameTarget=ShareScan", "ManagerIP=10.0.0.1");
            Assert.Equal(1, settings());
            Assert.Equal("500", sql.Scalar("ShareScan", "SELECT [Value] FROM [ShareScan].[AdvancedSettings] WHERE [Name] = 'Documentum.MaxSubFolders'"));

            sql.Run(tools.ExecuteSql, CustomActionReturnValue.Success, "ShareScan", "DBSQLScript=INSERT INTO [ShareScan].[ServicesManager] ([ServicesManagerIP]) VALUES ('10.0.0.2')");
            // An IP with no manager row migrates nothing, so the count stays at 1.
            sql.Run(migration.MigrateConnectorStore, CustomActionReturnValue.Success, "ShareScan", "DBNameTarget=ShareScan", "ManagerIP=10.9.9.9");
            Assert.Equal(1, settings());

            // The second manager's IP adds the second entry's setting. Its value 200 comes from
            // the migration code, since that store entry holds no value.
            sql.Run(migration.MigrateConnectorStore, CustomActionReturnValue.Success, "ShareScan", "DBNameTarget=ShareScan", "ManagerIP=10.0.0.2");
            Assert.Equal(2, settings());
            Assert.Equal("200", sql.Scalar("ShareScan", "SELECT [Value] FROM [ShareScan].[AdvancedSettings] WHERE [Name] = 'ScanToUSB.MaxSubFolders'"));
        }

        [Fact]
        public void LocalDbBackupAndRestore_FailWithoutALocalDbInstallation()
        {
            // A server name in localdb form, with no such instance present, makes both backup and
            // restore return InstallFailure.
            sql.Run(tools.Upg_LocalDatabase_Backup, CustomActionReturnValue.InstallFailure, "ShareScan", @"SQLsrv=(localdb)\aldeNexShareScan", "Upg_LocalDB_BackupPath=" + Path.GetTempFileName());
            sql.Run(tools.Upg_LocalDatabase_Restore, CustomActionReturnValue.InstallFailure, "ShareScan", @"SQLsrv=(localdb)\aldeNexShareScan", "UICat_DBNameRestore=Restored");
        }
    }
}
