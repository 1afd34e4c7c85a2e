/*
 * Runs an OAuth 2.0 authorization-code flow against the Microsoft identity platform v2.0 endpoints
 * for the scope sets chosen in Settings. The endpoint combines the selected national cloud with a
 * tenant segment taken from the supported account type. GetTokenRequests yields one browser URL
 * for each selected scope set. AcquireRefreshTokenAsync exchanges the code returned from each URL,
 * and AcquireAccessTokenAsync later trades the refresh token for access tokens.
 * GetRefreshTokenInfo computes refresh-token expiry from the configured lifetime.
 */
namespace TokenVault.Connectors.Office365
{
	using System;
	using System.Collections.Generic;
	using System.IdentityModel.Tokens.Jwt;
	using System.Linq;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text.Json;
	using System.Threading.Tasks;
	using System.Web;

	public sealed class Office365Connector : ConnectorBase<Config, Settings>
	{
		private readonly HttpClient httpClient;

		/// <summary>
		/// These base scopes go into every authorize URL, and they are the only scopes the two
		/// token-endpoint calls send.
		/// </summary>
		private readonly string scope = "offline_access openid email " /* See https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-auth-code-flow#supported-scopes */;

		public Office365Connector(IConfigurationProvider configurationProvider, HttpClient httpClient)
			: base(configurationProvider)
		{
			this.httpClient = httpClient;
		}

		public string OAuth2EndpointUrl
		{
			get
			{
				// A value that does not parse as an integer falls back to default, which is
				// MyOrganization (0), so the tenant name is used in that case.
				var supportedAccountTypes = int.TryParse(settings.SupportedAccountTypes.Value, out var index)
					? (SupportedAccountTypes)index
					: default;
				var tenant = supportedAccountTypes switch
				{
					SupportedAccountTypes.AnyOrganizations => "organizations" /* https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-protocols-oidc#endpoints */,
					SupportedAccountTypes.AnyOrganizationsAndPersonal => "common",
					SupportedAccountTypes.Personal => "consumers",
					SupportedAccountTypes.MyOrganization => settings.TenantName.Value + ".onmicrosoft.com",
					_ => throw new NotSupportedException($"Supported account type '{(SupportedAccountTypes)settings.SupportedAccountTypes.SelectedIndex}' is invalid.")
				};
				// Example: tenant "abc" on a cloud with base URL B gives
				// B/abc.onmicrosoft.com/oauth2/v2.0, and Personal gives B/consumers/oauth2/v2.0.
				return AzureAdEndpointUrl + '/' + tenant + "/oauth2/v2.0";
			}
		}

		/// <summary>
		/// Base URL of the national cloud selected in settings; the logout URL also uses it
		/// directly.
		/// </summary>
		public string AzureAdEndpointUrl => AzureInstance.GetBaseURL(settings.NationalCloud.Value);

		/// <summary>
		/// This is an iterator, so nothing is computed until the caller enumerates, including the
		/// state GUIDs, and each enumeration produces new states.
		/// </summary>
		public override IEnumerable<TokenRequestInfo> GetTokenRequests(string redirectUri)
		{
			string state = Guid.NewGuid().ToString("N");
			// The template is formatted twice. The first pass fills {0} to {5} and turns {{0}}
			// into {0}, which leaves a slot for the scopes, e.g.
			// .../authorize?client_id=X&...&scope={0}&state=S.
			const string CreateOAuth2AuthorizationUrlPreTemplate = "{0}/authorize?client_id={1}&response_type={2}&redirect_uri={3}&response_mode={4}&scope={{0}}&state={5}";
			var createOAuth2AuthorizationUrlPreTemplate = string.Format(CreateOAuth2AuthorizationUrlPreTemplate, OAuth2EndpointUrl, settings.ClientID.Value, "code", redirectUri, "query", state);

			var tokenRequests = new List<(string tokenName, string scopes)>();
			// Selected IDs with no matching config key are dropped, and the list keeps the
			// selection order, so the first entry found gets the logout-wrapped request.
			foreach (var selectedScopeSet in settings.ScopeSets.SelectedItems.Select(item => item.ID))
			{
				if (config.ScopeSets.TryGetValue(selectedScopeSet, out var scopes))
				{
					// Scopes are joined with spaces after the tenant is substituted, so with
					// tenant abc each {TenantName} in a scope becomes abc.
					tokenRequests.Add((selectedScopeSet, string.Join(' ', scopes.Select(scopeName => scopeName.Replace("{TenantName}", settings.TenantName.Value)))));
				}
			}

			// That's the basic MSAL implementation: https://github.com/AzureAD/microsoft-authentication-library-for-dotnet/blob/440de37097e7b99834bf82ee103211fb68ebf951/src/Microsoft.Identity.Client/Internal/Requests/AuthorizationCodeRequest.cs#L226

			// TokenVault users must consent "offline_access", "openid" and "email" beforehand
			var openIdProfileScope = scope;
			// Indexing assumes that at least one selected scope set was found in config; with
			// none, this line throws once enumeration reaches it.
			var initialAuthorizationUrl = string.Format(createOAuth2AuthorizationUrlPreTemplate, openIdProfileScope + ' ' + tokenRequests[0].scopes);

			// Then we need an extra token
			var postLogoutRedirectUri = HttpUtility.UrlEncode(initialAuthorizationUrl);
			// The first request signs the user out at the common endpoint and then redirects to
			// the encoded authorize URL for the first scope set. It reuses the state built above.
			yield return new TokenRequestInfo
			{
				TokenName = tokenRequests[0].tokenName,
				RequestUri = AzureAdEndpointUrl + "/common/oauth2/logout?post_logout_redirect_uri=" + postLogoutRedirectUri,
				State = state
			};

			// Then we need extra tokens for all other scopes
			foreach (var (tokenName, scopes) in tokenRequests.Skip(1))
			{
				// Each further request needs its own state, and the state sits inside the
				// template, so the template is rebuilt.
				state = Guid.NewGuid().ToString("N");
				createOAuth2AuthorizationUrlPreTemplate = string.Format(CreateOAuth2AuthorizationUrlPreTemplate, OAuth2EndpointUrl, settings.ClientID.Value, "code", redirectUri, "query", state);
				var createCodeUrl = string.Format(createOAuth2AuthorizationUrlPreTemplate, openIdProfileScope + ' ' + scopes);
				yield return new TokenRequestInfo
				{
					TokenName = tokenName,
					RequestUri = createCodeUrl,
					State = state
				};
			}
		}

