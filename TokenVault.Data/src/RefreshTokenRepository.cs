using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;

/// <summary>
/// A implementation of RefreshTokenRepo which is completely Stateless.
/// </summary>
public class RefreshTokenRepository : IRefreshTokenRepository
{
    private readonly DB db;

    public RefreshTokenRepository(DB db) => this.db = db;

    /// <summary>
    /// If one refresh token is available in db - returns it. Otherwise returns null.
    /// </summary>
    public RefreshToken Get(int userId, int connectorId, string tokenName, out int authorizedScopeSetCount)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"userId: {userId}, connectorId: {connectorId}, tokenName: {tokenName}");

        RefreshToken refreshToken = null;
        // Check if this user has any OAuth2 refresh tokens from previous sessions:
        int numberOfTokens = db.RefreshTokenEntities.Count(x => x.UserId == userId && x.ConnectorId == connectorId);
        // The same count is returned through authorizedScopeSetCount, so callers see it even when
        // no token matches; zero rows means null is returned without a second query.
        if (numberOfTokens > 0)
        {
            // Find the specified refresh token or if only one refresh token is available, use it
            refreshToken = db.RefreshTokenEntities.FirstOrDefault(x => x.UserId == userId && x.ConnectorId == connectorId && (x.TokenName == tokenName || (tokenName == null && numberOfTokens == 1)));
            functionLogger.ReturnValue = $"{(refreshToken != null ? "Found 1" : "Not found")} of {numberOfTokens} refresh tokens";
        }
        else
        {
            functionLogger.ReturnValue = "No refresh token";
        }
        authorizedScopeSetCount = numberOfTokens;
        return refreshToken;
    }

    /// <summary>
    /// Returns all RefreshTokens of the specified user.
    /// </summary>
    public IEnumerable<RefreshToken> GetByUserId(int userId)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"userId: {userId}");
        // AsEnumerable pulls every refresh token row into memory before filtering by user, so this
        // loads the whole table.
        return db.RefreshTokenEntities.AsEnumerable().Where(x => x.UserId == userId);
    }

    /// <summary>
    /// Returns all RefreshTokens.
    /// </summary>
    public IEnumerable<RefreshToken> GetAll()
    {
        using var functionLogger = Logger.CreateFunctionLogger();
        return db.RefreshTokenEntities.
            Include(refreshToken => refreshToken.Connector).
            Include(refreshToken => refreshToken.User).AsEnumerable();
    }

    /// <summary>
    /// Results are untracked, so changing them and calling SaveChanges or Update does not persist
    /// anything.
    /// </summary>
    public IEnumerable<RefreshToken> GetAll(int userId, int connectorId) => 
        db.RefreshTokenEntities.AsNoTracking().Where(r => r.UserId == userId && r.ConnectorId == connectorId);

    /// <summary>
    /// Adds the specified refresh token to db.
    /// Removes the refresh tokens with specified ids.
    /// Throws exception if dbEntities with those IDs couldn't be found.
    /// Sets refreshToken timestamp to current time. Unfortunately DB 
    /// triggers are not usable in this case so only .net can handle it.
    /// </summary>
    public void Insert(int[] refreshTokensToRevoke, IEnumerable<RefreshToken> refreshTokens)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"refreshTokensToRevoke.Length: {refreshTokensToRevoke.Length}");
        var isInserted = false;
        // It is possible to spam our services with token requests, causing 
        // a high concurrency ratio and making it a deadlock situation:
        // The same row needs to updated by multiple transactions concurrently 
        // which causes the operation to fail after a long wait.
        // The operation is rolled back in SQL Server but is not handled as expected.
        while (!isInserted)
        {
            try
            {
                // Re-read on every retry so a token removed by another request in the meantime is
                // noticed instead of deleted twice.
                var previousRefreshTokens = db.RefreshTokenEntities.AsNoTracking().Where(r => refreshTokensToRevoke.Contains(r.Id)).ToArray();
                // A length mismatch means at least one ID is gone; the throw is not a concurrency
                // exception, so it leaves the loop and no new tokens are added. Duplicate IDs in
                // refreshTokensToRevoke also cause this throw, since the query returns each row
                // once.
                if (previousRefreshTokens.Length != refreshTokensToRevoke.Length)
                    throw new InvalidOperationException($"Someone revoked one or more of these refresh tokens in the meantime: [{string.Join(", ", refreshTokensToRevoke)}]. Discarding the newly obtained refresh tokens!");
                foreach (var previousRefreshToken in previousRefreshTokens)
                {
                    functionLogger.Verbose($"Revoke refresh token with ID: {previousRefreshToken.Id}");
                    db.RefreshTokenEntities.Remove(previousRefreshToken);
                }
                foreach (var refreshToken in refreshTokens)
                {
                    functionLogger.Verbose($"Insert new refresh token: {refreshToken}");
                    // Both timestamps come from one read of the clock, so a new token has
                    // DateCreated equal to DateModified.
                    refreshToken.DateModified = DateTime.UtcNow;
                    refreshToken.DateCreated = refreshToken.DateModified;
                    db.RefreshTokenEntities.Add(refreshToken);
                }
                // Removals and inserts go in one SaveChanges, so the revoke and the insert succeed
                // or fail together.
                db.SaveChanges();
                isInserted = true;
            }
            catch (DbUpdateConcurrencyException e)
            {
                functionLogger.Warning($"Failed to delete refresh tokens (IDs: [{string.Join(", ", refreshTokensToRevoke)}] and insert the new refresh tokens. Trying to insert again...", e);
                DiscardUnsavedRefreshTokenChanges();
            }
        }
    }

    public void Update(RefreshToken refreshToken)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"refreshToken: {refreshToken}");
        // Id 0 means the entity was never stored, so there is no row to update.
        if (refreshToken.Id == 0)
            throw new InvalidOperationException($"Cannot update refresh token: {refreshToken}");
        refreshToken.DateModified = DateTime.UtcNow;
        // Saves whatever the context already tracks; refreshToken must be tracked by this same DB
        // instance or the changed DateModified is not written.
        db.SaveChanges();
        functionLogger.ReturnValue = $"Success, updated";
    }

    /// <summary>
    /// Removes refresh tokens with specified IDs.
    /// </summary>
    public void RevokeRefreshTokens(int? currentUserId, int[] refreshTokenIDs)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"currentUserId: {currentUserId}, refreshTokenIDs: [{string.Join(", ", refreshTokenIDs)}]");
        var isRemoved = false;
        // It is possible to spam our service with log-out requests, causing 
        // a high concurrency ratio and making it a deadlock situation:
        // The same row needs to updated by multiple transactions concurrently 
        // which causes the operation to fail after a long wait.
        // The operation is rolled back in SQL Server but is not handled it as expected.
        while (!isRemoved)
        {
            try
            {
                foreach (var refreshTokenID in refreshTokenIDs)
                {
                    var refreshToken = db.RefreshTokenEntities.AsNoTracking().FirstOrDefault(x => x.Id == refreshTokenID);
                    // Missing IDs are skipped with a warning, so revoking an already revoked token
                    // is not an error.
                    if (refreshToken == null)
                    {
                        functionLogger.Warning($"Cannot remove RefreshToken:{refreshTokenID} - Cannot be found.");
                        continue;
                    }
                    // A null currentUserId skips the owner check and allows removing any user's
                    // tokens.
                    if (currentUserId != null && refreshToken.UserId != currentUserId.Value)
                    {
                        functionLogger.Error($"Failed to remove RefreshToken:{refreshTokenID} - Unauthorized operation. Token belongs to User:{refreshToken.UserId}.");
                        // Throwing leaves the loop, and nothing is saved even for the IDs already
                        // marked for removal.
                        throw new UnauthorizedAccessException();
                    }
                    functionLogger.Verbose($"Remove: {refreshToken}");
                    db.RefreshTokenEntities.Remove(refreshToken);
                }
                // The number of rows removed can be lower than refreshTokenIDs.Length when some
                // were not found.
                var numberOfRowsAffected = db.SaveChanges();
                functionLogger.ReturnValue = $"Success, {numberOfRowsAffected} refresh tokens were removed";
                isRemoved = true;
            }
            catch (DbUpdateConcurrencyException e)
            {
                functionLogger.Warning($"Failed to remove refresh tokens [{string.Join(", ", refreshTokenIDs)}]. Trying to remove them again...", e);
                DiscardUnsavedRefreshTokenChanges();
            }
        }
    }

    /// <summary>
    /// Stops tracking the refresh tokens that a failed SaveChanges left added or deleted, so a retry
    /// starts from what it reads again.
    /// </summary>
    private void DiscardUnsavedRefreshTokenChanges()
    {
        foreach (var entry in db.ChangeTracker.Entries<RefreshToken>().Where(e => e.State is EntityState.Added or EntityState.Deleted).ToArray())
            entry.State = EntityState.Detached;
    }
}
