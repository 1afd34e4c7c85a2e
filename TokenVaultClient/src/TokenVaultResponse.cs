using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TokenVaultClient
{
	/// <summary>
	/// Token Vault API response.
	/// </summary>
	[DataContract]
	public class TokenVaultResponse
	{
		/// <summary>
		/// Gets an access token acquired by Token Vault.
		/// </summary>
		/// <remarks>
		/// For security reasons this property will be null if client certificate does not match the one configured for your application in Token Vault service.
		/// </remarks>
		[DataMember(Name = "accessToken")]
		public string AccessToken { get; set; }

		/// <summary>
		/// User-defined claims.
		/// </summary>
		[DataMember(Name = "userClaims")]
		public TokenVaultUserClaim[] UserClaims { get; set; }

		/// <summary>
		/// User's email address.
		/// </summary>
		[DataMember(Name = "userEmail")]
		public string UserEmail { get; set; }

		/// <summary>
		/// Gets type of <see cref="AccessToken"/> token.
		/// </summary>
		/// <remarks>
		/// This will always be "Bearer".
		/// </remarks>
		[DataMember(Name = "tokenType")]
		public string TokenType { get; set; }

		/// <summary>
		/// Gets error code if token was not acquired. 
		/// </summary>
		[DataMember(Name = "errorCode")]
		public TokenVaultErrorCode ErrorCode { get; set; }

		/// <summary>
		/// Gets error message if token was not acquired. 
		/// </summary>
		[DataMember(Name = "errorMessage")]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Gets access token expiration time in UTC ("O" format).
		/// </summary>
		[DataMember(Name = "validUntilUtc")]
		public string ValidUntilUtcText
		{
			get
			{
				// The round-trip format keeps the Kind, so a UTC value serializes with a trailing
				// "Z".
				return this.ValidUntilUtc.ToString("O");
			}
			set
			{
				// A missing or unparsable value leaves DateTime.MinValue, so a failed parse looks
				// like an already expired token rather than an error. A trailing "Z" keeps the
				// value in UTC.
				DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var validUntilUtc);
				this.ValidUntilUtc = validUntilUtc;
			}
		}

		/// <summary>
		/// Gets display name of authentication provider linked to the token.
		/// </summary>
		[DataMember(Name = "authProviderDisplayName")]
		public string AuthProviderDisplayName { get; set; }

		/// <summary>
		/// Gets access token expiration time (UTC).
		/// </summary>
		[IgnoreDataMember]
		public DateTime ValidUntilUtc { get; set; }

		/// <summary>
		/// Gets authentication token from Token Vault service (synchronous).
		/// </summary>
		/// <param name="baseUri">Token Vault service's base URI (e.g. "https://vault.example").</param>
		/// <param name="authProviderID">Authentication provider's ID.</param>
		/// <param name="userPrincipalName">This is the logon name (e.g. "user@domain.example").</param>
		/// <param name="scopeSetName">Name of scope-set [optional - for refresh tokens only].</param>
		/// <param name="clientCertificate">Client certificate (if using http(s)).</param>
		/// <param name="cultureName">Name of <see cref="CultureInfo"/> to be used for this request's localization [optional].</param>
		/// <param name="timeout">HTTP request timeout in milliseconds</param>
		/// <returns>Token Vault response.</returns>
		public static TokenVaultResponse Get(string baseUri, string authProviderID, string userPrincipalName, string scopeSetName = null, X509Certificate2 clientCertificate = null, string cultureName = null, int timeout = 100000)
		{
			// Same thread-pool wrapping as the async method, so synchronous callers cannot
			// deadlock on their own context.
			return Task.Run<TokenVaultResponse>(() => TokenVaultResponse.GetAsync(baseUri, authProviderID, userPrincipalName, scopeSetName, clientCertificate, cultureName, timeout)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Gets authentication token from Token Vault service (asynchronous).
		/// </summary>
		public static async Task<TokenVaultResponse> GetAsync(string baseUri, string authProviderID, string userPrincipalName, string scopeSetName = null, X509Certificate2 clientCertificate = null, string cultureName = null, int timeout = 100000)
		{
			if (string.IsNullOrEmpty(baseUri))
			{
				throw new ArgumentNullException(nameof(baseUri));
			}
			if (string.IsNullOrEmpty(authProviderID))
			{
				throw new ArgumentNullException(nameof(authProviderID));
			}
			if (string.IsNullOrEmpty(userPrincipalName))
			{
				throw new ArgumentNullException(nameof(userPrincipalName));
			}

			// 1) Determine culture for glossary:

			var culture = !string.IsNullOrWhiteSpace(cultureName)
				? new CultureInfo(cultureName)
				: Thread.CurrentThread.CurrentUICulture;
			// Only the two-letter code is sent and used for lookup; for example "de-CH" becomes
			// "de".
			var language = culture?.TwoLetterISOLanguageName;

			// 2) Construct URL:

			var requestUrl = $"{baseUri}/api/token?user={HttpUtility.UrlEncode(userPrincipalName)}";
			if (!string.IsNullOrWhiteSpace(scopeSetName))
			{
				requestUrl += $"&scopeSetName={HttpUtility.UrlEncode(scopeSetName)}";
			}
			if (!string.IsNullOrWhiteSpace(language))
			{
				// The language code is not URL-encoded, which relies on two-letter ISO codes being
				// plain letters.
				requestUrl += $"&lang={language}";
			}

			// 3) Send HTTP(S) request:

			using (var httpClient = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(timeout) })
			{
				var tokenResponse = default(TokenVaultResponse);
				try
				{
					using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUrl))
					{
						// The provider ID always goes in the Authorization header, either as a
						// signed token or as Basic.
						requestMessage.Headers.Authorization = GetAuthenticationHeader(authProviderID, clientCertificate);
						using (var responseMessage = await httpClient.SendAsync(requestMessage))
						using (var stream = await responseMessage.Content.ReadAsStreamAsync())
						{
							// Passing the certificate tells FromResponse to expect an encrypted
							// body on a 200 reply.
							tokenResponse = FromResponse(responseMessage.StatusCode, stream, clientCertificate);
						}
					}
				}
				catch (Exception exc)
				{
					// Any failure, including timeouts, bad base64, decryption or JSON errors, is
					// reported as a connection failure rather than thrown.
					Trace.TraceError($"Cannot communicate with Token Vault ({baseUri}) response. Details: {exc}");
					tokenResponse = new TokenVaultResponse()
					{
						ErrorCode = TokenVaultErrorCode.ConnectionFailure,
						ErrorMessage = string.Format(Glossary.GetString(language, "AuthTokenCannotConnectTokenVault"), baseUri),
					};
				}

				// 4) Compose end-user messages:

				switch (tokenResponse.ErrorCode)
				{
					case TokenVaultErrorCode.Ok:
						// Do nothing.
						break;
					case TokenVaultErrorCode.RefreshTokenNotFound:
					case TokenVaultErrorCode.UnknownUser:
						// These codes keep the server message and append a prompt to authorize,
						// naming the provider's display name.
						tokenResponse.ErrorMessage += string.Format(Glossary.GetString(language, "AuthTokenPleaseAuthorize"), baseUri, tokenResponse.AuthProviderDisplayName);
						break;
					default:
						// All other failures wrap the server message inside the localized text,
						// replacing the original.
						tokenResponse.ErrorMessage = string.Format(Glossary.GetString(language, "AuthTokenCannotGetToken"), baseUri, tokenResponse.ErrorMessage);
						break;
				}
				return tokenResponse;
			}
		}

		private static AuthenticationHeaderValue GetAuthenticationHeader(string authProviderID, X509Certificate2 clientCertificate)
		{
			var scheme = default(string);
			var value = default(string);
			var authProviderIDBytes = Encoding.UTF8.GetBytes(authProviderID);
			if (clientCertificate != null)
			{
				// The private key signs the UTF-8 provider ID with SHA-256 and PSS padding; a
				// certificate without an RSA private key fails here.
				var signature /**/ = clientCertificate.GetRSAPrivateKey().SignData(authProviderIDBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
				scheme  /*   */  = "Signature";
				// The value is three base64 parts joined by dots: thumbprint text, provider ID and
				// signature.
				value  /*    */  = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientCertificate.Thumbprint)) + "." +
				/*     */        Convert.ToBase64String(authProviderIDBytes) + "." +
				/*     */        Convert.ToBase64String(signature);
			}
			else
			{
				scheme  /*   */  = "Basic";
				// Without a certificate the header is "Basic" carrying only the base64 provider
				// ID, with no password part.
				value  /*    */  = Convert.ToBase64String(authProviderIDBytes);
			}

			return new AuthenticationHeaderValue(scheme, value);
		}

		private static TokenVaultResponse FromResponse(HttpStatusCode statusCode, Stream stream, X509Certificate2 clientCertificate)
		{
			var jsonSerializer = new DataContractJsonSerializer(typeof(TokenVaultResponse));
			// Only a 200 reply to a certificate request is encrypted; error replies and requests
			// without a certificate come back as plain JSON.
			if (statusCode == HttpStatusCode.OK &&
				clientCertificate != null)
			{
				var data = default(byte[]);
				using (var sr = new StreamReader(stream))
				{
					data = Convert.FromBase64String(sr.ReadToEnd());
				}
				using (var dataStream = new MemoryStream(data))
				using (var dataReader = new BinaryReader(dataStream))
				{
					// The body is base64 of RSA-encrypted AES key, 16-byte IV, then AES
					// ciphertext. A 2048-bit key gives a 256-byte key block.
					var rsaKeySize = clientCertificate.GetRSAPublicKey().KeySize / 8;
					var rsaEncryptedAesKey = dataReader.ReadBytes(rsaKeySize);
					using (var aes = CreateAesCryptoServiceProvider())
					{
						// The RSA decryption must use OAEP with SHA-256 to match the sender, and
						// the recovered key must be 32 bytes for AES-256.
						aes.Key = clientCertificate.GetRSAPrivateKey().Decrypt(rsaEncryptedAesKey, RSAEncryptionPadding.OaepSHA256);
						aes.IV = dataReader.ReadBytes(16);
						// Everything after the IV is ciphertext; TransformFinalBlock strips the
						// padding and throws if the key or data do not match.
						var aesEncryptedContent = dataReader.ReadBytes((int)(dataStream.Length - dataStream.Position));
						using (var decryptor = aes.CreateDecryptor())
						using (var responseStream = new MemoryStream(decryptor.TransformFinalBlock(aesEncryptedContent, 0, aesEncryptedContent.Length)))
						{
							return (TokenVaultResponse)jsonSerializer.ReadObject(responseStream);
						}
					}
				}
			}
			else
			{
				return (TokenVaultResponse)jsonSerializer.ReadObject(stream);
			}
		}

		private static Aes CreateAesCryptoServiceProvider()
		{
			var aes = Aes.Create("AesCryptoServiceProvider");
			if (aes == null)
			{
				throw new NotSupportedException("Failed to create AesCryptoServiceProvider.");
			}
			// These settings must match the sender: 256-bit key, 128-bit blocks, CBC mode and the
			// default PKCS7 padding.
			aes.KeySize = 256;
			aes.BlockSize = 128;
			aes.Mode = CipherMode.CBC;
			return aes;
		}
	}
}