		/// <summary>
		/// Exchanges an authorization code for tokens with the client secret, sending only the base
		/// scopes.
		/// </summary>
		public override async Task<RefreshTokenResult> AcquireRefreshTokenAsync(string accessCode, string redirectUri)
		{
			var json = await (await httpClient.PostAsync(OAuth2EndpointUrl + "/token", new FormUrlEncodedContent(
				new[] {
					new KeyValuePair<string, string>("client_id", settings.ClientID.Value),
					new KeyValuePair<string, string>("scope", scope),
					new KeyValuePair<string, string>("code", accessCode),
					new KeyValuePair<string, string>("redirect_uri", redirectUri),
					new KeyValuePair<string, string>("grant_type", "authorization_code"),
					new KeyValuePair<string, string>("client_secret", settings.ClientSecret.Value)
				})))
				.ReadAsOAuth2ResponseAsync();

			// The user name is the email claim of the ID token, or null when the token has no such
			// claim.
			return new(json, GetUserName(json.IdToken));
		}

		/// <summary>
		/// Trades a refresh token for a new access token through the refresh_token grant.
		/// </summary>
		public override async Task<AccessTokenResult> AcquireAccessTokenAsync(string refreshToken, string redirectUri, string tokenInfo)
		{
			var json = await (await httpClient.PostAsync(OAuth2EndpointUrl + "/token", new FormUrlEncodedContent(
				new[] {
					new KeyValuePair<string, string>("client_id", settings.ClientID.Value),
					new KeyValuePair<string, string>("scope", scope),
					new KeyValuePair<string, string>("refresh_token", refreshToken),
					new KeyValuePair<string, string>("grant_type", "refresh_token"),
					new KeyValuePair<string, string>("client_secret", settings.ClientSecret.Value)
				})))
				.ReadAsOAuth2ResponseAsync();

			return new(json);
		}

		public override RefreshTokenInfo GetRefreshTokenInfo(RefreshTokenInfo refreshTokenInfo)
		{
			// Example: a token acquired at day 0 with the default 90-day lifetime expires at day
			// 90. The passed instance is modified and then returned.
			refreshTokenInfo.ExpiryDateTime = refreshTokenInfo.AcquiredAt + config.RefreshTokenLifetime;
			return refreshTokenInfo;
		}

		/// <summary>
		/// Scope sets, tenant and cloud all shape the authorize URLs or the token endpoint, so
		/// changing any of them makes stored tokens obsolete.
		/// </summary>
		protected override bool WillExistingTokensGetObsoleteAfterChange() => base.WillExistingTokensGetObsoleteAfterChange()
			|| settings.ScopeSets.HasBeenModified()
			|| settings.TenantName.HasBeenModified()
			|| settings.NationalCloud.HasBeenModified();

		private static string GetUserName(string idToken) => new JwtSecurityToken(idToken).Claims.FirstOrDefault(c => c.Type == "email")?.Value;
	}
}
