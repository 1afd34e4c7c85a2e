using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Authentication.Interfaces;
using TokenVault.Core.Interfaces;
using TokenVault.Models;

namespace TokenVault.Controllers;

/// <summary>
/// Sign-in, the cookie scheme's LoginPath: a directory account (user name and password), or
/// Microsoft when the "AzureAd" section configures that scheme.
/// </summary>
[AllowAnonymous]
public class UserController : Controller {
	private readonly IAuthenticationSchemeProvider schemeProvider;
	private readonly ICurrentUser currentUser;

	public UserController(IAuthenticationSchemeProvider schemeProvider, ICurrentUser currentUser) {
		this.schemeProvider = schemeProvider;
		this.currentUser = currentUser;
	}

	[HttpGet]
	public async Task<IActionResult> Login(string? returnUrl) {
		this.ViewData["ReturnUrl"] = returnUrl;
		return this.View(new LoginModel() { ShowSignInWithMicrosoft = await this.IsMicrosoftSignInConfigured() });
	}

	[HttpPost]
	public async Task<IActionResult> Login(LoginModel model, string? returnUrl) {
		this.ViewData["ReturnUrl"] = returnUrl;
		var result = new LoginModel() { UserName = model.UserName, RememberMe = model.RememberMe, ShowSignInWithMicrosoft = await this.IsMicrosoftSignInConfigured() };

		// Message and Description are the page's answer, not posted; the project's nullable
		// context would make them required.
		this.ModelState.Remove(nameof(LoginModel.Message));
		this.ModelState.Remove(nameof(LoginModel.Description));
		if (!this.ModelState.IsValid)
			return this.View(result);

		RepositoryMeta.User? user;
		string? message;
		// Startup's factory refuses the directory where its Windows-only APIs are missing; that,
		// like any failure of the directory, is shown on the page.
		try {
			var directory = this.HttpContext.RequestServices.GetRequiredService<IDirectoryServiceProvider>();
			user = directory.ValidateUser(model.UserName, model.Password, out message);
		}
		catch (Exception ex) {
			result.Message = "Directory sign-in is not available.";
			result.Description = ex.Message;
			return this.View(result);
		}

		if (user == null) {
			result.Message = "Sign-in failed.";
			result.Description = message;
			return this.View(result);
		}

		var claims = new List<Claim>() {
			new Claim(ClaimTypes.Name, user.UserPrincipalName),
			new Claim(ClaimTypes.Upn, user.UserPrincipalName),
			new Claim("domain", user.Domain),
			new Claim("samAccountName", user.SamAccountName),
		};
		if (!string.IsNullOrEmpty(user.EmailAddress))
			claims.Add(new Claim(ClaimTypes.Email, user.EmailAddress));
		var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));

		// The roles must be on the principal before the cookie is written; the cookie's OnSignedIn
		// runs after that, as Microsoft sign-in's OnTokenValidated runs before it.
		this.currentUser.Login(principal);
		await this.HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal, new AuthenticationProperties() { IsPersistent = model.RememberMe });

		return this.LocalRedirect(this.Url.IsLocalUrl(returnUrl) ? returnUrl : "/Home/Index");
	}

	[HttpGet]
	public async Task<IActionResult> LoginWithMicrosoft(string? returnUrl) {
		if (!await this.IsMicrosoftSignInConfigured())
			return this.RedirectToAction(nameof(this.Login), new { returnUrl });

		return this.Challenge(new AuthenticationProperties() { RedirectUri = this.Url.IsLocalUrl(returnUrl) ? returnUrl : "/Home/Index" }, OpenIdConnectDefaults.AuthenticationScheme);
	}

	private async Task<bool> IsMicrosoftSignInConfigured() {
		return await this.schemeProvider.GetSchemeAsync(OpenIdConnectDefaults.AuthenticationScheme) != null;
	}
}
