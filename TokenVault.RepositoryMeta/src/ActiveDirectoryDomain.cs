/*
 * Maps one row of the ActiveDirectoryDomains table: a named domain with its server, base DN and
 * stored credentials, plus a row-version Timestamp that acts as an optimistic concurrency token.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    [Table("ActiveDirectoryDomains")]
    public class ActiveDirectoryDomain
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Server { get; set; }

        public string BaseDN { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        [Timestamp]
        public byte[] Timestamp { get; set; }

        public override string ToString()
        {
            return $"{Name} (id={Id})" ;
        }
    }
}
