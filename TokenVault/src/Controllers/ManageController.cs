/*
 * Provides a POST API that only callers authenticated with the "Node" scheme in the ServerNode
 * role can reach. Each action hands its request, along with the current HttpContext, to the shared
 * ServerNodeManager and returns 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Core;

namespace TokenVault.Controllers;

[Route("api/[controller]")]
[ApiController]
[Authorize(AuthenticationSchemes = "Node", Roles = "ServerNode")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class ManageController : ControllerBase {
	private readonly ServerNodeManager serverNodeManager;

	public ManageController(ServerNodeManager serverNodeManager)
	{
		this.serverNodeManager = serverNodeManager;
	}

	[HttpPost("RestartNodes")]
	public async Task<IActionResult> RestartNodes() {
		// The method yields first, so the restart call runs after it has returned to its caller as
		// an asynchronous method.
		await Task.Yield();
		this.serverNodeManager.RestartNodes(this.Request.HttpContext);
		return this.Ok();
	}

	[HttpPost("AnnounceRestartRequired")]
	public IActionResult AnnounceRestartRequired() {
		this.serverNodeManager.AnnounceRestartRequired(this.Request.HttpContext);
		return this.Ok();
	}

	[HttpPost("AnnounceNewCertificate")]
	public IActionResult AnnounceNewCertificate([FromForm] string newCertificateThumbprint) {
		// An invalid model state returns 400 with the state and skips the announcement.
		if (!this.ModelState.IsValid) {
			return this.BadRequest(this.ModelState);
		}
		this.serverNodeManager.AnnounceNewCertificate(newCertificateThumbprint, this.Request.HttpContext);
		return this.Ok();
	}

	[HttpPost("AnnounceNewDatabaseConnection")]
	public IActionResult AnnounceNewDatabaseConnection([FromForm] string connectionString) {
		if (!this.ModelState.IsValid) {
			return this.BadRequest(this.ModelState);
		}
		// The raw connection string is wrapped in ConnectionData before it is announced.
		this.serverNodeManager.AnnounceNewDatabaseConnection(new ConnectionData(connectionString), this.Request.HttpContext);
		return this.Ok();
	}
}
