using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.Models;
using TokenVault.RepositoryMeta;
using TokenVault.Resources;
using TokenVault.ViewComponents;

namespace TokenVault.Controllers;

/// <summary>
/// Admin-only. The settings of one authorization provider (a Connectors row, added with
/// "provider add"): its connector's fields and its Auth Provider ID, which clients send to api/token.
/// </summary>
[Authorize(Roles = "Admin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class AuthProviderController : Controller {
	private readonly IConnectorRepository connectorRepository;
	private readonly ISettingRepository settingRepository;
	private readonly IRefreshTokenRepository refreshTokenRepository;
	private readonly IUserRepository userRepository;
	private readonly IPluginFactory pluginFactory;

	public AuthProviderController(IConnectorRepository connectorRepository, ISettingRepository settingRepository, IRefreshTokenRepository refreshTokenRepository, IUserRepository userRepository, IPluginFactory pluginFactory) {
		this.connectorRepository = connectorRepository;
		this.settingRepository = settingRepository;
		this.refreshTokenRepository = refreshTokenRepository;
		this.userRepository = userRepository;
		this.pluginFactory = pluginFactory;
	}

	/// <summary>
	/// The "AuthProviderID" setting of a provider (SettingRepository.GetAuthProviderIDs reads it).
	/// </summary>
	private static PasswordField NewAuthProviderIDField() => new("AuthProviderID") {
		SettingName = "AuthProviderID",
		DisplayName = "Auth Provider ID",
		ValidationRules = [RuleFactory.MustBeGuid("AuthProviderID", "Generate an Auth Provider ID.")],
	};

	[HttpGet]
	public IActionResult Edit(int id) {
		// Get throws for an unknown ID; the page answers 404 instead.
		var connector = this.connectorRepository.GetAll().FirstOrDefault(c => c.Id == id);
		if (connector == null)
			return this.NotFound();
		return this.View(this.GetModel(connector));
	}

	private AuthProviderEditModel GetModel(Connector connector) {
		var id = connector.Id;
		var plugin = this.pluginFactory.CreateInstance(id);
		return new AuthProviderEditModel() {
			DbId = connector.Id,
			DisplayName = connector.DisplayName,
			PluginName = connector.PluginName,
			Timestamp = Convert.ToBase64String(connector.Timestamp ?? []),
			AuthProviderID = this.settingRepository.Get(id, NewAuthProviderIDField()),
			FieldGroups = [new SettingFieldGroup() { Fields = plugin.Settings.Fields.ToArray() }],
			RedirectURI = AuthorizeController.GetRedirectUri(this.Request),
		};
	}

	[HttpPost]
	public IActionResult Edit(int id, IFormCollection form) {
		var connector = this.connectorRepository.GetAll().FirstOrDefault(c => c.Id == id);
		if (connector == null)
			return this.NotFound();

		var plugin = this.pluginFactory.CreateInstance(id);
		var authProviderID = form.GetField(NewAuthProviderIDField());
		form.CopyInto(plugin.Settings.Fields);
		var fields = plugin.Settings.Fields.Append(authProviderID).ToArray();

		fields.Validate(this.HttpContext.RequestServices, out var validationResult);
		// Read untracked (GetValue), since Set below updates the same rows.
		if (this.connectorRepository.GetAll().ToArray().Any(c => c.Id != id && string.Equals(this.settingRepository.GetValue(c.Id, authProviderID.SettingName!), authProviderID.Value, StringComparison.OrdinalIgnoreCase))) {
			validationResult.Errors.Add(new ValidationError() {
				FieldID = authProviderID.ID,
				ErrorMessage = string.Format(GlobalResources.Error_MustBeUnique, authProviderID.DisplayName)
			});
		}
		if (!validationResult.Passed)
			return this.UnprocessableEntity(validationResult);

		// Tokens acquired with the former app registration (or server) no longer work.
		if (plugin.WillExistingTokensGetObsoleteAfterChange())
			this.refreshTokenRepository.RevokeRefreshTokens(null, this.userRepository.GetAll().ToArray().SelectMany(u => this.refreshTokenRepository.GetAll(u.Id, id).ToArray()).Select(t => t.Id).ToArray());

		foreach (var field in fields.Where(f => f.SettingName != null))
			this.settingRepository.Set(id, field);
		this.settingRepository.SaveChanges();

		// The page's form is posted in the background; the saved settings replace it.
		return this.PartialView(nameof(this.Edit), this.GetModel(connector));
	}
}
