using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    /// <summary>
    /// A client certificate is identified by its thumbprint, and its public key is stored alongside
    /// it.
    /// </summary>
    [Table("Clients")]
    public class Client
    {
        public int Id { get; set; }

        /// <summary>
        /// Thumbprint of client's X.509 certificate.
        /// </summary>
        public string Thumbprint { get; set; }

        /// <summary>
        /// Client name.
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// Binary public key (i.e. not Base64 string).
        /// </summary>
        public byte[] PublicKey { get; set; }

        public override string ToString()
        {
            // Only the key length is printed, never its bytes. A null key prints as "<null>"
            // instead of throwing.
            return $"{ClientName} (id={Id}, thumbprint={Thumbprint}, publicKey={(PublicKey != null ? "[" + PublicKey.Length.ToString() + " bytes]" : "<null>")})";
        }
    }
}
