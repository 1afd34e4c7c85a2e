using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    /// <summary>
    /// One row per user, keyed by the user id instead of a separate surrogate key.
    /// </summary>
    [Table("Users2")]
    public class UserSecret
    {
        [Column][Key]
        public int UserID { get; set; }

        /// <summary>
        /// Failure count (nullable).
        /// </summary>
        [Column("FCT")]
        public byte? LastFailureCount { get; set; }

        /// <summary>
        /// Failure time (UTC).
        /// </summary>
        [Column("FDT")]
        public DateTime? LastFailureTimeUtc { get; set; }

        /// <summary>
        /// Encrypted one-time passcode secret key.
        /// </summary>
        [Column("SK")]
        public string EncryptedSecretKey { get; set; }

        /// <summary>
        /// Set when secret key is used in Authenticator app.
        /// </summary>
        [Column("App")]
        public bool UseAuthenticatorApp { get; set; }

        public override string ToString()
        {
            // Only the user id and app flag are printed. The key and failure data stay out of
            // logs.
            return $"UserSecret (userID: {UserID}, useAuthenticatorApp: {UseAuthenticatorApp})";
        }
    }
}
