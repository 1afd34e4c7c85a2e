/*
 * Builds the service's own registrations with a fresh certificate-based encryption service and an
 * HttpClient routed to the handler below. It then seeds connectors, users, settings and encrypted
 * refresh tokens in a new database and drives IssueTokenAsync through its error codes and its
 * success path. The final steps check that the rotated refresh token replaces the stored one, and
 * that the number of stored tokens decides the outcome when no scope set is named.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TokenVault.Core;
using TokenVault.Data;
using TokenVault.RepositoryMeta;
using TokenVaultClient;
using Xunit;

namespace TokenVault.Tests;

/// <summary>
/// TokenIssuanceService with the service's own registrations (AddRepositories, AddConnectors)
/// against the SQL Server stand-in; the provider's token endpoint is a handler that refuses the
/// refresh token "revoked" and rotates any other.
/// </summary>
[Collection(SqlServerCollection.Name)]
public class ServiceRulesTests(SqlServerFixture sql)
{
    private sealed class TokenEndpoint : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The form body is searched as text, so the refusal depends only on
            // refresh_token=revoked appearing in it, and the request URL is never checked.
            var form = await request.Content!.ReadAsStringAsync(cancellationToken);
            return form.Contains("refresh_token=revoked")
                ? new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{\"error\":\"invalid_grant\"}") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"at-1\",\"refresh_token\":\"rt-2\",\"expires_in\":3600}") };
        }
    }

    /// <summary>
    /// A new self-signed certificate per call means tokens encrypted here can only be read through
    /// this provider's encryption service. The provider is returned from a scope because the
    /// issuance service is registered as scoped.
    /// </summary>
    private static IServiceProvider Services(string connectionString)
    {
        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=TokenVault test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:DatabaseConnectionString"] = connectionString }).Build();
        return new ServiceCollection()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton<IEncryptionService>(new CertificateEncryptionService(certificate))
            .AddSingleton(new HttpClient(new TokenEndpoint()))
            .AddRepositories()
            .AddConnectors()
            .AddScoped<ITokenIssuanceService, TokenIssuanceService>()
            .BuildServiceProvider().CreateScope().ServiceProvider;
    }

    [Fact]
    public async Task IssueToken_AnswersEachErrorCase_AndKeepsTheRotatedRefreshToken()
    {
        var services = Services(sql.NewDatabase());
        // The seeding context takes its connection string back from ConnectionData, so it writes
        // to the same database the services use.
        using var db = new DB(services.GetRequiredService<ConnectionData>().GetConnectionString());
        var encryption = services.GetRequiredService<IEncryptionService>();
        // Display names become ND True and ND False, and the success result later reports the
        // enabled one.
        Connector Connector(bool enabled) => db.ConnectorEntities.Add(new Connector { DisplayName = "ND " + enabled, PluginName = "NetDocuments", Enabled = enabled, DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        var enabled = Connector(true);
        var disabled = Connector(false);
        // Only alice has an email address, which the successful result returns as UserEmail.
        var alice = db.UserEntities.Add(new User { UserPrincipalName = "alice@contoso.example", EmailAddress = "alice@contoso.example", DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        var bob = db.UserEntities.Add(new User { UserPrincipalName = "bob@contoso.example", DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        var carol = db.UserEntities.Add(new User { UserPrincipalName = "carol@contoso.example", DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow }).Entity;
        db.SaveChanges();
        // The enabled connector is limited to alice and bob, so carol is denied. The disabled one
        // has only a provider ID, so it can be found and then refused as disabled.
        db.SettingEntities.AddRange(
            new Setting { PluginID = enabled.Id, Name = "AuthProviderID", Value = "enabled-id" },
            new Setting { PluginID = enabled.Id, Name = "AvailableFor", Value = "alice@contoso.example, bob@contoso.example" },
            new Setting { PluginID = disabled.Id, Name = "AuthProviderID", Value = "disabled-id" });
        // alice's token reaches the handler as rt-1 and is rotated. bob's token is refused, which
        // surfaces as CannotAcquireAccessToken. Neither token has a TokenName.
        db.RefreshTokenEntities.AddRange(
            new RefreshToken { UserId = alice.Id, ConnectorId = enabled.Id, Account = "alice", EncryptedToken = encryption.EncryptString("rt-1"), DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow },
            new RefreshToken { UserId = bob.Id, ConnectorId = enabled.Id, Account = "bob", EncryptedToken = encryption.EncryptString("revoked"), DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow });
        db.SaveChanges();
        var issuance = services.GetRequiredService<ITokenIssuanceService>();
        Task<TokenIssuanceResult> Issue(string? providerID, string user, string? scopeSet = null) => issuance.IssueTokenAsync(providerID, user, scopeSet, "https://vault.example/authorized");

        // Error cases in turn: missing ID, unknown ID, disabled provider, unknown user, user not
        // listed, the scope set Files, and a refused refresh token.
        Assert.Equal(TokenVaultErrorCode.ProviderIdIsNotSpecified, (await Issue(null, "alice@contoso.example")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.InvalidProviderID, (await Issue("unknown-id", "alice@contoso.example")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.ProviderIsDisabled, (await Issue("disabled-id", "alice@contoso.example")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.UnknownUser, (await Issue("enabled-id", "nobody@contoso.example")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.AccessDenied, (await Issue("enabled-id", "carol@contoso.example")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.InvalidScopeSet, (await Issue("enabled-id", "alice@contoso.example", "Files")).ErrorCode);
        Assert.Equal(TokenVaultErrorCode.CannotAcquireAccessToken, (await Issue("enabled-id", "bob@contoso.example")).ErrorCode);

        // The provider ID in upper case still matches the stored lower-case one.
        var ok = await Issue("ENABLED-ID", "alice@contoso.example");
        Assert.Equal((TokenVaultErrorCode.Ok, "at-1", "alice@contoso.example", "ND True"), (ok.ErrorCode, ok.AccessToken, ok.UserEmail, ok.AuthProviderDisplayName));
        // A second context reads the stored token from the database rather than from db's tracked
        // entities, and the handler's rt-2 must have replaced rt-1.
        using var check = new DB(services.GetRequiredService<ConnectionData>().GetConnectionString());
        Assert.Equal("rt-2", encryption.DecryptString(check.RefreshTokenEntities.Single(t => t.UserId == alice.Id).EncryptedToken));

        // With two differently named tokens for alice and no scope set in the request, issuance
        // answers InvalidScopeSet. With no tokens left, it answers RefreshTokenNotFound.
        check.RefreshTokenEntities.Single(t => t.UserId == alice.Id).TokenName = "One";
        check.RefreshTokenEntities.Add(new RefreshToken { UserId = alice.Id, ConnectorId = enabled.Id, TokenName = "Other", Account = "alice", EncryptedToken = encryption.EncryptString("rt-3"), DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow });
        check.SaveChanges();
        Assert.Equal(TokenVaultErrorCode.InvalidScopeSet, (await Issue("enabled-id", "alice@contoso.example")).ErrorCode);
        check.RefreshTokenEntities.RemoveRange(check.RefreshTokenEntities);
        check.SaveChanges();
        Assert.Equal(TokenVaultErrorCode.RefreshTokenNotFound, (await Issue("enabled-id", "alice@contoso.example")).ErrorCode);
    }
}
