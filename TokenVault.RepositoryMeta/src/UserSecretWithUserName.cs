/*
 * Carries a user name together with a UserSecret as one value.
 */
namespace TokenVault.RepositoryMeta
{
    /// <summary>
    /// Record equality compares both UserName and Secret using their own Equals.
    /// </summary>
    public record UserSecretWithUserName(string UserName, UserSecret Secret);
}
