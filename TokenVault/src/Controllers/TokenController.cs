/*
 * Answers a token request by first choosing, from the Authorization header and
 * AllowRegisteredClientsOnly, either an error code or a provider ID. For a signed request,
 * GetClientKey also returns the client's public key. Without an error the issuance service
 * produces the result. The response is serialized with DataContractJsonSerializer and, only when
 * it succeeded and came from a signed request, encrypted for that key by Encrypt. Every failure,
 * thrown or returned, ends up in the same response type with a matching HTTP status.
 */
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using TokenVault.RepositoryMeta;
using TokenVaultClient;

namespace TokenVault.Controllers;

/// <summary>
/// What the client library (TokenVaultResponse) and the get-token command call. The provider ID
/// comes in the Authorization header: "Basic b64(ID)", or from a registered client
/// "Signature b64(thumbprint).b64(ID).b64(RSA-PSS-SHA256 signature of the ID)". A signed request's
/// 200 reply is encrypted for that client: base64 of [RSA-OAEP-SHA256(AES key)][16-byte IV][AES-256-CBC JSON].
/// With AllowRegisteredClientsOnly true only signed requests are served, with false only unsigned ones.
/// </summary>
[Route("api/token")]
[ApiController]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class TokenController : ControllerBase {
	private readonly ITokenIssuanceService tokenIssuanceService;
	private readonly IClientRepository clientRepository;
	private readonly GeneralOptions generalOptions;

	public TokenController(ITokenIssuanceService tokenIssuanceService, IClientRepository clientRepository, IOptions<GeneralOptions> generalOptions)
	{
		this.tokenIssuanceService = tokenIssuanceService;
		this.clientRepository = clientRepository;
		this.generalOptions = generalOptions.Value;
	}

	[HttpGet]
	public async Task<IActionResult> Get([FromQuery] string user, [FromQuery] string? scopeSetName) {
		TokenVaultResponse response;
		RSA? key = null;
		try {
			// If parsing fails the header is null; neither scheme then matches, and the provider
			// ID stays null.
			AuthenticationHeaderValue.TryParse(this.Request.Headers.Authorization, out var header);
			string? authProviderID = null;
			TokenVaultErrorCode? error = null;
			if (string.Equals(header?.Scheme, "Signature", StringComparison.OrdinalIgnoreCase)) {
				// key is set only on this path, so it is non-null only for a verified signed
				// request.
				if (this.generalOptions.AllowRegisteredClientsOnly == false)
					error = TokenVaultErrorCode.SignatureIsNotExpected;
				else if ((key = this.GetClientKey(header!.Parameter, out authProviderID)) == null)
					error = TokenVaultErrorCode.SignatureBelongsToUnknownClient;
			}
			else if (this.generalOptions.AllowRegisteredClientsOnly == true) {
				error = TokenVaultErrorCode.SignatureIsNotPresent;
			}
			else if (string.Equals(header?.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && header!.Parameter != null) {
				// A malformed base64 value throws and is answered by the catch below.
				authProviderID = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
			}

			if (error != null) {
				response = new TokenVaultResponse { ErrorCode = error.Value, ErrorMessage = error.Value switch {
					TokenVaultErrorCode.SignatureIsNotExpected => "This service does not accept signed requests.",
					TokenVaultErrorCode.SignatureIsNotPresent => "This service serves registered clients only; the request is not signed.",
					_ => "The request's signature does not belong to a registered client.",
				} };
			}
			else {
				// The redirect URI is the same one AuthorizeController gives the providers.
				var result = await this.tokenIssuanceService.IssueTokenAsync(authProviderID, user, scopeSetName, AuthorizeController.GetRedirectUri(this.Request));
				response = new TokenVaultResponse {
					ErrorCode = result.ErrorCode,
					ErrorMessage = result.ErrorMessage,
					AccessToken = result.AccessToken,
					TokenType = result.ErrorCode == TokenVaultErrorCode.Ok ? "Bearer" : null,
					UserEmail = result.UserEmail,
					ValidUntilUtc = result.ValidUntilUtc,
					AuthProviderDisplayName = result.AuthProviderDisplayName,
				};
			}
		}
		catch (Exception ex) {
			// Any exception, including bad base64 in the header, becomes InternalError (status
			// 500) carrying the exception's message.
			response = new TokenVaultResponse { ErrorCode = TokenVaultErrorCode.InternalError, ErrorMessage = ex.Message };
		}

		// Disposes the client key after use; a null key is allowed by using.
		using (key) {
			var json = new MemoryStream();
			new DataContractJsonSerializer(typeof(TokenVaultResponse)).WriteObject(json, response);
			// Only a successful reply to a signed request is encrypted; signed errors go back as
			// plain JSON.
			if (response.ErrorCode == TokenVaultErrorCode.Ok && key != null)
				return this.Content(Convert.ToBase64String(Encrypt(json.ToArray(), key)), "text/plain");

			// Codes not listed, such as the three signature errors, map to 401.
			return new ContentResult {
				StatusCode = response.ErrorCode switch {
					TokenVaultErrorCode.Ok => StatusCodes.Status200OK,
					TokenVaultErrorCode.InternalError => StatusCodes.Status500InternalServerError,
					TokenVaultErrorCode.UnknownUser or TokenVaultErrorCode.RefreshTokenNotFound => StatusCodes.Status404NotFound,
					TokenVaultErrorCode.AccessDenied or TokenVaultErrorCode.ProviderIsDisabled => StatusCodes.Status403Forbidden,
					TokenVaultErrorCode.InvalidScopeSet or TokenVaultErrorCode.CannotAcquireAccessToken => StatusCodes.Status400BadRequest,
					_ => StatusCodes.Status401Unauthorized,
				},
				Content = Encoding.UTF8.GetString(json.ToArray()),
				ContentType = "application/json",
			};
		}
	}

	/// <summary>
	/// The registered client's public key when the signature is that client's, else null. The
	/// stored key is the certificate's public key (X509Certificate2.GetPublicKey(): PKCS#1 RSAPublicKey).
	/// </summary>
	private RSA? GetClientKey(string? parameter, out string? authProviderID) {
		authProviderID = null;
		// The three dot-separated parts are thumbprint, provider ID and signature, each base64.
		var parts = (parameter ?? "").Split('.');
		if (parts.Length != 3)
			return null;
		var thumbprint = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
		var authProviderIDBytes = Convert.FromBase64String(parts[1]);
		if (!this.clientRepository.FindByThumbprint(thumbprint, out var publicKey))
			return null;

		var rsa = RSA.Create();
		rsa.ImportRSAPublicKey(publicKey, out _);
		// The signature covers the decoded ID bytes, not their base64 text; on failure the key is
		// disposed here because the caller gets null.
		if (!rsa.VerifyData(authProviderIDBytes, Convert.FromBase64String(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) {
			rsa.Dispose();
			return null;
		}
		// The ID is taken only after the signature over those same bytes has verified.
		authProviderID = Encoding.UTF8.GetString(authProviderIDBytes);
		return rsa;
	}

	private static byte[] Encrypt(byte[] content, RSA key) {
		using var aes = Aes.Create();
		// The size is set before GenerateKey, so the key is 32 bytes.
		aes.KeySize = 256;
		aes.GenerateKey();
		aes.GenerateIV();
		var data = new MemoryStream();
		// The RSA block is as long as the key's modulus, for example 256 bytes for a 2048-bit key;
		// the reader splits there and then takes the 16-byte IV.
		data.Write(key.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256));
		data.Write(aes.IV);
		// EncryptCbc pads with PKCS7 by default, so 100 bytes of JSON become 112.
		data.Write(aes.EncryptCbc(content, aes.IV));
		return data.ToArray();
	}
}
