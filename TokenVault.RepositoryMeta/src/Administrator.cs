/*
 * Holds an administrator's ID and name, which cannot change after creation because both properties
 * are init-only.
 */
namespace TokenVault.RepositoryMeta
{
    public class Administrator
    {
        public int Id { get; init; }

        public string Name { get; init; }

        public override string ToString()
        {
            return $"{Name} (id={Id})";
        }
    }
}
