/*
 * Returns a new GUID string on each GET; caching is turned off so each call gets a fresh value.
 */
using Microsoft.AspNetCore.Mvc;

namespace TokenVault.Controllers;

[Route("api/new-guid")]
[ApiController]
public class NewGuidController : ControllerBase {

	[HttpGet]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public string Get() {
		return Guid.NewGuid().ToString();
	}

}
