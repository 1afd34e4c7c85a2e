/*
 * End-to-end tests that run the real service in-process, with its outbound traffic going through a
 * separate Internet stub process that acts as an HTTP proxy. The constructor starts that stub and
 * reads the proxy port from its first output line. It then puts a new self-signed localhost
 * certificate and the stub's CA into the current user's stores, replaces the process-wide default
 * proxy and takes a database from the fixture. StartService writes appsettings.json for that
 * database, certificate and proxy, runs Program.Main on a background task and polls until HTTPS
 * answers. Dispose stops the service and undoes these global changes. Browser plays a user by
 * following redirects and posting the forms of other sites.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TokenVault.Authentication;
using TokenVault.Data;
using TokenVault.RepositoryMeta;
using TokenVaultClient;
using Xunit;

namespace TokenVault.Tests;

/// <summary>
/// The service as users run it (Program.Main, HTTPS with a certificate from the store), its outside
/// services through the Internet stand-in: an administrator sets a provider's settings on its page,
/// a user signs in with Microsoft and authorizes the provider in the browser, clients ask api/token
/// and api/passcode through the client library.
/// </summary>
[Collection(SqlServerCollection.Name)]
public sealed class TokenFlowTests : IDisposable
{
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    /// <summary>
    /// Read before anything overwrites the file. Every StartService builds its settings from this
    /// text, and Dispose writes it back.
    /// </summary>
    private readonly string originalSettings = File.ReadAllText(SettingsFile);
    /// <summary>
    /// Saved because the constructor replaces the process-wide HttpClient.DefaultProxy.
    /// </summary>
    private readonly IWebProxy originalProxy = HttpClient.DefaultProxy;
    private readonly Process internet;
    private readonly X509Certificate2 serverCertificate, internetCA;
    private readonly int proxyPort;
    private readonly string connectionString;
    /// <summary>
    /// The task running Program.Main. It is null until the first StartService and is replaced on
    /// each restart.
    /// </summary>
    private Task<int>? service;
    private string baseUri = "";

    public TokenFlowTests(SqlServerFixture sql)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Security.sln")))
            root = root.Parent!;
        var caFile = Path.GetTempFileName();
        internet = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root.FullName, "stubs", "Internet", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Internet.dll"), "--port", "0", "--ca", caFile },
            RedirectStandardOutput = true,
        })!;
        // The stub is started with --port 0, so the port it chose is parsed from the digits after
        // the first colon of its first output line.
        proxyPort = int.Parse(Regex.Match(internet.StandardOutput.ReadLine()!, @":(\d+)").Groups[1].Value);
        internetCA = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=TokenVault test " + Guid.NewGuid(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Re-imported from PFX with PersistKeySet so the private key stays usable from the My
        // store, where the service finds the certificate by thumbprint.
        serverCertificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        Store(StoreName.My, s => s.Add(serverCertificate));
        // The Root store gets a public-only copy of the server certificate and the stub's CA, so
        // certificates from either validate for the current user.
        Store(StoreName.Root, s => s.AddRange([X509CertificateLoader.LoadCertificate(serverCertificate.RawData), internetCA]));

        // The connectors' HttpClient uses the configured forward proxy; the SDK stand-ins and the
        // sign-in's back channel use the default one.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{proxyPort}", BypassOnLocal: true);
        // xUnit creates a new instance for each test, so each test gets its own database.
        connectionString = sql.NewDatabase();
        StartService(null);
    }

    private void StartService(bool? allowRegisteredClientsOnly)
    {
        // On a restart, the previous Main task is awaited after StopApplication, so two hosts
        // never run at once.
        if (service != null)
        {
            Program.ApplicationLifetime!.StopApplication();
            service.Wait();
        }
        // New ports on every start. The HTTPS port is also kept in baseUri for the tests'
        // requests.
        var https = SqlServerFixture.FreePort();
        baseUri = $"https://localhost:{https}";
        var settings = JsonNode.Parse(originalSettings)!;
        settings["AppSettings"]!["DatabaseConnectionString"] = connectionString;
        settings["AppSettings"]!["Port"] = SqlServerFixture.FreePort();
        settings["AppSettings"]!["HttpsPort"] = https;
        settings["AppSettings"]!["HttpsCertificateThumbprint"] = serverCertificate.Thumbprint;
        // The first start passes null, which is written as JSON null. The theory restarts with
        // true or false.
        settings["AppSettings"]!["AllowRegisteredClientsOnly"] = allowRegisteredClientsOnly;
        settings["AppSettings"]!["LoggingTraceLevel"] = "Verbose";
        // Replaces the whole section so OpenIdConnect is the only scheme listed.
        settings["AuthenticationProvider"] = JsonNode.Parse("""{ "AuthenticationSchemes": [ "OpenIdConnect" ] }""");
        settings["AzureAd"]!["ClientId"] = "tokenvault-tests";
        settings["AzureAd"]!["ClientSecret"] = "sign-in-secret";
        settings["Proxy"]!["ForwardProxy"] = JsonNode.Parse($$"""{ "Mode": "UseCustomSettings", "ServerAddress": "127.0.0.1", "ServerPort": {{proxyPort}} }""");
        File.WriteAllText(SettingsFile, settings.ToJsonString());

        // Main runs on a thread-pool task with --console, so the constructor can go on to wait for
        // it.
        service = Task.Run(() => Program.Main(["--console"]));
        using var client = new HttpClient();
        // Polls api/new-guid up to 100 times, 200 ms apart (about 20 s plus request time). The
        // loop stops early if Main returns. If the tries run out, it ends without an error.
        for (var i = 0; i < 100 && !service.IsCompleted; i++)
        {
            // A failed request surfaces from Wait as an AggregateException. A success breaks out
            // of the loop.
            try { client.GetStringAsync(baseUri + "/api/new-guid").Wait(); break; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        Program.ApplicationLifetime?.StopApplication();
        // Waits at most 30 seconds for the host. Then it restores the settings file, the default
        // proxy and both certificate stores, and stops the Internet stub.
        service!.Wait(TimeSpan.FromSeconds(30));
        File.WriteAllText(SettingsFile, originalSettings);
        HttpClient.DefaultProxy = originalProxy;
        Store(StoreName.My, s => s.Remove(serverCertificate));
        Store(StoreName.Root, s => s.RemoveRange([X509CertificateLoader.LoadCertificate(serverCertificate.RawData), internetCA]));
        internet.Kill();
        internet.Dispose();
    }

    [Fact]
    public async Task EachConnector_SetUpAndAuthorizedInTheBrowser_GivesTokens_AlsoEncryptedForARegisteredClient()
    {
        var admin = new Browser(proxyPort, "admin@contoso.example");
        var user = new Browser(proxyPort, "user1@contoso.example");
        // Loading the home page makes each Browser complete the sign-in redirects, which leaves
        // the service's cookie in its container.
        Assert.Equal(HttpStatusCode.OK, (await admin.Send(HttpMethod.Get, baseUri + "/Home/Index")).Status);
        Assert.Equal(HttpStatusCode.OK, (await user.Send(HttpMethod.Get, baseUri + "/Home/Index")).Status);
        // Settings each plugin needs beyond ClientID and ClientSecret. Box is listed first, and
        // the IDs captured below come from the first provider.
        var extraSettings = new Dictionary<string, (string Name, string Value)[]>
        {
            ["Box"] = [], ["DropBox"] = [], ["iManageWork"] = [], ["NetDocuments"] = [("Region", "EU")],
            ["Office365"] = [("TenantName", "contoso"), ("ScopeSets", "GraphFiles")],
        };
        var (boxID, boxConnectorID) = ("", 0);
        var accessTokens = new List<string>();
        // Joins all log files in name order. The length taken before the loop lets the later slice
        // hold only text written during it.
        string Log() => string.Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs")).Order().Select(File.ReadAllText));
        var logged = Log().Length;
        foreach (var (plugin, extra) in extraSettings)
        {
            var connector = new Connector { DisplayName = plugin + " files", PluginName = plugin, Enabled = true, DateCreated = DateTime.UtcNow, DateModified = DateTime.UtcNow };
            using (var db = new DB(connectionString))
            {
                db.ConnectorEntities.Add(connector);
                db.SaveChanges();
            }
            // The Id is filled in by SaveChanges from the database.
            var id = connector.Id;
            var page = (await admin.Send(HttpMethod.Get, $"{baseUri}/AuthProvider/Edit/{id}")).Body;
            Assert.Contains($"value=\"{baseUri}/authorized\"", page);
            var form = Browser.FormOf(page);
            // The form as the edit page renders it, posted unchanged, must be refused with 422
            // naming the AuthProviderID field.
            var refused = await admin.Send(HttpMethod.Post, $"{baseUri}/AuthProvider/Edit/{id}", form);
            Assert.Equal((HttpStatusCode.UnprocessableEntity, true), (refused.Status, refused.Body.Contains("\"fieldID\":\"AuthProviderID\"")));

            var authProviderID = (await admin.Send(HttpMethod.Get, baseUri + "/api/new-guid")).Body;
            (boxID, boxConnectorID) = boxID == "" ? (authProviderID, id) : (boxID, boxConnectorID);
            form["Settings.AuthProviderID"] = authProviderID;
            // Office365 gets a GUID as client ID; the others get "<plugin>-app", such as
            // "Box-app".
            form["Settings.ClientID"] = plugin == "Office365" ? Guid.NewGuid().ToString() : plugin + "-app";
            form["Settings.ClientSecret"] = plugin + "-secret";
            foreach (var (name, value) in extra)
                form["Settings." + name] = value;
            Assert.Equal(HttpStatusCode.OK, (await admin.Send(HttpMethod.Post, $"{baseUri}/AuthProvider/Edit/{id}", form)).Status);

            // Before the user authorizes the provider, api/token must answer RefreshTokenNotFound.
            Assert.Equal(TokenVaultErrorCode.RefreshTokenNotFound, (await TokenVaultResponse.GetAsync(baseUri, authProviderID, "user1@contoso.example")).ErrorCode);
            // The Browser follows the redirects through the proxy, fills in its account on the
            // sign-in forms and posts them until it lands back on the loopback service's page.
            var authorized = await user.Send(HttpMethod.Get, $"{baseUri}/authorize/{authProviderID}?user=user1%40contoso.example");
            Assert.Contains("Token Vault is authorized", authorized.Body);

            var first = await TokenVaultResponse.GetAsync(baseUri, authProviderID, "user1@contoso.example");
            var second = await TokenVaultResponse.GetAsync(baseUri, authProviderID, "user1@contoso.example");
            Assert.Equal((TokenVaultErrorCode.Ok, "user1@contoso.example", "Bearer", plugin + " files"), (first.ErrorCode, first.UserEmail, first.TokenType, first.AuthProviderDisplayName));
            Assert.Equal(TokenVaultErrorCode.Ok, second.ErrorCode);
            // Two calls in a row must give different access tokens. Both are kept so the log check
            // can look for every one.
            Assert.NotEqual(first.AccessToken, second.AccessToken);
            accessTokens.AddRange([first.AccessToken, second.AccessToken]);
        }
        // The connectors' traffic is logged (Verbose) without the tokens in it.
        var log = Log()[logged..];
        Assert.Contains("[REMOVED]", log);
        // Fails if any collected access token appears anywhere in the new log text.
        Assert.DoesNotContain(accessTokens, log.Contains);

        using var clientKey = RSA.Create(2048);
        using var client = new CertificateRequest("CN=Client", clientKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var unknownKey = RSA.Create(2048);
        using var unknown = new CertificateRequest("CN=Unknown", unknownKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Only "Client" is registered, by thumbprint and public key. "Unknown" is left
        // unregistered so its signature is refused.
        using (var db = new DB(connectionString))
        {
            db.Clients.Add(new Client { ClientName = "Client", Thumbprint = client.Thumbprint, PublicKey = client.GetPublicKey() });
            db.SaveChanges();
        }
        var signed = await TokenVaultResponse.GetAsync(baseUri, boxID, "user1@contoso.example", clientCertificate: client);
        Assert.Equal((TokenVaultErrorCode.Ok, "Box files"), (signed.ErrorCode, signed.AuthProviderDisplayName));
        Assert.False(string.IsNullOrEmpty(signed.AccessToken));
        Assert.Equal(TokenVaultErrorCode.SignatureBelongsToUnknownClient, (await TokenVaultResponse.GetAsync(baseUri, boxID, "user1@contoso.example", clientCertificate: unknown)).ErrorCode);
        // A signed-in user who asks to authorize for a different account's email must get 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.Send(HttpMethod.Get, $"{baseUri}/authorize/{boxID}?user=someone%40contoso.example")).Status);

        // Another app registration: the tokens given to the former one are revoked.
        var changed = Browser.FormOf((await admin.Send(HttpMethod.Get, $"{baseUri}/AuthProvider/Edit/{boxConnectorID}")).Body);
        changed["Settings.ClientID"] = "Box-app-2";
        Assert.Equal(HttpStatusCode.OK, (await admin.Send(HttpMethod.Post, $"{baseUri}/AuthProvider/Edit/{boxConnectorID}", changed)).Status);
        // After the change, the user's earlier authorization must no longer give a token.
        Assert.Equal(TokenVaultErrorCode.RefreshTokenNotFound, (await TokenVaultResponse.GetAsync(baseUri, boxID, "user1@contoso.example")).ErrorCode);
    }

    [Theory]
    [InlineData(true, false, TokenVaultErrorCode.SignatureIsNotPresent)]
    [InlineData(false, true, TokenVaultErrorCode.SignatureIsNotExpected)]
    public async Task AllowRegisteredClientsOnly_RefusesTheOtherKindOfRequest(bool allowRegisteredClientsOnly, bool signed, TokenVaultErrorCode expected)
    {
        // Restarts the service with the flag. True with no signature must give
        // SignatureIsNotPresent; false with a signature must give SignatureIsNotExpected.
        StartService(allowRegisteredClientsOnly);
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        var response = await TokenVaultResponse.GetAsync(baseUri, Guid.NewGuid().ToString(), "user1@contoso.example", clientCertificate: signed ? certificate : null);

        Assert.Equal(expected, response.ErrorCode);
    }

    [Fact]
    public async Task Passcode_OfTheSignedInUser_IsVerified_AndBlockedAfterWrongOnes()
    {
        var user = new Browser(proxyPort, "user2@contoso.example");
        // Without a sign-in, api/passcode answers 401 and does not start the sign-in flow for the
        // Browser.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.Send(HttpMethod.Get, baseUri + "/api/passcode")).Status);
        // A page's background request is not redirected to the sign-in: 401 with where to sign in.
        using var ajax = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var challenge = await ajax.SendAsync(new HttpRequestMessage(HttpMethod.Get, baseUri + "/Home/Index") { Headers = { { "X-Requested-With", "XMLHttpRequest" } } });
        Assert.Equal((HttpStatusCode.Unauthorized, "login.microsoftonline.com"), (challenge.StatusCode, challenge.Headers.Location?.Host));
        // Signs in through the home page so the next passcode request carries the cookie.
        await user.Send(HttpMethod.Get, baseUri + "/Home/Index");
        var passcode = JsonNode.Parse((await user.Send(HttpMethod.Get, baseUri + "/api/passcode")).Body)!["passcode"]!.GetValue<string>();
        // Picks a six-digit code that always differs from the real one.
        var wrong = passcode == "000000" ? "111111" : "000000";

        var valid = await PasscodeResponse.GetAsync(baseUri, "user2@contoso.example", passcode);
        Assert.Equal((true, "user2@contoso.example"), (valid.IsValid, valid.EmailAddress));
        // The right passcode under another email address must not validate.
        Assert.False((await PasscodeResponse.GetAsync(baseUri, "nobody@contoso.example", passcode)).IsValid);
        // After MaxFailureCount wrong tries for this user, even the correct passcode is refused.
        for (var i = 0; i < PasscodeProvider.MaxFailureCount; i++)
            Assert.False((await PasscodeResponse.GetAsync(baseUri, "user2@contoso.example", wrong)).IsValid);
        Assert.False((await PasscodeResponse.GetAsync(baseUri, "user2@contoso.example", passcode)).IsValid);
    }

    /// <summary>
    /// Follows redirects, types its account into the stand-in's sign-in forms and posts its
    /// form_post pages, keeping the service's cookies.
    /// </summary>
    internal sealed class Browser(int proxyPort, string account)
    {
        /// <summary>
        /// Redirects are turned off so Send resolves each Location itself. The cookie container
        /// keeps cookies between calls, and loopback requests bypass the proxy.
        /// </summary>
        private readonly HttpClient client = new(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{proxyPort}", BypassOnLocal: true), AllowAutoRedirect = false, CookieContainer = new() });

        public async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string url, Dictionary<string, string>? form = null)
        {
            // Each hop is one request, with at most 20 before giving up.
            for (var hop = 0; hop < 20; hop++)
            {
                using var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = form == null ? null : new FormUrlEncodedContent(form) });
                var body = await response.Content.ReadAsStringAsync();
                var uri = new Uri(url);
                (method, form) = (HttpMethod.Get, null);
                if (response.Headers.Location != null)
                {
                    // Relative Location values are resolved against the URL just requested.
                    url = new Uri(uri, response.Headers.Location).ToString();
                    continue;
                }
                var next = Regex.Match(body, "<form method=\"post\" action=\"([^\"]*)\">(.*?)</form>", RegexOptions.Singleline);
                // Responses from the loopback service are returned even when they contain a form.
                // Only other hosts' pages with a post form are submitted automatically.
                if (uri.IsLoopback || !next.Success)
                    return (response.StatusCode, body);
                form = FormOf(next.Value);
                // Puts this Browser's account into the form's account field, which decides who
                // signs in.
                if (form.ContainsKey("account"))
                    form["account"] = account;
                (method, url) = (HttpMethod.Post, new Uri(uri, WebUtility.HtmlDecode(next.Groups[1].Value)).ToString());
            }
            throw new InvalidOperationException("Too many redirects: " + url);
        }

        /// <summary>
        /// The entries a form posts: its inputs' values and its lists' selected items.
        /// </summary>
        public static Dictionary<string, string> FormOf(string html)
        {
            var form = new Dictionary<string, string>();
            // Each named input, hidden ones included, maps to its decoded value attribute, or to
            // an empty string when it has none. A later input with the same name overwrites an
            // earlier one.
            foreach (Match input in Regex.Matches(html, "<input [^>]*name=\"([^\"]*)\"[^>]*>"))
                form[WebUtility.HtmlDecode(input.Groups[1].Value)] = WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            foreach (Match select in Regex.Matches(html, "<select [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
                form[select.Groups[1].Value] = string.Join(',', Regex.Matches(select.Groups[2].Value, "<option value=\"([^\"]*)\" selected=\"selected\"").Select(m => m.Groups[1].Value));
            return form;
        }
    }

    private static void Store(StoreName name, Action<X509Store> change)
    {
        // Uses the current user's store, opened for writing and closed when this method returns.
        using var store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        change(store);
    }
}
