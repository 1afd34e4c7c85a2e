/*
 * Maps a row of the Users table; UserPrincipalName, EmailAddress and AdminStatus are stored under
 * the columns Name, Email and AdminType.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    public enum AdminStatus : byte
    {
        None,
        Explicit,
        Implicit,
    }

    [Table("Users")]
    public class User
    {
        public int Id { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        [Column("Name")]
        public string UserPrincipalName { get; set; }

        public string Domain { get; set; }

        public string SamAccountName { get; set; }

        [Column("Email")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// This property is nullable, so a row can hold no status at all, which is distinct from
        /// None; the enum is byte-backed.
        /// </summary>
        [Column("AdminType")]
        public AdminStatus? AdminStatus { get; set; }

        public override string ToString()
        {
            return $"{UserPrincipalName} (id: {Id}, adminStatus: {AdminStatus})";
        }
    }
}
