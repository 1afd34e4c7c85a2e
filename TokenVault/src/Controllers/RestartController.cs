/*
 * Admin-only MVC controller with response caching disabled. It gets AppSettings and
 * ServerNodeManager through its constructor and keeps them in fields, and it defines no action
 * methods.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Resources;

namespace TokenVault.Controllers;


[Authorize(Roles = "Admin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class RestartController : Controller {
	private readonly AppSettings appSettings;
	private readonly ServerNodeManager serverNodeManager;

	public RestartController(AppSettings appSettings, ServerNodeManager serverNodeManager) {
		this.appSettings = appSettings;
		this.serverNodeManager = serverNodeManager;
	}
}
