/*
 * Declares reads and writes of RefreshToken rows, looked up by user, connector and token name;
 * Insert takes the IDs of tokens to revoke together with the new tokens in one call.
 */
using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IRefreshTokenRepository
    {
        IEnumerable<RefreshToken> GetAll();
        IEnumerable<RefreshToken> GetAll(int userID, int connectorID);

        RefreshToken Get(int userId, int connectorId, string tokenName, out int authorizedScopeSetCount);
        IEnumerable<RefreshToken> GetByUserId(int userId);
        void Update(RefreshToken refreshToken);

        void Insert(
            int[] refreshTokensToRevoke,
            IEnumerable<RefreshToken> refreshTokens
        );

        /// <summary>
        /// currentUserId is nullable, so revocation can be requested without a current user.
        /// </summary>
        void RevokeRefreshTokens(int? currentUserId, int[] refreshTokenIDs);
    }
}
