/*
 * Drives the installer suite's custom action entry points the way the suite host calls them, with
 * a Hashtable keyed by SuiteProperty values. Suite.Run builds that table from "Name=value"
 * strings, calls the entry point and checks its return value. It then hands the table back, so a
 * test can read what the action wrote. The validation actions report a problem by putting a text
 * id into UIErr_Text while still returning Success. The certificate test adds its certificate to
 * the local machine store and removes it again. The error page test swaps in a wrapper whose texts
 * are fixed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EvneLio.ManagedCustomActions.Suite;
using EvneLio.ManagedCustomActions.Suite.CustomActions;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;
using Xunit;

namespace EvneLio.Tests
{
    /// <summary>Calls an entry point the way the installer stand-in does: with a Hashtable of properties.</summary>
    internal static class Suite
    {
        /// <summary>
        /// Takes the expected return value ahead of the property strings so that params can collect
        /// any number of them.
        /// </summary>
        public static Hashtable Run(Func<object, CustomActionReturnValue> entryPoint, CustomActionReturnValue expected, params string[] nameValues)
        {
            var properties = new Hashtable();
            foreach (var nameValue in nameValues)
            {
                // Splits at the first '=', so everything after it is the value, and an empty value
                // stays an empty string.
                var separator = nameValue.IndexOf('=');
                // Enum.Parse matches the name case sensitively; keys are stored as enum values,
                // which is what Get looks up.
                properties[(SuiteProperty)Enum.Parse(typeof(SuiteProperty), nameValue.Substring(0, separator))] = nameValue.Substring(separator + 1);
            }

            // The return value is checked before the table is handed back, so a test reading
            // properties has already passed this assert.
            Assert.Equal(expected, entryPoint(properties));
            return properties;
        }

        /// <summary>
        /// The "as string" cast yields null for a property the action did not set, which the tests
        /// use to assert that no error was reported.
        /// </summary>
        public static string Get(this Hashtable properties, SuiteProperty name) => properties[name] as string;
    }

    public class SuiteEntryPointTests
    {
        /// <summary>
        /// Row 1 passes. An empty CSDK folder is invalid. "/srv/a/" is the server folder with a
        /// trailing slash, so it conflicts. The Tomcat folder is refused only when the web client
        /// browse flag is on.
        /// </summary>
        [Theory]
        [InlineData("/srv/a", "/srv/b", false, "tomcat", null)]
        [InlineData("/srv/a", "", false, null, "IDS_ERROR_PATHINVALID_CSDK")]
        [InlineData("/srv/a", "/srv/a/", false, null, "IDS_ERROR_PATHINVALID_CONFLICT")]
        [InlineData("/srv/a", "/srv/b", true, "tomcat", "IDS_ERROR_PATHINVALID_TOMCAT")]
        public void VerifyDestinationFolders_ReportsTheFirstInvalidFolder(string server, string csdk, bool browser, string tomcat, string error)
        {
            // Concatenating the bool gives "True" or "False"; a null Tomcat folder becomes an
            // empty value.
            var properties = Suite.Run(new FileSystemTools().VerifyDestinationFolders, CustomActionReturnValue.Success,
                "Server_InstDir=" + server, "CSDK_InstDir=" + csdk, "UIBrowse_WebClient=" + browser, "Tomcat_InstDir=" + tomcat, "JRE_InstDir=/srv/jre");
            Assert.Equal(error, properties.Get(SuiteProperty.UIErr_Text));
        }

        [Fact]
        public void ReadConnectionStringAndPort_ReadTheAppSettings_AndFailOnAMissingFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{ // settings\n \"AppSettings\": { \"DatabaseConnectionString\": \"Server=db;Database=TV\", \"Port\": 5005 } }");
            var tools = new JsonTools();

            // The two readers find the file through different properties; the port is turned into
            // a localhost http link.
            Assert.Equal("Server=db;Database=TV", Suite.Run(tools.ReadConnectionString, CustomActionReturnValue.Success, "Found_JsonFile=" + file).Get(SuiteProperty.Found_ConnStr));
            Assert.Equal("http://localhost:5005", Suite.Run(tools.ReadPort, CustomActionReturnValue.Success, "JsonFile_appsettings=" + file).Get(SuiteProperty.Found_Hyperlink));
            File.Delete(file);
            // Once the file is deleted, ReadPort must report InstallFailure rather than Success
            // with an error text.
            Suite.Run(tools.ReadPort, CustomActionReturnValue.InstallFailure, "JsonFile_appsettings=" + file);
        }

        // Self-signed, valid for 100 years: one for server authentication, one for client authentication only.
        private const string ServerCertificate = "MIIBnDCCAUGgAwIBAgIUNoRD8HiPFAHqaFneOS7csiqKiMEwCgYIKoZIzj0EAwIwETEPMA0GA1UEAwwGc2VydmVyMCAXDTI2MTIxMzEzMzQzNloYDzIxMjYxMTE5MTMzNDM2WjARMQ8wDQYDVQQDDAZzZXJ2ZXIwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAATfynMgIGc9SQlvZ0c2NNl+SqwEVyAsP9CHpXz67JILYqWR9WaOpGcll7oFNgI1iOwpMWtT5EewS5mWI1Uv3Wozo3UwczAdBgNVHQ4EFgQUgbo6zyK1Nm4Tu1PhAXrerRODrYMwHwYDVR0jBBgwFoAUgbo6zyK1Nm4Tu1PhAXrerRODrYMwDwYDVR0TAQH/BAUwAwEB/zATBgNVHSUEDDAKBggrBgEFBQcDATALBgNVHQ8EBAMCBaAwCgYIKoZIzj0EAwIDSQAwRgIhAKKOfwMfsg+rTIowMyszn9O9Rk21llfRwmfgs6S8VfoBAiEA5FnUvF7CgGjjev8h5LgPaeTsVhyY35Wih9q2onlnPlk=";
        private const string ClientCertificate = "MIIBjzCCATSgAwIBAgIUAdlzu4OmGOpjJ/epjzTpKGmZVIgwCgYIKoZIzj0EAwIwETEPMA0GA1UEAwwGY2xpZW50MCAXDTI2MTIxMzEzMzQzNloYDzIxMjYxMTE5MTMzNDM2WjARMQ8wDQYDVQQDDAZjbGllbnQwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAAS29XGUhxGYIwgaXM4wrKcylbcyTtLiC8aACFC5o4wGMT97J1IXClqz/JJmV1PA/CJi8fPX8bKYsjYnLidjdG18o2gwZjAdBgNVHQ4EFgQU8Dinj9G4Gn17gHJ0UPcid1JuDCgwHwYDVR0jBBgwFoAU8Dinj9G4Gn17gHJ0UPcid1JuDCgwDwYDVR0TAQH/BAUwAwEB/zATBgNVHSUEDDAKBggrBgEFBQcDAjAKBggqhkjOPQQDAgNJADBGAiEAnRMPmDcCDPYZNl++yQuBb9HhCXwPPDQ98rgRXgamFSYCIQCYe+pAW0jxLJ+zN84+Nbqi0ZZmj9Z+bSxFuPdPRLvgRA==";

        [Theory]
        [InlineData(ServerCertificate, true)]
        [InlineData(ClientCertificate, false)]
        [InlineData(null, false)]
        public void ValidateCertificate_KeepsOnlyAServerCertificateOfTheMachineStore(string certificate, bool kept)
        {
            // In the null row the server certificate is loaded only for its thumbprint and is not
            // added, so the action looks up a thumbprint the store does not hold.
            var cert = new X509Certificate2(Convert.FromBase64String(certificate ?? ServerCertificate));
            // Writing to the local machine personal store generally needs administrator rights on
            // Windows.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            if (certificate != null)
                store.Add(cert);
            try
            {
                var properties = Suite.Run(new CertificateTools().ValidateCertificate, CustomActionReturnValue.Success,
                    "Feat_Server_SslCertificateThumbprint=" + cert.Thumbprint);
                // A kept thumbprint stays as it was given; otherwise the action clears the
                // property to an empty string.
                Assert.Equal(kept ? cert.Thumbprint : "", properties.Get(SuiteProperty.Feat_Server_SslCertificateThumbprint));
            }
            finally
            {
                store.Remove(cert);
                store.Close();
            }
        }

        [Fact]
        public void CheckCustomSAPassword_RefusesAnEmptyMismatchedOrWeakPassword()
        {
            var tools = new DatabaseTools();
            // Matching strong passwords pass. With the default password flag set, no password is
            // needed at all.
            Assert.Null(Suite.Run(tools.CheckCustomSAPassword, CustomActionReturnValue.Success, "SAUserPw=Str0ng!pw", "UILocalSQL_SAUserPwRT=Str0ng!pw").Get(SuiteProperty.UIErr_Text));
            Assert.Null(Suite.Run(tools.CheckCustomSAPassword, CustomActionReturnValue.Success, "UILocalSQL_UseDefaultSAPwd=True").Get(SuiteProperty.UIErr_Text));
            // The password is set empty while the confirmation is left unset.
            Assert.Equal("IDS_ERROR_EMPTYPASSWORD", Suite.Run(tools.CheckCustomSAPassword, CustomActionReturnValue.Success, "SAUserPw=").Get(SuiteProperty.UIErr_Text));
            // The two passwords differ only in the case of the last letter, so the comparison is
            // case sensitive.
            Assert.Equal("IDS_ERROR_PASSWORDMISMATCH", Suite.Run(tools.CheckCustomSAPassword, CustomActionReturnValue.Success, "SAUserPw=Str0ng!pw", "UILocalSQL_SAUserPwRT=Str0ng!pW").Get(SuiteProperty.UIErr_Text));
            // Lower case letters and a digit alone, matching and non-empty, fail only the strength
            // check.
            Assert.Equal("IDS_ERROR_PWDSTRENGTH", Suite.Run(tools.CheckCustomSAPassword, CustomActionReturnValue.Success, "SAUserPw=weakpass1", "UILocalSQL_SAUserPwRT=weakpass1").Get(SuiteProperty.UIErr_Text));
        }

        [Theory]
        [InlineData(@"(LocalDB)\aldeNexShareScan", "false")]
        [InlineData("db.example", "true")]
        public void SetDBNameIsEditable_IsFalseForLocalDb(string server, string editable)
        {
            // A LocalDB server fixes the database name, so the property is "false"; any other host
            // makes it "true", both in lower case.
            Assert.Equal(editable, Suite.Run(new DatabaseTools().SetDBNameIsEditable, CustomActionReturnValue.Success, "SQLsrv=" + server).Get(SuiteProperty.Upg_DBName_IsEditable));
        }

        /// <summary>
        /// A blank name counts as empty; '|' is refused, while spaces and digits are allowed.
        /// </summary>
        [Theory]
        [InlineData("TokenVault 2", null)]
        [InlineData(" ", "IDS_ERROR_EMPTYCATALOGNAME")]
        [InlineData("Token|Vault", "IDS_ERROR_INVALIDCATALOGNAME")]
        public void VerifyDBNameTarget_ChecksTheCatalogNameCharacters(string catalog, string error)
        {
            Assert.Equal(error, Suite.Run(new DatabaseTools().VerifyDBNameTarget, CustomActionReturnValue.Success, "DBNameTarget=" + catalog).Get(SuiteProperty.UIErr_Text));
        }

        /// <summary>An installer whose texts hold the line break placeholder "{\n}".</summary>
        private sealed class LocalizedSuite : ISuiteWrapper
        {
            /// <summary>
            /// Wraps a SuiteWrapperHash over the caller's table, so the properties the handler sets
            /// land where the test reads them.
            /// </summary>
            private readonly SuiteWrapperHash properties;
            public LocalizedSuite(Hashtable table) => properties = new SuiteWrapperHash(table);
            public string GetProperty(SuiteProperty name) => properties.GetProperty(name);
            public void SetProperty(SuiteProperty name, string value) => properties.SetProperty(name, value);
            public void LogInfo(string text) { }
            /// <summary>
            /// Resolves every id to the id, a colon, the placeholder written as backslash and n
            /// (the string is verbatim) and two format slots.
            /// </summary>
            public string ResolveString(InstallerTextId id) => id + @":{\n}{0} {1}";
        }

        /// <summary>
        /// SECADMIN fills in DBUser then SAUser, and DBEXISTS_INFO fills in DBName then SAUser; in
        /// both rows the placeholder becomes a real newline.
        /// </summary>
        [Theory]
        [InlineData(InstallerTextId.IDS_ERROR_SECADMIN, "IDS_ERROR_SECADMIN:\nsscan sa")]
        [InlineData(InstallerTextId.IDS_ERROR_DBEXISTS_INFO, "IDS_ERROR_DBEXISTS_INFO:\nShareScan sa")]
        public void ErrorPage_BreaksTheLinesAndFillsInTheNames(InstallerTextId id, string expected)
        {
            var properties = new Hashtable { [SuiteProperty.DBName] = "ShareScan", [SuiteProperty.DBUser] = "sscan", [SuiteProperty.SAUser] = "sa" };
            // The handler gets a logger writing to a new temp file.
            new ErrorDialogHandler(new LocalizedSuite(properties), new FileLogger(Path.GetTempFileName())).SetErrorPage(id);
            Assert.Equal(expected, properties.Get(SuiteProperty.UIErr_Text));
        }

        [Theory]
        [InlineData("db.example", null)]
        [InlineData("  ", "IDS_ERROR_EMPTYHOST")]
        public void VerifySQLServerHost_RefusesAnEmptyHost(string server, string error)
        {
            // A host made of spaces counts as empty.
            Assert.Equal(error, Suite.Run(new DatabaseTools().VerifySQLServerHost, CustomActionReturnValue.Success, "SQLsrv=" + server).Get(SuiteProperty.UIErr_Text));
        }
    }
}
