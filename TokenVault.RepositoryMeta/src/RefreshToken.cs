using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace TokenVault.RepositoryMeta
{
	/// <summary>
	/// Guards for entities read from storage.
	/// </summary>
	public static class EntityExtensions
	{
        public static RefreshToken ThrowExceptionWhenInvalid(
            this RefreshToken refreshToken
            )
		{
            // Null, empty and whitespace-only tokens all count as missing, and a null entity is
            // rejected too. The message then shows an empty id.
            if(string.IsNullOrWhiteSpace(refreshToken?.EncryptedToken))
            {
                throw new InvalidOperationException($"Refresh token (id:{refreshToken?.Id}) data is missing.");
            }

            // Returns the same instance so the check can be chained into an expression.
            return refreshToken;
        }
    }

    [Table("RefreshTokens")]
    public class RefreshToken
    {
        public int Id { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        /// <summary>
        /// Local user ID.
        /// </summary>
		public int UserId { get; set; }

        /// <summary>
        /// Service ID.
        /// </summary>
        public int ConnectorId { get; set; }

        /// <summary>
        /// User's account at that service.
        /// </summary>
		public string Account { get; set; }

        /// <summary>
        /// Encrypted service token value, or empty string, if refresh token is not used.
        /// </summary>
        [Column("Token")]
        public string EncryptedToken { get; set; }

        /// <summary>
        /// When <see cref="Scope"/> has more than one ScopeSet, the JSON
        /// object stores data about how to retrieve refresh token values
        /// for different ScopeSet members;
        /// otherwise, this is NULL.
        /// </summary>
        [Column("TokenInfo")]
        public string EncryptedTokenInfo { get; set; }

        /// <summary>
        /// Name to refer to this token.
        /// </summary>
        public string TokenName { get; set; }

        /// <summary>
        /// Row version for optimistic concurrency, so a concurrent update to the same token fails
        /// instead of silently overwriting.
        /// </summary>
        [Timestamp]
        public byte[] Timestamp { get; set; }

        public Connector Connector { get; set; }

        public User User { get; set; }

        public override string ToString()
        {
            // Shows ids, token name and account. The encrypted token and token info are left out
            // of logs.
            return $"Refresh Token (Id={Id}, UserId={UserId}, ConnectorId={ConnectorId}, TokenName={TokenName}) - {Account}";
        }
    }
}
