using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TokenVault.Controllers;

/// <summary>
/// Only callers in the User role can reach this.
/// </summary>
[Authorize(Roles = "User")]
public class HomeController : Controller {

	/// <summary>
	/// The start page: the layout's header and menu, with #DynamicContent where the menu's pages load.
	/// </summary>
	[HttpGet]
	public IActionResult Index() {
		this.HttpContext.Items["FullPage"] = true;
		return this.View();
	}
}
