/*
 * Exercises the data repositories against a new SQL Server database per test, obtained from the
 * shared collection fixture. Most steps build a fresh DB context on the connection string. Each
 * read therefore sees committed rows rather than entities a context already tracks, and concurrent
 * callers really compete in the database. The cases cover the race for the first administrator,
 * token insertion and revocation under concurrent changes, literal name matching, node pruning,
 * optimistic concurrency on settings, availability lists and passcode secrets.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.Data;
using TokenVault.RepositoryMeta;
using Xunit;

namespace TokenVault.Tests;

/// <summary>The repositories' rules against the SQL Server stand-in, each test in a new database.</summary>
[Collection(SqlServerCollection.Name)]
public class RepositoryTests(SqlServerFixture sql)
{
    [Fact]
    public async Task TryRegisterAdminUser_OnlyTheFirstOfConcurrentSignInsBecomesAdministrator()
    {
        var cs = sql.NewDatabase();

        // Four registrations run on the thread pool at once, each with its own context, so they
        // race for the empty administrator list and exactly one may win.
        var results = await Task.WhenAll(Enumerable.Range(1, 4).Select(i =>
            Task.Run(() => new AdminRepository(new DB(cs)).TryRegisterAdminUser($"user{i}@contoso.example"))));

        Assert.Single(results, r => r);
        Assert.Single(new AdminRepository(new DB(cs)).GetAdminUsers());
        // Once an administrator exists, later registrations are refused.
        Assert.False(new AdminRepository(new DB(cs)).TryRegisterAdminUser("late@contoso.example"));
    }

    [Fact]
    public void AreThereAnyAdminsFor_LeavesOutTheExceptedGroupsAndUsers()
    {
        using var db = new DB(sql.NewDatabase());
        // One group administrator and one implicit domain-user administrator give each value of
        // the flag something to count.
        var azureGroup = db.AdministratorGroups.Add(new AdministratorGroup { Name = "Admins", GroupID = "g-1" }).Entity;
        var domainUser = db.UserEntities.Add(new User { UserPrincipalName = "bob@corp", Domain = "CORP", SamAccountName = "bob", AdminStatus = AdminStatus.Implicit }).Entity;
        db.SaveChanges();
        IAdminRepository admins = new AdminRepository(db);

        // With true, only the group counts here, and with false, only the domain user counts.
        // Excluding the matching kind leaves none, while excluding the other kind changes nothing.
        Assert.True(admins.AreThereAnyAdminsFor(true));
        Assert.False(admins.AreThereAnyAdminsFor(true, [azureGroup.Id]));
        Assert.True(admins.AreThereAnyAdminsFor(false, [azureGroup.Id]));
        Assert.False(admins.AreThereAnyAdminsFor(false, null, [domainUser.Id]));
    }

    [Fact]
    public void Insert_RevokesTheOldTokens_AndDiscardsNewOnesWhenOneWasRevokedInTheMeantime()
    {
        var cs = sql.NewDatabase();
        var (userId, connectorId) = AddUserAndConnector(cs);
        RefreshToken Token(string value) => new() { UserId = userId, ConnectorId = connectorId, Account = "a", EncryptedToken = value };
        var first = Token("first");
        // An empty first list revokes nothing. After the save, first.Id holds the generated key,
        // which the next inserts name for revocation.
        new RefreshTokenRepository(new DB(cs)).Insert([], [first]);

        new RefreshTokenRepository(new DB(cs)).Insert([first.Id], [Token("second")]);
        // first is already gone, so this insert names a token revoked in the meantime. It throws
        // and third is not stored, which leaves only second.
        var error = Assert.Throws<InvalidOperationException>(() => new RefreshTokenRepository(new DB(cs)).Insert([first.Id], [Token("third")]));

        Assert.Contains("in the meantime", error.Message);
        Assert.Equal(["second"], new RefreshTokenRepository(new DB(cs)).GetAll(userId, connectorId).Select(t => t.EncryptedToken));
    }

    [Fact]
    public void NameLookups_TakeTheNameAsItIs_NotAsAPattern()
    {
        var cs = sql.NewDatabase();
        IUserRepository Users() => new UserRepository(new DB(cs));
        // The other user is created first, so a lookup that treated the underscore as a LIKE
        // wildcard would find it for john_doe.
        var other = Users().GetOrAdd("johnxdoe@contoso.example", "CONTOSO", "johnxdoe", "johnxdoe@contoso.example");
        var user = Users().GetOrAdd("john_doe@contoso.example", "CONTOSO", "john_doe", "john_doe@contoso.example");
        // The administrator is registered under an upper-case form of the name, so the match must
        // ignore case without treating _ as a pattern.
        new AdminRepository(new DB(cs)).RegisterAdminUser(new Administrator { Name = "JOHN_DOE@contoso.example" });

        Assert.NotEqual(other.Id, user.Id);
        Assert.Equal([user.Id], new AdminRepository(new DB(cs)).GetAdminUsers().Select(a => a.Id));

        var (_, connectorId) = AddUserAndConnector(cs);
        var displayName = new DB(cs).ConnectorEntities.Single(c => c.Id == connectorId).DisplayName;
        IConnectorRepository connectors = new ConnectorRepository(new DB(cs));
        // Display names compare without regard to case, and a connector's own name does not count
        // against it when its ID is passed.
        Assert.False(connectors.IsDisplayNameUnique(0, displayName.ToUpperInvariant()));
        Assert.True(connectors.IsDisplayNameUnique(connectorId, displayName));
    }

    [Fact]
    public void RevokeRefreshTokens_TriesAgainWhenAnotherRequestRemovedOneInTheMeantime()
    {
        var cs = sql.NewDatabase();
        var (userId, connectorId) = AddUserAndConnector(cs);
        RefreshToken[] tokens = [new() { UserId = userId, ConnectorId = connectorId, EncryptedToken = "a" }, new() { UserId = userId, ConnectorId = connectorId, EncryptedToken = "b" }];
        new RefreshTokenRepository(new DB(cs)).Insert([], tokens);
        // The interceptor lets another context revoke the second token just before this context's
        // first save, so that save meets a row already removed.
        var options = new DbContextOptionsBuilder<DB>().AddInterceptors(new RevokedBeforeTheFirstSave(cs, tokens[1].Id)).Options;

        // Runs on a task so that the wait below can cap it at 30 seconds if the retry never ends.
        var revoke = Task.Run(() => new RefreshTokenRepository(new DB(options, new ConnectionData(cs))).RevokeRefreshTokens(userId, tokens.Select(t => t.Id).ToArray()));

        Assert.True(revoke.Wait(TimeSpan.FromSeconds(30)), "The revocation is still retrying.");
        // After retrying, both tokens are gone: the one removed concurrently and the one this call
        // revoked.
        Assert.Empty(new RefreshTokenRepository(new DB(cs)).GetAll(userId, connectorId));
    }

    private sealed class RevokedBeforeTheFirstSave(string cs, int refreshTokenId) : SaveChangesInterceptor
    {
        /// <summary>
        /// Makes the concurrent revocation happen once only, so the repository's retry can save
        /// without interference. The inner repository's context has no interceptor, so the call
        /// does not recurse.
        /// </summary>
        private bool revoked;

        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            if (!revoked)
            {
                revoked = true;
                new RefreshTokenRepository(new DB(cs)).RevokeRefreshTokens(null, [refreshTokenId]);
            }
            return result;
        }
    }

    [Fact]
    public void RevokeRefreshTokens_RefusesAnotherUsersToken()
    {
        var cs = sql.NewDatabase();
        var (userId, connectorId) = AddUserAndConnector(cs);
        var token = new RefreshToken { UserId = userId, ConnectorId = connectorId, EncryptedToken = "t" };
        new RefreshTokenRepository(new DB(cs)).Insert([], [token]);

        // A user ID that does not own the token raises UnauthorizedAccessException and leaves the
        // token in place, and the owner's call then removes it.
        Assert.Throws<UnauthorizedAccessException>(() => new RefreshTokenRepository(new DB(cs)).RevokeRefreshTokens(userId + 1, [token.Id]));
        Assert.Single(new RefreshTokenRepository(new DB(cs)).GetAll(userId, connectorId));

        new RefreshTokenRepository(new DB(cs)).RevokeRefreshTokens(userId, [token.Id]);
        Assert.Empty(new RefreshTokenRepository(new DB(cs)).GetAll(userId, connectorId));
    }

    [Fact]
    public void ReportNotificationFailure_DropsANodeOnlyAfterThreeFailuresAndFiveMinutesInactive()
    {
        var cs = sql.NewDatabase();
        var node = new ServerNodeRepository(new DB(cs)).Register("127.0.0.7");
        // Three failures on a recently active node are counted but do not remove it.
        for (var i = 0; i < 3; i++)
            new ServerNodeRepository(new DB(cs)).ReportNotificationFailure(node.Id);
        Assert.Equal(3, new ServerNodeRepository(new DB(cs)).GetNode(node.Id).FailureCount);

        using (var db = new DB(cs))
        {
            // Moves the last activity six minutes back, beyond the five-minute limit the test name
            // gives, so the next failure report removes the node.
            db.ServerNodes.Single(n => n.Id == node.Id).LastActivityTime = DateTime.UtcNow.AddMinutes(-6);
            db.SaveChanges();
        }
        new ServerNodeRepository(new DB(cs)).ReportNotificationFailure(node.Id);

        Assert.Null(new ServerNodeRepository(new DB(cs)).GetNode(node.Id));
    }

    [Fact]
    public void SettingSet_FailsWhenTheSettingChangedSinceItWasRead()
    {
        var cs = sql.NewDatabase();
        var (_, connectorId) = AddUserAndConnector(cs);
        var created = new SettingRepository(new DB(cs));
        created.Set(connectorId, new TextField("AvailableFor") { SettingName = "AvailableFor", Value = "alice, Bob" });
        created.SaveChanges();

        var first = new SettingRepository(new DB(cs));
        var second = new SettingRepository(new DB(cs));
        // Both repositories read the same committed value. The first writes carol and commits, so
        // the second one's save of a value read earlier is rejected with
        // DbUpdateConcurrencyException and carol stays.
        var fieldA = first.Get(connectorId, new TextField("AvailableFor") { SettingName = "AvailableFor" });
        var fieldB = second.Get(connectorId, new TextField("AvailableFor") { SettingName = "AvailableFor" });
        Assert.Equal("alice, Bob", fieldA.Value);
        fieldA.Value = "carol";
        first.Set(connectorId, fieldA);
        first.SaveChanges();
        fieldB.Value = "dave";
        second.Set(connectorId, fieldB);

        Assert.Throws<DbUpdateConcurrencyException>(second.SaveChanges);
        Assert.Equal("carol", ((ISettingRepository)new SettingRepository(new DB(cs))).GetValue(connectorId, "AvailableFor"));
    }

    [Fact]
    public void IsAuthProviderAvailableFor_ListedNamesOrEveryoneWhenEmpty()
    {
        var cs = sql.NewDatabase();
        var (_, restricted) = AddUserAndConnector(cs);
        var (_, open) = AddUserAndConnector(cs);
        var settings = new SettingRepository(new DB(cs));
        // Only the restricted connector gets an availability list; the open one has no
        // AvailableFor setting at all.
        settings.Set(restricted, new EditableListField("AvailableFor") { SettingName = "AvailableFor", Value = "alice, Bob" });
        settings.SaveChanges();
        ISettingRepository repository = new SettingRepository(new DB(cs));

        // Matching ignores case and the spaces after commas, so bob matches Bob, and a connector
        // with no list admits anyone.
        Assert.True(repository.IsAuthProviderAvailableFor(restricted, "bob"));
        Assert.False(repository.IsAuthProviderAvailableFor(restricted, "carol"));
        Assert.True(repository.IsAuthProviderAvailableFor(open, "carol"));
    }

    [Fact]
    public void ProcessSecret_SavesOnlyWhenTheCallbackSaysSo_AndUnblockClearsTheFailures()
    {
        var cs = sql.NewDatabase();
        var (userId, _) = AddUserAndConnector(cs);
        IPasscodeRepository Passcodes() => new PasscodeRepository(new DB(cs));
        Passcodes().SetSecret(userId, new UserSecret { EncryptedSecretKey = "k", LastFailureCount = 2, LastFailureTimeUtc = DateTime.UtcNow });

        // The callback changes the secret either way, but its return value decides whether the
        // change is saved. With false the count stays 2, and with true 3 is stored.
        Passcodes().ProcessSecret(userId, s => { s.LastFailureCount++; return false; });
        Assert.Equal((byte)2, Passcodes().GetSecret(userId).LastFailureCount);
        Passcodes().ProcessSecret(userId, s => { s.LastFailureCount++; return true; });
        Assert.Equal((byte)3, Passcodes().GetSecret(userId).LastFailureCount);

        // Unblocking resets both failure fields to null, not to zero.
        Passcodes().UnblockSecrets(userId);
        var secret = Passcodes().GetSecret(userId);
        Assert.Null(secret.LastFailureCount);
        Assert.Null(secret.LastFailureTimeUtc);
    }

    /// <summary>
    /// Adds a user and a connector named with new GUIDs, so repeated calls in one database do not
    /// collide on unique names, and returns the generated IDs.
    /// </summary>
    private static (int userId, int connectorId) AddUserAndConnector(string cs)
    {
        using var db = new DB(cs);
        var user = db.UserEntities.Add(new User { UserPrincipalName = Guid.NewGuid() + "@contoso.example", DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        var connector = db.ConnectorEntities.Add(new Connector { PluginName = "Box", DisplayName = Guid.NewGuid().ToString(), Enabled = true, DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        db.SaveChanges();
        return (user.Id, connector.Id);
    }
}
