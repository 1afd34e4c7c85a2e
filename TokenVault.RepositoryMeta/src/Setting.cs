using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    [Table("Settings")]
    public class Setting
    {
        public int Id { get; set; }

        /// <summary>
        /// Null if setting does not belong to an auth provider.
        /// </summary>
        public int? PluginID { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Row version used to detect concurrent edits of the same setting.
        /// </summary>
        [Timestamp]
        public byte[] Timestamp { get; set; }

        public override string ToString()
        {
            // Prints the value in full, so logging a setting exposes whatever it holds.
            return Name + "=\"" + Value + "\"";
        }
    }
}
