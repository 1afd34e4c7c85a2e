using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace TokenVault.Authentication;

/// <summary>
/// The "Node" scheme: a server node calls api/Manage of another node with
/// "Authorization: Node &lt;token&gt;". The token is the caller's node address protected with the data
/// protection keys that all nodes share through the database, valid for a few minutes.
/// </summary>
public class NodeAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Node";
    private const string Purpose = "TokenVault.ServerNode";
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(5);

    private readonly IDataProtectionProvider dataProtectionProvider;

    public NodeAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IDataProtectionProvider dataProtectionProvider)
        : base(options, logger, encoder)
    {
        this.dataProtectionProvider = dataProtectionProvider;
    }

    /// <summary>
    /// The header value a node sends to the other nodes.
    /// </summary>
    public static AuthenticationHeaderValue CreateAuthorizationHeader(IDataProtectionProvider dataProtectionProvider, string nodeIP) =>
        new(SchemeName, dataProtectionProvider.CreateProtector(Purpose).ToTimeLimitedDataProtector().Protect(nodeIP, TokenLifetime));

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !string.Equals(header.Scheme, SchemeName, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(header.Parameter))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string nodeIP;
        try
        {
            nodeIP = dataProtectionProvider.CreateProtector(Purpose).ToTimeLimitedDataProtector().Unprotect(header.Parameter);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid or expired node credentials."));
        }

        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, nodeIP), new Claim(ClaimTypes.Role, "ServerNode") }, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
