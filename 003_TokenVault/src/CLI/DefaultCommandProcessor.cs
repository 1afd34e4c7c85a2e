using System.Linq;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

using System.Net;
using TokenVault.Core.Logging;
using TokenVault.Helpers;

namespace TokenVault.CLI;

/// <summary>
/// Runs when no command is given or with "--console", and is the only processor shown that hosts
/// the web service; it needs the database.
/// </summary>
[ProcessorBehavior(null, "--console", UseDatabase = true)]
internal class DefaultCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;
    private readonly IConfiguration configuration;
    private readonly ServerNodeManager serverNodeManager;
    private readonly GeneralOptions generalOptions;
    private readonly Core.ILogger logger;
    private readonly bool maintenanceMode;
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate;

    private void ConfigureCentralConfiguration(HostBuilderContext hostingContext, IConfigurationBuilder configurationBuilder)
    {
        // Clearing the default sources leaves the already built configuration as the host's only
        // source, so appsettings or environment values cannot override it.
        configurationBuilder.Sources.Clear();
        configurationBuilder.AddConfiguration(configuration);
    }

    private void ConfigureWebHostBuilder(IWebHostBuilder webBuilder)
    {
        // The "Maintenance" environment lets Startup pick a reduced pipeline while maintenance
        // mode is on.
        if (maintenanceMode) webBuilder.UseEnvironment("Maintenance");
        webBuilder.UseStartup<Startup>();
        webBuilder.ConfigureKestrel(serverOptions =>
        {
            // HTTPS is bound only when a certificate was loaded; the plain HTTP port is always
            // bound.
            if (serverCertificate != null)
            {
                serverOptions.Listen(IPAddress.Any, generalOptions.HttpsPort,
                    listenOptions =>
                    {
                        listenOptions.UseHttps(serverCertificate);
                        // Falls back to HTTP/1.1 where the OS cannot negotiate HTTP/2 over TLS.
                        if (!WindowsInfo.SupportsHttp2) listenOptions.Protocols = HttpProtocols.Http1;
                    });
            }

            serverOptions.Listen(IPAddress.Any, generalOptions.Port);
        });
    }
}
