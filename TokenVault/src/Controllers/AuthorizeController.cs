/*
 * The flow's state lives in TempData between browser redirects, so Authorize must run first and
 * each provider answer then reaches Authorized. Authorize checks the provider, the signed-in user
 * and availability, asks the connector for its token requests and stores a flow at index 0 before
 * redirecting to the first one. Each Authorized call reads the flow, which removes it from
 * TempData. It checks the state, exchanges the code through the same connector and appends the
 * encrypted token. It then either saves the advanced flow and redirects onward, or writes all
 * tokens to the repository.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Controllers;

/// <summary>
/// A signed-in user authorizes Token Vault at a provider: authorize/{AuthProviderID}?user=… sends
/// the browser to the connector's token requests one after another; each comes back to
/// "authorized" with its code and state, and when the last one came back the refresh tokens are
/// stored, encrypted, in place of the user's earlier ones for that provider.
/// </summary>
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class AuthorizeController : Controller {
	/// <summary>
	/// TempData key of the serialized AuthorizationFlow; both actions must use the same key.
	/// </summary>
	private const string FlowKey = "AuthorizationFlow";

	private readonly ISettingRepository settingRepository;
	private readonly IConnectorRepository connectorRepository;
	private readonly IUserRepository userRepository;
	private readonly IRefreshTokenRepository refreshTokenRepository;
	private readonly IPluginFactory pluginFactory;
	private readonly IEncryptionService encryptionService;

	public AuthorizeController(ISettingRepository settingRepository, IConnectorRepository connectorRepository, IUserRepository userRepository,
		IRefreshTokenRepository refreshTokenRepository, IPluginFactory pluginFactory, IEncryptionService encryptionService)
	{
		this.settingRepository = settingRepository;
		this.connectorRepository = connectorRepository;
		this.userRepository = userRepository;
		this.refreshTokenRepository = refreshTokenRepository;
		this.pluginFactory = pluginFactory;
		this.encryptionService = encryptionService;
	}

	/// <summary>
	/// The address the providers send the browser back to; an administrator registers it at the provider.
	/// </summary>
	public static string GetRedirectUri(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/authorized";

	/// <summary>
	/// Only what the flow needs from the connector's requests, kept as records so the flow
	/// serializes to JSON.
	/// </summary>
	private record TokenRequest(string RequestUri, string? State, string? TokenName);

	private record AuthorizedToken(string? TokenName, string? Account, string EncryptedToken);

	/// <summary>
	/// Index is the request whose answer is awaited; Tokens holds one entry per request already
	/// answered, in order.
	/// </summary>
	private record AuthorizationFlow(int ConnectorId, int UserId, TokenRequest[] Requests, int Index, AuthorizedToken[] Tokens);

	[HttpGet("authorize/{authProviderID}")]
	public IActionResult Authorize(string authProviderID, string? user) {
		var connector = TokenIssuanceService.FindConnector(this.settingRepository, this.connectorRepository, authProviderID);
		if (connector == null)
			return this.NotFound("The authorization provider ID is invalid.");
		if (!connector.Enabled)
			return this.StatusCode(StatusCodes.Status403Forbidden, $"The authorization provider \"{connector.DisplayName}\" is disabled.");

		var userName = Authentication.CurrentUser.GetUserPrincipalName(this.User);
		// A link made for another user is refused; the name compare ignores case.
		if (user != null && !string.Equals(user, userName, StringComparison.OrdinalIgnoreCase))
			return this.StatusCode(StatusCodes.Status403Forbidden, $"You are signed in as \"{userName}\", the link is for \"{user}\". Sign in as \"{user}\" and open the link again.");
		var signedInUser = userName == null ? null : this.userRepository.FindByUserPrincipalName(userName);
		if (signedInUser == null)
			return this.StatusCode(StatusCodes.Status403Forbidden, $"The user \"{userName}\" is unknown.");
		// userName is not null here, because a user was found for it.
		if (!this.settingRepository.IsAuthProviderAvailableFor(connector.Id, userName!))
			return this.StatusCode(StatusCodes.Status403Forbidden, $"The authorization provider \"{connector.DisplayName}\" is not available for the user \"{userName}\".");

		// Authorized passes the same redirect URI when it redeems the code.
		var requests = this.pluginFactory.CreateInstance(connector.Id).GetTokenRequests(GetRedirectUri(this.Request))
			.Select(r => new TokenRequest(r.RequestUri, r.State, r.TokenName)).ToArray();
		// The flow starts at the first request with no tokens.
		this.TempData[FlowKey] = JsonSerializer.Serialize(new AuthorizationFlow(connector.Id, signedInUser.Id, requests, 0, []));
		return this.Redirect(requests[0].RequestUri);
	}

	[HttpGet("authorized")]
	public async Task<IActionResult> Authorized(string? code, string? state, string? error, string? error_description) {
		// Reading the entry removes it from TempData, so every early return below ends the flow,
		// and the user must open the link again.
		var flow = this.TempData[FlowKey] is string json ? JsonSerializer.Deserialize<AuthorizationFlow>(json) : null;
		if (flow == null)
			return this.BadRequest("No authorization is in progress. Open the authorization link again.");
		var request = flow.Requests[flow.Index];
		// The state is checked only when the connector gave the request one.
		if (request.State != null && request.State != state)
			return this.BadRequest("The answer does not belong to the authorization in progress. Open the authorization link again.");
		if (error != null || string.IsNullOrEmpty(code))
			return this.BadRequest($"The provider refused the authorization: {error} {error_description}".TrimEnd());

		var connector = this.connectorRepository.Get(flow.ConnectorId);
		var result = await this.pluginFactory.CreateInstance(flow.ConnectorId).AcquireRefreshTokenAsync(code, GetRedirectUri(this.Request));
		// A result without a refresh token is kept as an empty string rather than encrypted.
		var tokens = flow.Tokens.Append(new AuthorizedToken(request.TokenName, result.Account,
			result.RefreshToken == null ? "" : this.encryptionService.EncryptString(result.RefreshToken))).ToArray();

		// With requests left, the flow is stored again with the next index and the token list so
		// far. For example, with two requests the first answer leads here, and the second goes on
		// to the insert.
		if (flow.Index + 1 < flow.Requests.Length) {
			this.TempData[FlowKey] = JsonSerializer.Serialize(flow with { Index = flow.Index + 1, Tokens = tokens });
			return this.Redirect(flow.Requests[flow.Index + 1].RequestUri);
		}

		// Passes the IDs of the user's current tokens for this connector along with the new ones,
		// which the repository stores in their place.
		this.refreshTokenRepository.Insert(
			this.refreshTokenRepository.GetAll(flow.UserId, flow.ConnectorId).Select(t => t.Id).ToArray(),
			tokens.Select(t => new RefreshToken { UserId = flow.UserId, ConnectorId = flow.ConnectorId, Account = t.Account!, TokenName = t.TokenName!, EncryptedToken = t.EncryptedToken }).ToArray());
		// Distinct shows an account once when several requests were authorized with it.
		return this.Content($"Token Vault is authorized for \"{connector.DisplayName}\" (account {string.Join(", ", tokens.Select(t => t.Account).Distinct())}). You can close this window.");
	}
}
