using System.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Web;
using TokenVault.Authentication;
using TokenVault.Authentication.Interfaces;
using TokenVault.Core;
using TokenVault.Data;
using TokenVault.RepositoryMeta;

namespace TokenVault;

/// <summary>
/// The service registrations Startup composes.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds the options with <paramref name="configure"/> and validates them when the host starts.
    /// </summary>
    public static IServiceCollection AddAppSettingsValidation(this IServiceCollection services, Action<VaultConfigurationOptions> configure)
    {
        services.AddOptions<VaultConfigurationOptions>().Configure(configure).ValidateDataAnnotations().ValidateOnStart();
        return services;
    }

    /// <summary>
    /// Signed-in users come from the cookie; server nodes calling api/Manage use the "Node" scheme.
    /// A challenge goes to the first configured scheme.
    /// </summary>
    public static IServiceCollection AddAuthentication(this IServiceCollection services, AuthenticationProviderOptions authProviderOptions)
    {
        AuthenticationServiceCollectionExtensions.AddAuthentication(services, options =>
            {
                options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = authProviderOptions.AuthenticationSchemes.FirstOrDefault() ?? CookieAuthenticationDefaults.AuthenticationScheme;
            })
            .AddScheme<AuthenticationSchemeOptions, NodeAuthenticationHandler>(NodeAuthenticationHandler.SchemeName, null);

        services.AddHttpContextAccessor();
        services.TryAddScoped<IPasscodeProvider, PasscodeProvider>();
        return services;
    }

    /// <summary>
    /// Nothing limits requests yet (RateLimitingChecker has no caller), so there is nothing to add.
    /// </summary>
    public static IServiceCollection AddRateLimiting(this IServiceCollection services, IConfiguration configuration) => services;

    public static IServiceCollection AddCookieAuthentication(this IServiceCollection services, Action<CookieAuthenticationOptions> configure)
    {
        new AuthenticationBuilder(services).AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, configure);
        return services;
    }

    /// <summary>
    /// Microsoft sign-in (OpenID Connect, the "AzureAd" section), signing in to the cookie scheme
    /// that AddCookieAuthentication adds. It is offered only when a client ID is configured:
    /// without one, every request would fail validating the scheme's options.
    /// </summary>
    public static IServiceCollection AddMicrosoftIdentityWebApp(this IServiceCollection services, Action<MicrosoftIdentityOptions> configure)
    {
        var configured = new MicrosoftIdentityOptions();
        configure(configured);
        if (string.IsNullOrWhiteSpace(configured.ClientId))
            return services;

        new AuthenticationBuilder(services).AddMicrosoftIdentityWebApp(configure, cookieScheme: null);
        return services;
    }

    /// <summary>
    /// The connectors' HttpClient: through the registered proxy, its traffic logged. It is added
    /// over the plain HttpClient that Microsoft sign-in's AddHttpClient registers.
    /// </summary>
    public static IServiceCollection AddHttpClients(this IServiceCollection services)
    {
        services.TryAddSingleton<Core.ILogger, FileLogger>();
        services.AddSingleton(provider => new HttpClient(new HttpClientLoggingHandler(
            new HttpClientHandler { Proxy = provider.GetRequiredService<IWebProxy>(), UseProxy = true },
            provider.GetRequiredService<Core.ILogger>())));
        return services;
    }

    /// <summary>
    /// Nothing in the service reads a thread setting, so there is nothing to add.
    /// </summary>
    public static IServiceCollection AddThreadControl(this IServiceCollection services) => services;

    /// <summary>
    /// The database (from AppSettings:DatabaseConnectionString), the repositories, the
    /// encryption service with the service's certificate, and the data protection keys kept in the
    /// database so that every node shares them.
    /// </summary>
    public static IServiceCollection AddRepositories(this IServiceCollection services)
    {
        services.TryAddSingleton(provider => provider.GetRequiredService<IConfiguration>().Get<AppSettings>()?.DatabaseConnectionData!);
        services.AddDbContext<DB>();
        services.TryAddScoped<IActiveDirectoryDomainRepository, ActiveDirectoryDomainRepository>();
        services.TryAddScoped<IAdminRepository, AdminRepository>();
        services.TryAddScoped<IClientRepository, ClientRepository>();
        services.TryAddScoped<IConnectorRepository, ConnectorRepository>();
        services.TryAddScoped<IPasscodeRepository, PasscodeRepository>();
        services.TryAddScoped<IRefreshTokenRepository, RefreshTokenRepository>();
        services.TryAddScoped<IServerNodeRepository, ServerNodeRepository>();
        services.TryAddScoped<ISettingRepository, SettingRepository>();
        services.TryAddScoped<IUserRepository, UserRepository>();
        services.TryAddSingleton<IEncryptionService>(provider => new CertificateEncryptionService(GetServiceCertificate(provider)!));
        // One application name, so that nodes installed in different folders read each other's
        // protected data (cookies, "Node" tokens).
        services.AddDataProtection().SetApplicationName("TokenVault").PersistKeysToDbContext<DB>();
        return services;
    }

    public static IServiceCollection AddPolicies(this IServiceCollection services)
    {
        return services.AddAuthorization(options =>
        {
            options.AddPolicy("Admin", policy => policy.RequireRole("Admin"));
            options.AddPolicy("User", policy => policy.RequireRole("User"));
            options.AddPolicy("Maintainer", policy => policy.RequireRole("Maintainer"));
            options.AddPolicy("ServerNode", policy => policy.AddAuthenticationSchemes(NodeAuthenticationHandler.SchemeName).RequireRole("ServerNode"));
        });
    }

    /// <summary>
    /// The connector plug-ins: their types, the factory that builds one for a provider, and the
    /// provider of their Config files.
    /// </summary>
    public static IServiceCollection AddConnectors(this IServiceCollection services)
    {
        services.TryAddSingleton<Connectors.IConfigurationProvider, Connectors.DataFolderConfigurationProvider>();
        services.TryAddSingleton<IPluginLoader, PluginLoader>();
        services.TryAddScoped<IPluginFactory, PluginFactory>();
        return services;
    }

    /// <summary>
    /// The health check services; the pipeline maps no health endpoint, so no check is added.
    /// </summary>
    public static IServiceCollection AddHealthChecks(this IServiceCollection services, IConfiguration configuration)
    {
        HealthCheckServiceCollectionExtensions.AddHealthChecks(services);
        return services;
    }

    /// <summary>
    /// The options sections: "AppSettings" (GeneralOptions), "DirectoryService", and the AppSettings
    /// bound from the root.
    /// </summary>
    public static IServiceCollection AddOptionsSubSections(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<GeneralOptions>(configuration.GetSection("AppSettings"));
        services.Configure<DirectoryServiceOptions>(configuration.GetSection("DirectoryService"));
        services.TryAddSingleton(provider => configuration.Get<AppSettings>() ?? new AppSettings());
        return services;
    }

    /// <summary>
    /// The certificate named by AppSettings:HttpsCertificateThumbprint, or null when none is set.
    /// </summary>
    private static System.Security.Cryptography.X509Certificates.X509Certificate2? GetServiceCertificate(IServiceProvider provider)
    {
        var thumbprint = provider.GetRequiredService<IOptions<GeneralOptions>>().Value.HttpsCertificateThumbprint;
        return string.IsNullOrWhiteSpace(thumbprint) ? null : CLI.CertificateProvider.GetCertificateFromStore(thumbprint, true, true);
    }
}
