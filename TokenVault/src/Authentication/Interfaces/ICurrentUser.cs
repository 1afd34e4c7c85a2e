using System.Security.Claims;

namespace TokenVault.Authentication.Interfaces;

/// <summary>
/// The user of the current request, filled when a sign-in completes.
/// </summary>
public interface ICurrentUser
{
    void Login(ClaimsPrincipal principal);
}
