/*
 * Signals a database connection string that is missing or invalid, always with one fixed message.
 */
using System;

namespace TokenVault.RepositoryMeta
{
    public class TokenVaultDatabaseConnectionException : Exception
    {
        public TokenVaultDatabaseConnectionException()
            : base("Database connection string is not specified or invalid!")
        {
        }
    }
}
