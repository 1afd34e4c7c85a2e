/*
 * Maps a row of the AdministratorGroups table, naming a group by its domain and GroupID; ToString
 * includes both, so a log line identifies the group.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TokenVault.RepositoryMeta
{
    [Table("AdministratorGroups")]
    public class AdministratorGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Domain { get; set; }

        public string GroupID { get; set; }

        public override string ToString()
        {
            return $"{Name} (id={Id}, domain={Domain}, groupID={GroupID})";
        }
    }
}
