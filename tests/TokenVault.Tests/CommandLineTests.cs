/*
 * Runs the command line program in process, as a user would, against a new database for each test
 * from the shared SQL Server fixture. The constructor points appsettings.json beside the test
 * binaries at that database. Dispose restores the file text it saved and removes the certificates
 * the test put in the current user's store. Run captures Program.Main's exit code and console
 * output. StartService writes free HTTP and HTTPS ports to the settings, runs Main with no
 * arguments on a background task and waits until /api/new-guid answers. Every test rewrites the
 * same settings file, and tests in one xUnit collection do not run in parallel.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using TokenVault.Authentication;
using TokenVault.CLI;
using TokenVault.Core;
using TokenVault.Data;
using Xunit;

namespace TokenVault.Tests;

/// <summary>
/// The command line as a user runs it: Program.Main with the arguments, appsettings.json beside
/// the program pointing at a new database of the SQL Server stand-in.
/// </summary>
[Collection(SqlServerCollection.Name)]
public sealed class CommandLineTests : IDisposable
{
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    /// <summary>
    /// Field initializers run before the constructor body, so this is the file text from before
    /// SetAppSettings changes it.
    /// </summary>
    private readonly string originalSettings = File.ReadAllText(SettingsFile);

    private readonly string connectionString;

    /// <summary>
    /// The field is assigned inside the tuple, so the new database's connection string is both kept
    /// and written to the settings.
    /// </summary>
    public CommandLineTests(SqlServerFixture sql) => SetAppSettings(("DatabaseConnectionString", connectionString = sql.NewDatabase()));

    /// <summary>
    /// Certificates added by AddCertificate, for Dispose to remove.
    /// </summary>
    private readonly List<X509Certificate2> certificates = [];

    public void Dispose()
    {
        File.WriteAllText(SettingsFile, originalSettings);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // X509Store.Remove takes one certificate, so it serves directly as the ForEach action.
        certificates.ForEach(store.Remove);
    }

    /// <summary>
    /// Usage texts exit with 0 and argument errors with 1. The "service" row expects the
    /// Windows-only message with exit code 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--help" }, 0, "cert        Manage TokenVault HTTPS certificate.")]
    [InlineData(new[] { "frobnicate" }, 1, "Invalid command: frobnicate")]
    [InlineData(new[] { "service" }, 0, "This command is supported only on Windows.")]
    [InlineData(new[] { "get-token" }, 0, "Usage: tokenvault get-token")]
    [InlineData(new[] { "get-token", "authProviderID:1" }, 1, "The 'upn' argument must be provided.")]
    [InlineData(new[] { "get-token", "upn:u", "authProviderID:1", "timeout:soon" }, 1, "The 'timeout' argument must be a number.")]
    [InlineData(new[] { "passcode" }, 0, "Usage: tokenvault passcode")]
    [InlineData(new[] { "cert" }, 0, "Usage: tokenvault cert")]
    [InlineData(new[] { "cert", "show" }, 0, "No HTTPS certificate is configured")]
    [InlineData(new[] { "cert", "set", "0123456789ABCDEF" }, 1, "The certificate with thumbprint 0123456789ABCDEF cannot be found")]
    public void Command_PrintsItsAnswer(string[] args, int exitCode, string expected)
    {
        var (code, output) = Run(args);

        // Only a substring of the output is checked.
        Assert.Contains(expected, output);
        Assert.Equal(exitCode, code);
    }

    [Theory]
    [InlineData("passcode", "/api/passcode", "{\"email\":\"u@contoso.example\"}", "User email: u@contoso.example")]
    [InlineData("get-token", "/api/token", "{\"accessToken\":\"AT-1\",\"tokenType\":\"Bearer\",\"userEmail\":\"u@contoso.example\",\"authProviderDisplayName\":\"Box\",\"errorCode\":0,\"validUntilUtc\":\"2030-01-01T00:00:00Z\"}", "Bearer AT-1")]
    [InlineData("get-token", "/api/token", "{\"accessToken\":\"AT-2\",\"tokenType\":\"Bearer\",\"authProviderDisplayName\":\"Box\",\"errorCode\":0,\"validUntilUtc\":\"2030-01-01T00:00:00Z\"}", "Bearer AT-2")]
    public void GetTokenAndPasscode_SendTheRequestAndPrintTheAnswer(string command, string path, string reply, string expected)
    {
        var port = SqlServerFixture.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
        listener.Start();
        string? requested = null;
        // The continuation records the requested path and writes the canned reply; disposing the
        // writer closes the output stream, which ends the response.
        listener.GetContextAsync().ContinueWith(t =>
        {
            requested = t.Result.Request.Url!.AbsolutePath;
            using var writer = new StreamWriter(t.Result.Response.OutputStream);
            writer.Write(reply);
        });

        // Both commands get the same arguments, and each reads the ones it needs; the third row's
        // reply has no userEmail and must still print the token.
        var (code, output) = Run(command, "upn:u@contoso.example", "code:123456", "authProviderID:1", $"baseUri:http://localhost:{port}/", "timeout:5");

        Assert.Equal(0, code);
        Assert.Equal(path, requested);
        Assert.Contains(expected, output);
    }

    [Fact]
    public async Task Config_SetsAServiceWideSetting_ThatTheServiceReadsAtItsStart()
    {
        Assert.Equal(0, Run("config", "set", "AllowRegisteredClientsOnly", "yes").Code);
        var listed = Run("config", "get");
        Assert.Equal(0, listed.Code);
        // The listing is a table, so the name and value are separated by spaces and a bar.
        Assert.Matches(@"AllowRegisteredClientsOnly\s+\| yes", listed.Output);
        // Leaving out the value sets the setting to an empty string. The whole output is compared,
        // trailing newline included.
        Assert.Equal((0, "Setting \"AllowRegisteredClientsOnly\" has been changed to \"\".\n"), Run("config", "set", "AllowRegisteredClientsOnly"));
        Assert.Contains("has been changed to \"true\"", Run("config", "set", "AllowRegisteredClientsOnly", "true").Output);
        Assert.Matches(@"AllowRegisteredClientsOnly\s+\| true", Run("config", "get").Output);
        Assert.Equal("true", Run("config", "get", "AllowRegisteredClientsOnly").Output.Trim());
        Assert.Contains("Usage: tokenvault config set", Run("config", "set").Output);
        // Both get and set of an unknown name must fail with exit code 1.
        AssertError("Setting named \"Nope\" does not exist!", "config", "get", "Nope");
        AssertError("Setting named \"Nope\" does not exist!", "config", "set", "Nope", "1");

        // The service serves HTTPS with a certificate from the store, so one is set before the
        // start.
        Run("cert", "set", AddCertificate().Thumbprint);
        // Accepts the self-signed certificate and skips any proxy for localhost.
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var (https, service) = await StartService(client);
        var reply = await (await client.GetAsync($"https://localhost:{https}/api/token?user=u%40contoso.example")).Content.ReadAsStringAsync();
        // With AllowRegisteredClientsOnly set to true, an unsigned token request gets the
        // SignatureIsNotPresent code in its reply body.
        Assert.Contains($"\"errorCode\":{(int)TokenVaultClient.TokenVaultErrorCode.SignatureIsNotPresent}", reply);

        // Stopping the lifetime that the running Main exposes makes Main return, and the test
        // expects exit code 0.
        Program.ApplicationLifetime!.StopApplication();
        Assert.Equal(0, await service);
    }

    [Fact]
    public void Provider_AddsListsSetsAndRemoves_WithTheirErrors()
    {
        Assert.Contains("No authorization providers are configured.", Run("provider", "list").Output);
        Assert.Equal(0, Run("provider", "add", "displayName:Box files", "pluginName:Box").Code);
        // The display name check ignores case, so "BOX FILES" clashes with the first name.
        AssertError("Authorization provider with the same display name already exists.", "provider", "add", "displayName:BOX FILES", "pluginName:Box");
        // The list prints "id: N, ..." first, so the id is the text before the first comma.
        var id = Run("provider", "list").Output.Split(',')[0].Replace("id: ", "").Trim();

        Assert.Contains("Authorization provider has been changed.", Run("provider", "set", id, "displayName:Box", "enabled:true").Output);
        // Setting enabled to the same value, differing only in case, counts as no change.
        Assert.Contains("Authorization provider was not changed.", Run("provider", "set", id, "enabled:TRUE").Output);
        Assert.Contains($"id: {id}, displayName: Box", Run("provider", "list").Output);
        // With the id placed after the parameter, the first positional argument is "enabled:true",
        // which is not a number.
        AssertError("The provided ID must be numberic.", "provider", "set", "enabled:true", id);
        Assert.Contains("Authorization provider has been removed.", Run("provider", "remove", id).Output);
        // Removing the same id twice fails the second time with exit code 1.
        AssertError("Authorization provider cannot be found.", "provider", "remove", id);
    }

    [Fact]
    public async Task NoCommand_HostsTheService_ApiManageTakesNodeCalls_ARestartServesTheAnnouncedCertificate()
    {
        // The first certificate is served at the start; the second is announced later and must be
        // served after the restart.
        var (certificate, announced) = (AddCertificate(), AddCertificate());
        Assert.Contains("has been changed", Run("cert", "set", certificate.Thumbprint).Output);
        Assert.Contains("CN=localhost", Run("cert", "show").Output);
        string? served = null;
        // Records the thumbprint presented in each TLS handshake, so the test can see which
        // certificate the service served.
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false, ServerCertificateCustomValidationCallback = (_, presented, _, _) => { served = presented!.Thumbprint; return true; } });
        var (https, service) = await StartService(client);
        Assert.Equal(certificate.Thumbprint, served);
        var manage = await client.PostAsync($"https://localhost:{https}/api/Manage/AnnounceRestartRequired", null);
        // Without node credentials the manage endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, manage.StatusCode);

        // A node's calls: the Node scheme with the data protection keys the nodes share in the database.
        var keys = new ServiceCollection().AddSingleton(new ConnectionData(connectionString)).AddDbContext<DB>();
        // The application name and the key store in the test database let the running service
        // accept the header signed here.
        keys.AddDataProtection().SetApplicationName("TokenVault").PersistKeysToDbContext<DB>();
        // Signs a header that names the sender "other-node".
        var node = NodeAuthenticationHandler.CreateAuthorizationHeader(keys.BuildServiceProvider().GetRequiredService<IDataProtectionProvider>(), "other-node");
        var announce = new HttpRequestMessage(HttpMethod.Post, $"https://localhost:{https}/api/Manage/AnnounceNewCertificate")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["newCertificateThumbprint"] = announced.Thumbprint }),
            Headers = { Authorization = node },
        };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(announce)).StatusCode);
        // The announced thumbprint must now be written into the settings file the service reads at
        // its start.
        Assert.Equal(announced.Thumbprint, JsonNode.Parse(File.ReadAllText(SettingsFile))!["AppSettings"]!["HttpsCertificateThumbprint"]!.GetValue<string>());

        // Kept so the loop below can tell when Main has restarted with a new lifetime.
        var lifetime = Program.ApplicationLifetime;
        var restart = new HttpRequestMessage(HttpMethod.Post, $"https://localhost:{https}/api/Manage/RestartNodes") { Headers = { Authorization = node } };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(restart)).StatusCode);
        // Polls at most 100 times, 200 ms apart (about 20 s), for the lifetime to be replaced.
        for (var i = 0; Program.ApplicationLifetime == lifetime && i < 100; i++) await Task.Delay(200);
        // The first request to the restarted service needs a new handshake, which updates served.
        await AssertNewGuidAnswers(client, https, service);
        Assert.Equal(announced.Thumbprint, served);

        Program.ApplicationLifetime!.StopApplication();
        Assert.Equal(0, await service);
    }

    [Fact]
    public void ArgumentReader_TakesInOrder_AndFindsParametersAnywhere()
    {
        // Two positional arguments followed by a parameter whose name is in upper case.
        var reader = new CommandLineArgumentReader(["get-token", "baseUri:https://host:8381/", "TIMEOUT:7"]);

        Assert.Equal("get-token", reader.TakeNext(optional: false));
        Assert.Equal("baseUri:https://host:8381/", reader.TakeNext(optional: false));
        // Names match case-insensitively, and the value is split off at the first colon only, so
        // the port's colon stays in the URL.
        Assert.Equal("https://host:8381/", reader.GetParameter("baseuri", true));
        // The int overload parses "7"; an absent name gives the default, 100.
        Assert.Equal(7, reader.GetParameter("timeout", 100, true));
        Assert.Equal(100, reader.GetParameter("lang", 100, false));
        Assert.Null(reader.GetParameter("lang", false));
        // GetParameter does not consume arguments, and TakeNext does not skip parameters, so
        // "TIMEOUT:7" is still next.
        Assert.Equal("TIMEOUT:7", reader.TakeNext(optional: true));
        // An exhausted reader returns null even when the argument is not optional.
        Assert.Null(reader.TakeNext(optional: false));
    }

    /// <summary>
    /// A certificate for localhost in the user's personal store until the test ends.
    /// </summary>
    private X509Certificate2 AddCertificate()
    {
        using var rsa = RSA.Create(2048);
        // Valid from a day ago to a day ahead.
        using var created = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Reloading the PFX with PersistKeySet keeps the private key with the stored certificate,
        // so the service can use it for HTTPS.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        certificates.Add(certificate);
        return certificate;
    }

    /// <summary>
    /// The service as started without a command, on free ports, once it answers.
    /// </summary>
    private static async Task<(int Https, Task<int> Service)> StartService(HttpClient client)
    {
        var https = SqlServerFixture.FreePort();
        // Port is the plain HTTP port; only the HTTPS port is returned to the caller.
        SetAppSettings(("Port", SqlServerFixture.FreePort().ToString()), ("HttpsPort", https.ToString()));
        // Main blocks while it hosts the service, so it runs on its own task, which completes with
        // the exit code.
        var service = Task.Run(() => Program.Main([]));
        await AssertNewGuidAnswers(client, https, service);
        return (https, service);
    }

    private static async Task AssertNewGuidAnswers(HttpClient client, int https, Task<int> service)
    {
        string? guid = null;
        // Stops on an answer, after 100 tries, or once Main has returned (for example, after a
        // start failure); the assert then shows what came back.
        for (var i = 0; guid == null && i < 100 && !service.IsCompleted; i++)
        {
            // Connection errors while the service starts are retried every 200 ms.
            try { guid = await client.GetStringAsync($"https://localhost:{https}/api/new-guid"); }
            catch (HttpRequestException) { await Task.Delay(200); }
        }
        Assert.True(Guid.TryParse(guid, out _), "api/new-guid answered " + guid);
    }

    private static void AssertError(string message, params string[] args)
    {
        var (code, output) = Run(args);
        Assert.Contains(message, output);
        Assert.Equal(1, code);
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Both console streams go to one writer, so error messages appear in the output; the
        // finally restores them even if Main throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private static void SetAppSettings(params (string Name, string Value)[] values)
    {
        // Changes only members of AppSettings and keeps the other sections; every value, ports
        // included, is written as a JSON string.
        var settings = JsonNode.Parse(File.ReadAllText(SettingsFile))!;
        foreach (var (name, value) in values)
            settings["AppSettings"]![name] = value;
        File.WriteAllText(SettingsFile, settings.ToJsonString());
    }
}
