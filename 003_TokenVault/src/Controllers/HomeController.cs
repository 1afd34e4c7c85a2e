using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TokenVault.Controllers;

/// <summary>
/// Only callers in the User role can reach this; it declares no actions.
/// </summary>
[Authorize(Roles = "User")]
public class HomeController : Controller {
}
