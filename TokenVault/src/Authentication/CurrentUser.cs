using System.Security.Claims;
using TokenVault.Authentication.Interfaces;
using TokenVault.RepositoryMeta;

namespace TokenVault.Authentication;

/// <summary>
/// Records the signed-in user in the database and gives the principal its roles: User for
/// everyone, Admin for administrators. The first user to sign in becomes the administrator.
/// </summary>
public class CurrentUser : ICurrentUser
{
    private readonly IUserRepository userRepository;
    private readonly IAdminRepository adminRepository;

    public CurrentUser(IUserRepository userRepository, IAdminRepository adminRepository)
    {
        this.userRepository = userRepository;
        this.adminRepository = adminRepository;
    }

    public User? User { get; private set; }

    private bool isAdmin;

    /// <summary>
    /// Directory sign-in carries the principal name as the UPN claim, Microsoft sign-in as
    /// "preferred_username".
    /// </summary>
    public static string? GetUserPrincipalName(ClaimsPrincipal principal) =>
        principal.FindFirstValue(ClaimTypes.Upn) ?? principal.FindFirstValue("preferred_username") ?? principal.FindFirstValue(ClaimTypes.Name);

    /// <summary>
    /// Called for each sign-in event of the request; the database is asked once, and the roles are
    /// added once to each principal.
    /// </summary>
    public void Login(ClaimsPrincipal principal)
    {
        if (User == null)
        {
            // Directory sign-in also carries "domain" and "samAccountName" claims.
            var userPrincipalName = GetUserPrincipalName(principal)
                ?? throw new InvalidOperationException("The signed-in principal has no user name.");
            var email = principal.FindFirstValue(ClaimTypes.Email) ?? principal.FindFirstValue("email") ?? userPrincipalName;

            User = userRepository.GetOrAdd(userPrincipalName, principal.FindFirstValue("domain"), principal.FindFirstValue("samAccountName"), email);
            isAdmin = User.AdminStatus is AdminStatus.Explicit or AdminStatus.Implicit
                || adminRepository.TryRegisterAdminUser(userPrincipalName);
        }

        if (principal.IsInRole("User"))
            return;

        var roles = new ClaimsIdentity();
        roles.AddClaim(new Claim(ClaimTypes.Role, "User"));
        if (isAdmin)
            roles.AddClaim(new Claim(ClaimTypes.Role, "Admin"));
        principal.AddIdentity(roles);
    }
}
