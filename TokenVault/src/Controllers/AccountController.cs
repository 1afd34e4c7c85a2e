using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Models;

namespace TokenVault.Controllers;

/// <summary>
/// The pages the framework sends a request to: the exception handler's error page (maintenance
/// mode) and the cookie scheme's default AccessDeniedPath.
/// </summary>
[AllowAnonymous]
public class AccountController : Controller {

	// No method attribute: the exception handler re-executes the failed request with its own method.
	public IActionResult Error() {
		return this.View(new ErrorModel() { Message = "An error occurred while processing your request." });
	}

	public IActionResult AccessDenied() {
		this.Response.StatusCode = StatusCodes.Status403Forbidden;
		return this.View(nameof(this.Error), new ErrorModel() { Message = "You are not allowed to open this page." });
	}
}
