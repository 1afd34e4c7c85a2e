using System;
using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IPasscodeRepository
    {
        /// <summary>
        /// Deletes user secrets with user IDs specified.
        /// </summary>
        void DeleteSecrets(params int[] userIDs);

        /// <summary>
        /// Deletes user secrets depending on how they are used.
        /// </summary>
        void DeleteSecrets(bool includingAuthenticatorAppSecrets, bool includingTokenVaultSecrets);

        /// <summary>
        /// Retrieves secrets of all users. 
        /// </summary>
        IEnumerable<UserSecretWithUserName> EnumerateSecrets();

        /// <summary>
        /// Retrieves secret of user specified.
        /// </summary>
        UserSecret GetSecret(int userID);

        /// <summary>
        /// Retrieves user secret count depending on how secrets are used.
        /// </summary>
        int GetSecretCount(bool includingAuthenticatorAppSecrets, bool includingTokenVaultSecrets);

        /// <summary>
        /// Passes mutable user secret object to callback function supplied
        /// and stores updated user secret if callback function returned True.
        /// </summary>
        void ProcessSecret(int userID, Func<UserSecret, bool> processCallback);

        /// <summary>
        /// Saves secret specified in DB.
        /// </summary>
        void SetSecret(int userID, UserSecret secret);

        /// <summary>
        /// Resets failure info for secrets of users specified.
        /// </summary>
        void UnblockSecrets(params int[] userIDs);
    }
}
