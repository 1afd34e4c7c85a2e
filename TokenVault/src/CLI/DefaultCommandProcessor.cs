using System.Linq;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

using System.Net;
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
    private IConfiguration configuration;
    private readonly ServerNodeManager serverNodeManager;
    private GeneralOptions generalOptions;
    private readonly Core.ILogger logger;
    private readonly bool maintenanceMode;
    private System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate;

    public DefaultCommandProcessor(CommandLineArgumentReader arguments, IConfiguration configuration, ServerNodeManager serverNodeManager, Core.ILogger logger)
    {
        this.arguments = arguments;
        this.serverNodeManager = serverNodeManager;
        this.logger = logger;
        maintenanceMode = configuration.GetSection("Maintenance").Get<MaintenanceOptions>()?.Enabled == true;
        UseConfiguration(configuration);
    }

    /// <summary>
    /// Takes the settings and loads the configured certificate; one that is missing or has no
    /// private key stops the start with the reason.
    /// </summary>
    private void UseConfiguration(IConfiguration configuration)
    {
        this.configuration = configuration;
        generalOptions = configuration.GetSection("AppSettings").Get<GeneralOptions>() ?? new GeneralOptions();
        serverCertificate = generalOptions.UseHttps ? CertificateProvider.GetCertificateFromStore(generalOptions.HttpsCertificateThumbprint, true, true)! : null;
    }

    /// <summary>
    /// Before a restart, reads appsettings.json (which api/Manage's announcements changed) and the
    /// stored settings again; a certificate that cannot be loaded stops the restart, logged.
    /// </summary>
    private bool Reload()
    {
        try
        {
            UseConfiguration(Program.LoadConfiguration(useDatabase: true));
            return true;
        }
        catch (CommandLineException ex)
        {
            logger.Log(System.Diagnostics.TraceLevel.Error, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Hosts the web service until it is stopped; a restart that ServerNodeManager asks for builds
    /// the host again with the settings read again. The node is registered for the node
    /// notifications while it runs.
    /// </summary>
    public override void Run()
    {
        // In maintenance mode the database may be locked, so the node stays unregistered.
        if (!maintenanceMode) serverNodeManager.Register();
        do
        {
            logger.Log(System.Diagnostics.TraceLevel.Info, $"Starting the web service on port {generalOptions.Port}" + (serverCertificate != null ? $" and HTTPS port {generalOptions.HttpsPort}" : "") + (maintenanceMode ? " in maintenance mode." : "."));
            Host.CreateDefaultBuilder()
                .UseContentRoot(Program.InstallLocation)
                .UseWindowsService()
                .ConfigureAppConfiguration(ConfigureCentralConfiguration)
                .ConfigureWebHostDefaults(ConfigureWebHostBuilder)
                .ConfigureServices(services => services.AddSingleton(serverNodeManager).AddSingleton(arguments).AddSingleton(logger))
                .Build()
                .Run();
        }
        while (serverNodeManager.TakeRestartRequest() && Reload());
        if (!maintenanceMode) serverNodeManager.Unregister();
    }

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
