/*
 * Sets up the web host: ConfigureServices registers cookie and Microsoft identity sign-in,
 * localization in ten cultures, MVC with a global HTTPS filter, a SQL Server distributed cache,
 * proxy handling, data protection and the app's own services. Configure then builds the middleware
 * pipeline. The maintenance flag is read once in the constructor and selects between two
 * pipelines. Both sign-in paths hand the new principal to the scoped current-user service. AJAX
 * requests that need sign-in get a 401 carrying the identity provider URL instead of a redirect.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.Caching.SqlServer;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Web;
using TokenVault.Authentication;
using TokenVault.Authentication.Interfaces;
using TokenVault.CLI;
using TokenVault.Core;
using TokenVault.Core.Interfaces;
using TokenVault.Resources;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;

namespace TokenVault;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
        // A missing Maintenance section or Enabled value gives false, and the flag stays fixed for
        // the life of this instance.
        maintenanceMode = Configuration.GetSection("Maintenance").Get<MaintenanceOptions>()?.Enabled == true;
    }
    private readonly bool maintenanceMode;

    public IConfiguration Configuration { get; }

    /// <summary>
    /// Captured once when the type is initialised; the IWebProxy factory below falls back to it
    /// when no custom forward proxy is configured.
    /// </summary>
    private static readonly IWebProxy DefaultWebProxy = HttpClient.DefaultProxy;

    public void ConfigureServices(IServiceCollection services)
    {
        // Bound once from the whole configuration; its AuthenticationProvider feeds both the
        // authentication setup and the scheme list of the default policy.
        var appSettings = this.Configuration.Get<AppSettings>();
        var authProviderOptions = appSettings.AuthenticationProvider!;

        // Besides the visible registrations, the Func<CertCommandProcessor> singleton returns a
        // new transient processor on each call, and data protection encrypts with AES-256-CBC and
        // authenticates with HMAC-SHA256.
        services
        .AddAppSettingsValidation(options => { this.Configuration.GetSection("VaultConfiguration").Bind(options); })
        .AddAuthentication(authProviderOptions)
        .AddAuthorization(options =>
        {
            // The default policy authenticates against every configured scheme, so an unqualified
            // [Authorize] accepts a user signed in through any of them.
            var builder = new AuthorizationPolicyBuilder(authProviderOptions.AuthenticationSchemes.ToArray());
            options.DefaultPolicy = builder.RequireAuthenticatedUser().Build();
        })
        .AddRateLimiting(this.Configuration)
        .AddSingleton<IToastNotificationService, ToastNotificationService>()
        .AddScoped<ICurrentUser, CurrentUser>()
        .AddSingleton<IConfigWrapper, ConfigWrapper>()
        .AddOptions()
        .AddLocalization(o => { o.ResourcesPath = "Resources"; })
        .Configure<RequestLocalizationOptions>(o =>
        {
            var en = new CultureInfo("en");
            // The first entry, en, is also the fallback culture, and the same list serves
            // formatting and UI strings.
            var supportedCultures = new[] { en, new CultureInfo("ca"), new CultureInfo("de"), new CultureInfo("es"), new CultureInfo("fr"), new CultureInfo("it"), new CultureInfo("ja"), new CultureInfo("nl"), new CultureInfo("pt-BR"), new CultureInfo("zh-Hans"), };
            o.DefaultRequestCulture = new RequestCulture(en);
            o.SupportedCultures = supportedCultures;
            o.SupportedUICultures = supportedCultures;
        })
        .Configure<MvcOptions>(options => { options.Filters.Add(new RequireHttpsAttribute()); })
        .AddControllersWithViews()
            .AddDataAnnotationsLocalization()
            .AddControllersAsServices()
            .Services
        .AddCookieAuthentication(options =>
        {
            // Cookies expire after 20 minutes, and challenges for this scheme redirect to
            // /User/Login.
            options.ExpireTimeSpan = TimeSpan.FromMinutes(20d);
            options.LoginPath = new PathString("/User/Login");
            options.Events.OnSignedIn = context =>
            {
                var currentUser = context.HttpContext.RequestServices.GetRequiredService<ICurrentUser>();
                // This handler and the token validation handler below both pass the principal to
                // the per-request ICurrentUser.
                currentUser.Login(context.Principal!);
                return Task.CompletedTask;
            };
        })
        .AddMicrosoftIdentityWebApp(options =>
        {
            Configuration.Bind("AzureAd", options);

            options.Events.OnTokenValidated = context =>
            {
                var currentUser = context.HttpContext.RequestServices.GetRequiredService<ICurrentUser>();
                currentUser.Login(context.Principal!);
                return Task.CompletedTask;
            };
        })
        .Configure<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme, options =>
        {
            // The existing handler is kept and awaited first, so the library's own redirect setup
            // still runs before the AJAX override.
            var redirecthandler = options.Events.OnRedirectToIdentityProvider;

            options.Events.OnRedirectToIdentityProvider = async context =>
            {
                await redirecthandler(context).ConfigureAwait(false);

                // Only AJAX requests are changed; ordinary browser requests keep the standard 302
                // to the identity provider.
                if (IsAjaxRequest(context.Request))
                {
                    var message = context.ProtocolMessage;
                    var properties = context.Properties;

                    // After sign-in, the user returns to the site root rather than to the page the
                    // AJAX call targeted.
                    properties.RedirectUri = "/";

                    // To add Authorization code to url
                    properties.Items[".redirect"] = "/";

                    // Any state already on the message is kept inside the protected properties, so
                    // it can be restored when the provider calls back.
                    if (!string.IsNullOrEmpty(message.State))
                    {
                        properties.Items[OpenIdConnectDefaults.UserstatePropertiesKey] = message.State;
                    }

                    // Add Additional parameters required for redirect
                    properties.Items.Add(OpenIdConnectDefaults.RedirectUriForCodePropertiesKey, message.RedirectUri);

                    // Handover user state in state parameter
                    message.State = options.StateDataFormat.Protect(properties);

                    // Without an issuer address there is no URL to hand the script, so the request
                    // fails instead.
                    if (string.IsNullOrEmpty(message.IssuerAddress))
                        throw new InvalidOperationException("Cannot redirect to the authorization endpoint, the configuration may be missing or invalid.");

                    if (options.AuthenticationMethod == OpenIdConnectRedirectBehavior.RedirectGet)
                    {
                        var redirectUri = message.CreateAuthenticationRequestUrl();
                        context.Response.Headers["Location"] = redirectUri;
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized; // Force the Response Code to 401 instead of 200 so we can intercept the REDIRECT in the JS Ajax call.
                    }
                    else
                    {
                        // We presume it's not RedirectGet method our app will use.
                        // POST method wont work in Ajax request (due to CORS restrictions)
                        // and this will result in endless loop because app response will be 302 for Authorization code.
                        // https://stackoverflow.com/questions/77919052/unable-to-redirect-in-standard-net-web-app-when-using-ajax-to-make-requests
                    }

                    // Runs for every AJAX request, including the non-GET branch, where no Location
                    // header is set.
                    context.HandleResponse(); // Suppress the existing redirect and celebrate with another redirect
                }
            };
        })
        .AddTransient<IDirectoryServiceProvider>(services =>
        {
            // Transient, so the OS check runs on each resolution; on non-Windows hosts, anything
            // resolving this interface gets NotSupportedException.
            if (OperatingSystem.IsWindows())
            {
                return new DirectoryServiceProvider(
                    services.GetRequiredService<RepositoryMeta.IActiveDirectoryDomainRepository>(),
                    services.GetRequiredService<IEncryptionService>(),
                    services.GetRequiredService<IOptions<DirectoryServiceOptions>>());
            }
            else
            {
                throw new NotSupportedException();
            }
        })
#pragma warning disable CA1416 // Validate platform compatibility
        .AddDistributedSqlServerCache(options =>
        {
            // Shares the application's database connection; the SQL Server cache does not create
            // its table, so dbo.Cache must already exist.
            options.ConnectionString = appSettings.DatabaseConnectionData!.GetConnectionString();
            options.SchemaName = "dbo";
            options.TableName = "Cache";
        })
#pragma warning restore CA1416
        .AddHttpClients()
        .Configure<ForwardedHeadersOptions>(options =>
        {
            var proxyOptions = new ReverseProxyOptions();
            var proxySection = this.Configuration.GetSection("Proxy:ReverseProxy");  // ensure legacy settings don't break
            // The same section is bound twice: onto the forwarded-headers options for its plain
            // settings, and onto a string-array shape so that proxies and networks can be parsed
            // below.
            proxySection.Bind(options);
            proxySection.Bind(proxyOptions);

            if (proxyOptions.KnownProxies != null)
            {
                // Each proxy entry must be a bare IP address; a malformed one throws
                // FormatException when these options are first built, whereas bad networks are
                // skipped.
                foreach (var proxy in proxyOptions.KnownProxies)
                    options.KnownProxies.Add(IPAddress.Parse(proxy));
            }

            if (proxyOptions.KnownNetworks != null)
            {
                foreach (var network in proxyOptions.KnownNetworks)
                {
                    if (TryParseCIDR(network, out var parsed))
                    {
                        options.KnownNetworks.Add(parsed);
                    }
                }
            }
        })
        .Configure<JsonOptions>(options =>
        {
            options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        })
        .AddThreadControl()
        .AddRepositories()
        .AddPolicies()
        .AddResponseCompression()
        .AddConnectors()
        .AddTransient<CertCommandProcessor>()
        .AddSingleton<Func<CertCommandProcessor>>(provider => () => provider.GetRequiredService<CertCommandProcessor>())
        .AddTransient<ITokenIssuanceService, TokenIssuanceService>()
        .AddDataProtection()
        .UseCryptographicAlgorithms(new AuthenticatedEncryptorConfiguration
        {
            EncryptionAlgorithm = EncryptionAlgorithm.AES_256_CBC,
            ValidationAlgorithm = ValidationAlgorithm.HMACSHA256
        })
        .Services
        .AddSession()
        .AddHealthChecks(Configuration);

        if (maintenanceMode)
        {
            services.AddRazorPages();
        }

        services.AddSingleton<IWebProxy>(provider =>
        {
            var options = new ForwardProxyOptions();
            this.Configuration.GetSection("Proxy:ForwardProxy").Bind(options);

            // A custom proxy needs both UseCustomSettings and a server address; a mode of
            // UseCustomSettings with an empty address still returns the default proxy.
            if (options.Mode == ForwardProxyMode.UseCustomSettings && !string.IsNullOrEmpty(options.ServerAddress))
            {
                // Local addresses also go through the proxy, and credentials come only from
                // configuration, never from the process identity.
                return new WebProxy
                {
                    Address = options.ServerUri,
                    UseDefaultCredentials = false,
                    BypassProxyOnLocal = false,
                    Credentials = new NetworkCredential(options.UserName, options.UserPassword, options.UserDomain)
                };
            }

            // use default proxy.
            return DefaultWebProxy;
        });

        services
        .AddOptionsSubSections(Configuration)
        .AddSingleton<RateLimitingChecker>();

        services
        .Configure<RazorViewEngineOptions>(options =>
        {
            options.ViewLocationExpanders.Add(new ViewLocationExpander());
        });

        // One app-wide instance reads resources with an empty ResourcesPath and its own logger
        // factory, separate from the Resources path given to AddLocalization.
        services.AddSingleton(provider => new StringLocalizer<GlobalResources>(new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions { ResourcesPath = "" }), new LoggerFactory())));
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // Added before the branch choice, so it applies in both normal and maintenance mode.
        app.UseTokenVaultErrorLogging();
        // Read once here, so a later change to UseHttps has no effect until restart.
        var generalOptions = app.ApplicationServices.GetRequiredService<IOptions<GeneralOptions>>().Value;

        //Fix RabbitMQ-invoked container shutdown
        Program.ApplicationLifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();

        if (maintenanceMode == true)
        {
            // Errors go to /Account/Error, and MaintenanceModeMiddleware sits after
            // authentication, so HttpContext.User is already set when it runs.
            app.UseExceptionHandler("/Account/Error")
               .UseForwardedHeaders()
               .UseStaticFiles()
               .UseRouting();

            // Even when this is off, the global RequireHttps MVC filter still applies to
            // controller actions.
            if (generalOptions.UseHttps == true)
                app.UseHttpsRedirection();

            app.UseAuthentication()
               .UseMiddleware<MaintenanceModeMiddleware>()
               .UseAuthorization();
        }
        else
        {
            if (env.IsDevelopment()) app.UseDeveloperExceptionPage();

            // Applied before static files, rewriting and authentication, so scheme and client
            // address reflect the reverse proxy for all of them.
            app.UseForwardedHeaders();

            var rewriteOptions =
        new RewriteOptions()
            .Add(context =>
            {
                // After identity sign-out, the library's SignedOut page is replaced by a redirect
                // to the home page.
                if (context.HttpContext.Request.Path == "/MicrosoftIdentity/Account/SignedOut")
                {
                    context.HttpContext.Response.Redirect("/Home/Index");
                }
            });

            app.UseStaticFiles()
               .UseRewriter(rewriteOptions)
               .UseRouting();

            if (generalOptions.UseHttps == true)
                app.UseHttpsRedirection();

            app.UseAuthentication()
               .UseMiddleware<Authentication.MultipleSchemaAuthenticationMiddleware>()
               .UseAuthorization();
        }

        // Both modes share this tail, which uses the cultures configured in ConfigureServices.
        var localizationOptions = app.ApplicationServices.GetRequiredService<IOptions<RequestLocalizationOptions>>();
        app.UseRequestLocalization(localizationOptions.Value)
           .UseSession()
           .UseMiddleware<DbUpdateConcurrencyExceptionHandlerMiddleware>();

            // The default route is {controller=Home}/{action=Index}/{id?}, so / reaches
            // HomeController.Index.
            app.UseEndpoints(endpoints => { endpoints.MapDefaultControllerRoute(); });
    }

    /// <summary>
    /// The match is exact and case-sensitive; a value sent twice is joined with a comma and so no
    /// longer matches.
    /// </summary>
    private static bool IsAjaxRequest(HttpRequest request)
    {
        if (string.Equals(request.Query["X-Requested-With"], "XMLHttpRequest", StringComparison.Ordinal))
            return true;

        if (string.Equals(request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.Ordinal))
            return true;

        return false;
    }

    private static bool TryParseCIDR(string cidrNotation, [NotNullWhen(true)] out IPNetwork? network)
    {
        network = null;

        string[] parts = cidrNotation.Split('/');
        if (parts.Length == 2 &&
            IPAddress.TryParse(parts[0], out var baseAddress) &&
            int.TryParse(parts[1], out var prefixLength))
        {
            network = new IPNetwork(baseAddress, prefixLength);
        }

        return network != null;
    }
    private class ForwardProxyOptions
    {
        public ForwardProxyMode Mode { get; set; }
        public string? ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string? UserName { get; set; }
        public string? UserPassword { get; set; }
        public string? UserDomain { get; set; }

        public Uri ServerUri => new($"{Scheme}://{(ServerAddress ?? "localhost")}:{ServerPort}");
        public string Scheme { get; set; } = Uri.UriSchemeHttp;
    }

    /// <summary>
    /// Values bind by name from configuration, and an absent Mode becomes UseSystemDefaults, the
    /// zero value.
    /// </summary>
    private enum ForwardProxyMode
    {
        UseSystemDefaults,
        UseCustomSettings,
    }

    private class ReverseProxyOptions
    {
        public string[]? KnownProxies { get; set; }
        public string[]? KnownNetworks { get; set; }
    }
}

/// <summary>
/// Union keeps the default locations first and drops duplicates, so a view named Index is taken
/// from /Views/Settings/Index.cshtml only when no default location has it.
/// </summary>
public class ViewLocationExpander : IViewLocationExpander
{
    public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
    {
        var paths = new[] { "/Views/Settings/{0}.cshtml" };
        return viewLocations.Union(paths);
    }

    public void PopulateValues(ViewLocationExpanderContext context)
    {
        // A constant value gives one cache entry for the expanded locations, instead of a separate
        // entry for each request.
        context.Values["customviewlocation"] = nameof(ViewLocationExpander);
    }
}
