/*
 * Typed accessors over the installer's string properties, plus builders for database connection
 * settings. Bool and int reads convert the raw string by fixed rules, and the bool setter writes
 * the lowercase form the bool read accepts. The three ReadConnectionData* methods differ only in
 * catalog: the DBName property, the DBNameTarget property, or master. All three go through one
 * private builder that takes the server and SA credentials from properties and picks the command
 * timeout. ReadRuntimeCredentials reads the separate DB user properties instead.
 */
using System;
using EvneLio.ManagedCustomActions.Suite.Database;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    public static class SuiteWrapperExtensions
    {
        /// <summary>
        /// Selects the timeout rule in ReadConnectionData: Default uses a fixed 30, and Long reads
        /// DBCmdLongTimeout.
        /// </summary>
        public enum CommandTimeout
        {
            Default = 0,
            Long = 1
        }

        public static bool GetBoolProperty(this ISuiteWrapper suiteWrapper, SuiteProperty propertyName)
        {
            var propVal = suiteWrapper.GetProperty(propertyName);
            // Compares with "True" ignoring case, so "true" and "TRUE" pass, while "1", "yes",
            // empty or null give false.
            return string.Equals(propVal, bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
        }

        public static int GetIntProperty(this ISuiteWrapper suiteWrapper, SuiteProperty propertyName)
        {
            var result = 0;
            var asString = suiteWrapper.GetProperty(propertyName);
            // TryParse sets result to 0 when parsing fails, so empty, null or non-numeric text
            // reads as 0 instead of throwing.
            int.TryParse(asString, out result);
            return result;
        }

        public static void SetProperty(this ISuiteWrapper suiteWrapper, SuiteProperty propertyName, bool value)
        {
            // Writes "true" or "false", which GetBoolProperty reads back as expected.
            suiteWrapper.SetProperty(propertyName, value.ToString().ToLower());
        }

        public static bool IsDatabaseInstalling(this ISuiteWrapper suiteWrapper)
        {
            return suiteWrapper.GetBoolProperty(SuiteProperty.Feat_Database);
        }

        public static bool IsRTMRelease(this ISuiteWrapper suiteWrapper)
        {
            var releaseTypeValue = suiteWrapper.GetProperty(SuiteProperty.ReleaseType);

            return string.Equals("RTM", releaseTypeValue, StringComparison.InvariantCultureIgnoreCase);
        }



        public static ConnectionData ReadConnectionDataForDbName(this ISuiteWrapper suiteWrapper, CommandTimeout commandTimeout = CommandTimeout.Default)
        {
            var dbName = suiteWrapper.GetProperty(SuiteProperty.DBName);
            return suiteWrapper.ReadConnectionData(dbName, commandTimeout);
        }

        public static ConnectionData ReadConnectionDataForDbNameTarget(this ISuiteWrapper suiteWrapper, CommandTimeout commandTimeout = CommandTimeout.Default)
        {
            var dbName = suiteWrapper.GetProperty(SuiteProperty.DBNameTarget);
            return suiteWrapper.ReadConnectionData(dbName, commandTimeout);
        }

        public static ConnectionData ReadConnectionDataForMaster(this ISuiteWrapper suiteWrapper, CommandTimeout commandTimeout = CommandTimeout.Default)
        {
            return suiteWrapper.ReadConnectionData(catalog: "master", commandTimeout: commandTimeout);
        }

        public static RuntimeCredentials ReadRuntimeCredentials(this ISuiteWrapper suiteWrapper)
        {
            var dbUserName = suiteWrapper.GetProperty(SuiteProperty.DBUser);
            var dbUserPassword = suiteWrapper.GetProperty(SuiteProperty.DBUserPw);
            var dbAuth = suiteWrapper.GetProperty(SuiteProperty.DBAuth);

            // IsWindowsAuthenticated is true only when DBAuth equals "Win" ignoring case. Any
            // other value, including empty, leaves it false.
            var runtimeCredentials = new RuntimeCredentials
            {
                User = dbUserName,
                Password = dbUserPassword,
                IsWindowsAuthenticated = string.Equals(dbAuth, "Win", StringComparison.InvariantCultureIgnoreCase)
            };
            return runtimeCredentials;
        }

        private static ConnectionData ReadConnectionData(this ISuiteWrapper suiteWrapper, string catalog, CommandTimeout commandTimeout)
        {
            var sqlsrv = suiteWrapper.GetProperty(SuiteProperty.SQLsrv);
            var sqlUserName = suiteWrapper.GetProperty(SuiteProperty.SAUser);
            var sqlUserPassword = suiteWrapper.GetProperty(SuiteProperty.SAUserPw);
            var sqlAuth = suiteWrapper.GetProperty(SuiteProperty.SAAuth);

            var timeout = 30;
            if (commandTimeout == CommandTimeout.Long)
            {
                // DBCmdLongTimeout "600" gives 600. An unset, unparsable, zero or negative value
                // falls back to 300, since GetIntProperty returns 0 for anything it cannot parse.
                timeout = suiteWrapper.GetIntProperty(SuiteProperty.DBCmdLongTimeout);
                if (timeout <= 0)
                {
                    timeout = 300;
                }
            }

            var result = new ConnectionData
            {
                ServerHost = sqlsrv,
                AdminCredentials = new AdminCredentials
                {
                    User = sqlUserName,
                    Password = sqlUserPassword,
                    IsWindowsAuthenticated = string.Equals(sqlAuth, "Win", StringComparison.InvariantCultureIgnoreCase)
                },
                Catalog = catalog,
                CommandTimeout = timeout
            };
            return result;
        }
    }
}
