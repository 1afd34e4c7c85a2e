namespace TokenVaultClient
{
	/// <summary>
	/// Error conditions returned from token vault API.
	/// </summary>
	public enum TokenVaultErrorCode
	{
		/// <summary>
		/// Cannot communicate with Token Vault.
		/// </summary>
		ConnectionFailure = -1,

		/// <summary>
		/// Authentication token delivered to client.
		/// </summary>
		Ok = 0,

		/// <summary>
		/// An internal error occurred in Token Vault.
		/// </summary>
		InternalError = 1,

		/// <summary>
		/// Refresh was not found for this user - prompt user to launch browser and authenticate using: https://yourvaultbaseuri/authorize/AuthProviderID?user=yourname@domain
		/// </summary>
		RefreshTokenNotFound = 2,

		/// <summary>
		/// User [mapping] not found.
		/// </summary>
		UnknownUser = 3,

		/// <summary>
		/// Token Vault cannot acquire access token using refresh token - your IdP may require user to re-authenticate (or at least re-authorize your application).
		/// </summary>
		CannotAcquireAccessToken = 4,

		/// <summary>
		/// Access is denied for this user to Token Vault (there may be a conditional access policy not satisfied in IdP).
		/// </summary>
		AccessDenied = 5,

		/// <summary>
		/// Invalid authentication provider ID - ID does not match the ID in Token Vault's /AuthProvider/property[@name='ID'].
		/// </summary>
		InvalidProviderID = 6,

		/// <summary>
		/// Invalid scope set name - scope-set name was not found in Token Vault's /AuthProvider/ScopeSets/ScopeSet/@name.
		/// </summary>
		InvalidScopeSet = 7,

		/// <summary>
		/// Authentication provider ID is not specified in HTTP request (no 'Basic' authentication header sent from client).
		/// </summary>
		ProviderIdIsNotSpecified = 8,

		/// <summary>
		/// Authentication provider with specified ID is disabled (see 'Enabled' attribute of /AuthProvider element in configuration file).
		/// </summary>
		ProviderIsDisabled = 9,

		/// <summary>
		/// Client signature is not included in HTTP request.
		/// </summary>
		SignatureIsNotPresent = 10,

		/// <summary>
		/// Client signature is present in HTTP request but not allowed for authentication provider.
		/// Client secret must not be defined for /AuthProvider element when Use mutual TLS = true.
		/// </summary>
		SignatureIsNotExpected = 11,

		/// <summary>
		/// Client signature thumbprint does not match any effective TokenVault certificate.
		/// </summary>
		SignatureBelongsToUnknownClient = 12,
	}
}
