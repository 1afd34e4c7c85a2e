/*
 * Runs Startup's pipeline on an in-memory test server, each test with its own database from the
 * shared SQL fixture. App makes the factory build a host from Startup and sets the connection
 * string and a Cookies-only scheme list. It registers one shared certificate encryption service
 * and, unless a test asks otherwise, a directory that accepts every user. SignInAsync posts the
 * login form and checks that the redirects end on the home page. The Domains test reads the edit
 * page with TokenFlowTests.Browser.FormOf and turns the result into a FormCollection for GetField.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.Core.Interfaces;
using TokenVault.RepositoryMeta;
using TokenVault.ViewComponents;
using Xunit;

namespace TokenVault.Tests;

/// <summary>
/// The sign-in and Domains pages through Startup's pipeline (a test server), against the SQL
/// Server stand-in. The Windows-only directory is replaced by one that accepts any user, unless a
/// test asks for the service's own.
/// </summary>
[Collection(SqlServerCollection.Name)]
public class WebPagesTests(SqlServerFixture sql)
{
    /// <summary>
    /// One self-signed certificate for the whole class. A password the test encrypts with it can be
    /// decrypted by the app, which gets this same instance.
    /// </summary>
    private static readonly IEncryptionService Encryption = new CertificateEncryptionService(
        new CertificateRequest("CN=TokenVault test", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)));

    private sealed class AnyUserDirectory : IDirectoryServiceProvider
    {
        /// <summary>
        /// Accepts any password and takes SamAccountName from the text before '@', so "first@…"
        /// gives "first". The other members throw, so any test that reaches them fails.
        /// </summary>
        public User? ValidateUser(string? userName, string? password, out string? errorMessage)
        {
            errorMessage = null;
            return new User { UserPrincipalName = userName!, Domain = "CONTOSO", SamAccountName = userName!.Split('@')[0] };
        }
        public IEnumerable<AdministratorGroup> FindGroups(string filter, int maxCount, IEnumerable<AdministratorGroup> excluded) => throw new NotSupportedException();
        public IEnumerable<Administrator> FindUsers(string filter, int maxCount, IEnumerable<Administrator> excluded) => throw new NotSupportedException();
        public bool UserIsMemberOfAnyGroup(User user, IEnumerable<AdministratorGroup> groups) => throw new NotSupportedException();
        public (string UserID, string Domain) ParseUserName(string downLevelLogonName) => throw new NotSupportedException();
    }

    private sealed class App(string connectionString, bool anyUserDirectory = true) : WebApplicationFactory<Startup>
    {
        /// <summary>
        /// Builds a plain generic host with Startup instead of the factory's default host building.
        /// </summary>
        protected override IHostBuilder CreateHostBuilder() => new HostBuilder().ConfigureWebHost(web => web.UseStartup<Startup>());

        /// <summary>
        /// Settings given here apply to this host only. AuthenticationSchemes gets a single entry,
        /// Cookies.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
            .UseSetting("AppSettings:DatabaseConnectionString", connectionString)
            .UseSetting("AuthenticationProvider:AuthenticationSchemes:0", "Cookies")
            .ConfigureTestServices(services =>
            {
                // Registered after Startup's services, so these registrations are the ones
                // resolved.
                services.AddSingleton(Encryption);
                if (anyUserDirectory)
                    services.AddTransient<IDirectoryServiceProvider, AnyUserDirectory>();
            });
    }

    private static async Task<HttpClient> SignInAsync(App app, string userName)
    {
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost/") });
        var response = await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = userName, ["Password"] = "pw" }));
        // The client follows redirects and keeps cookies, so the last request's path shows where
        // the login ended up.
        Assert.Equal("/Home/Index", response.RequestMessage!.RequestUri!.AbsolutePath);
        return client;
    }

    [Fact]
    public async Task SignIn_MakesTheFirstUserAdmin_AndNoLaterOne()
    {
        // In a new database, the first account to sign in must reach Domains and the second must
        // get 403.
        using var app = new App(sql.NewDatabase());
        var first = await SignInAsync(app, "first@contoso.example");
        var second = await SignInAsync(app, "second@contoso.example");

        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync("/Domains/Index")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await second.GetAsync("/Domains/Index")).StatusCode);
    }

    [Fact]
    public async Task DirectorySignIn_ThatFails_ShowsWhyOnTheForm()
    {
        // Keeps the service's own directory provider. The login is expected to come back to the
        // form with a message.
        using var app = new App(sql.NewDatabase(), anyUserDirectory: false);
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost/") });

        var response = await client.PostAsync("/User/Login", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "CONTOSO\\jdoe", ["Password"] = "pw" }));

        Assert.Equal("/User/Login", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("<div class=\"message\">", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Domains_ListEditAndRemove_WithTheFormThatGetFieldReads()
    {
        using var app = new App(sql.NewDatabase());
        var admin = await SignInAsync(app, "admin@contoso.example");
        ActiveDirectoryDomain contoso;
        using (var scope = app.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<IActiveDirectoryDomainRepository>();
            repository.AddOrUpdate(new ActiveDirectoryDomain { Name = "FABRIKAM" });
            // The password is stored encrypted with the shared service. The edit page is expected
            // to show it as "s3cret" again.
            repository.AddOrUpdate(new ActiveDirectoryDomain { Name = "CONTOSO", Server = "dc1", UserName = "svc", Password = Encryption.EncryptString("s3cret") });
            contoso = repository.GetByName("CONTOSO");
        }

        var list = await admin.GetStringAsync("/Domains/Index");
        Assert.Contains(">CONTOSO</a>", list);
        Assert.Contains(">FABRIKAM</a>", list);

        var entries = TokenFlowTests.Browser.FormOf(await admin.GetStringAsync($"/Domains/Edit/{contoso.Id}"));
        var fields = new SettingFields().Domain;
        // Builds a FormCollection from exactly what the edit page would post, so GetField is
        // checked on the value, row id and timestamp.
        var form = new FormCollection(entries.ToDictionary(e => e.Key, e => new StringValues(e.Value)));
        Assert.Equal(("CONTOSO", contoso.Id, Convert.ToBase64String(contoso.Timestamp)), (form.GetField(fields.Name).Value, form.GetField(fields.Name).DbID, Convert.ToBase64String(form.GetField(fields.Name).DbTimestamp!)));
        Assert.Equal(("1", "svc", "s3cret"), (form.GetField(fields.AccessMode).Value, form.GetField(fields.UserName).Value, form.GetField(fields.Password).Value));

        // Renaming CONTOSO to "fabrikam" must clash with the existing FABRIKAM despite the
        // different case.
        entries["Settings.Name"] = "fabrikam";
        var duplicate = await admin.PostAsync("/Domains/Edit", new FormUrlEncodedContent(entries));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, duplicate.StatusCode);
        Assert.Contains("Domain name must be unique.", await duplicate.Content.ReadAsStringAsync());

        // Remove takes a JSON array of names and answers with the list page, which must still show
        // FABRIKAM.
        var remaining = await (await admin.PostAsync("/Domains/Remove", JsonContent.Create(new[] { "CONTOSO" }))).Content.ReadAsStringAsync();
        Assert.DoesNotContain(">CONTOSO</a>", remaining);
        Assert.Contains(">FABRIKAM</a>", remaining);
    }
}
