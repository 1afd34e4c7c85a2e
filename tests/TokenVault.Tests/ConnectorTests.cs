/*
 * Builds each connector plug-in through PluginFactory, using a service container that holds the
 * data-folder configuration provider and an HttpClient. The tests then check the sign-in URLs a
 * plug-in produces, its settings' validation rules, and when a settings change makes stored tokens
 * obsolete. Create starts from default settings and overwrites chosen fields by ID. Rows serves as
 * both repositories: it hands back one connector row and copies its stored settings into each
 * field as both Value and DbValue. Every other repository member throws, so a test fails if the
 * factory path reaches one.
 */
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using TokenVault.Connectors;
using TokenVault.Connectors.NetDocuments;
using TokenVault.Core;
using TokenVault.RepositoryMeta;
using Xunit;

namespace TokenVault.Tests;

/// <summary>The five connector plug-ins, built as the service builds them (PluginFactory, their shipped data folders).</summary>
public class ConnectorTests
{
    /// <summary>
    /// Expected URLs carry this redirect URI percent-encoded for some plug-ins and raw for others,
    /// and every comparison is exact.
    /// </summary>
    private const string Redirect = "https://tv.example/authorize";

    /// <summary>
    /// Each expected URL has {0} where the generated state goes. The encodings also differ in hex
    /// case (%3A versus %3a), which the exact comparison checks too.
    /// </summary>
    [Theory]
    [InlineData("Box", "https://account.box.com/api/oauth2/authorize?response_type=code&client_id=cid&redirect_uri=https%3A%2F%2Ftv.example%2Fauthorize&state={0}")]
    [InlineData("DropBox", "https://www.dropbox.com/oauth2/authorize?response_type=code&client_id=cid&redirect_uri=https%3A%2F%2Ftv.example%2Fauthorize&state={0}&token_access_type=offline")]
    [InlineData("iManageWork", "https://cloudimanage.com/auth/oauth2/authorize?response_type=code&scope=user&redirect_uri=https%3a%2f%2ftv.example%2fauthorize&client_id=cid&state={0}")]
    public void GetTokenRequests_OneSignInRequestCarryingItsState(string plugin, string expected)
    {
        var request = Assert.Single(Create(plugin, ("ClientID", "cid")).GetTokenRequests(Redirect));

        // The state must be 32 lowercase hex characters, and the URL must embed that same value.
        Assert.Matches("^[0-9a-f]{32}$", request.State);
        Assert.Equal(string.Format(expected, request.State), request.RequestUri);
    }

    /// <summary>
    /// A missing or unrecognised region such as XX falls back to the default host, while a known
    /// region selects its own host.
    /// </summary>
    [Theory]
    [InlineData(null, "vault.netvoyage.com")]
    [InlineData("eu", "eu.netdocuments.com")]
    [InlineData("XX", "vault.netvoyage.com")]
    public void NetDocuments_SignsInAtTheRegionsHost_UnknownRegionsFallBackToUS(string? region, string host)
    {
        var connector = Create("NetDocuments", ("ClientID", "cid"), ("Region", region));

        // This plug-in's URL carries no state parameter and leaves the redirect URI unencoded.
        Assert.Equal($"https://{host}/neWeb2/OAuth.aspx?client_id=cid&scope=full&response_type=code&redirect_uri={Redirect}&ie7warn=N",
            Assert.Single(connector.GetTokenRequests(Redirect)).RequestUri);
    }

    [Theory]
    [InlineData("0", "contoso.onmicrosoft.com")]
    [InlineData("3", "consumers")]
    public void Office365_OneRequestPerSelectedScopeSet_TheFirstAfterASignOut(string accountType, string tenant)
    {
        // Two scope sets are selected in the order SharePoint then GraphFiles. The requests still
        // come back GraphFiles first, so the output order does not follow the input order.
        var requests = Create("Office365", ("ClientID", "cid"), ("TenantName", "contoso"), ("SupportedAccountTypes", accountType), ("ScopeSets", "SharePoint,GraphFiles"))
            .GetTokenRequests(Redirect).ToArray();
        // Shared prefix of both authorize URLs. Account type 0 puts the tenant name plus
        // .onmicrosoft.com in the path and type 3 puts consumers there, and each request appends
        // its own scopes after the trailing spaces.
        var authorize = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize?client_id=cid&response_type=code&redirect_uri={Redirect}&response_mode=query&scope=offline_access openid email  ";

        Assert.Equal(["GraphFiles", "SharePoint"], requests.Select(r => r.TokenName));
        // Only the first request goes through a sign-out, whose post-logout redirect is the whole
        // URL-encoded authorize URL including that request's state. The second request goes
        // straight to authorize, with a scope built from the tenant name.
        Assert.Equal("https://login.microsoftonline.com/common/oauth2/logout?post_logout_redirect_uri="
            + HttpUtility.UrlEncode(authorize + "https://graph.microsoft.com/Files.ReadWrite.All https://graph.microsoft.com/Sites.ReadWrite.All&state=" + requests[0].State), requests[0].RequestUri);
        Assert.Equal(authorize + "https://contoso.sharepoint.com/AllSites.Write&state=" + requests[1].State, requests[1].RequestUri);
        Assert.NotEqual(requests[0].State, requests[1].State);
    }

    /// <summary>
    /// A server URL on the cloud host, in any letter case and with or without a subdomain, makes an
    /// empty credential an error. Another host accepts empty credentials.
    /// </summary>
    [Theory]
    [InlineData("https://cloudimanage.com", "", true)]
    [InlineData("https://EU.cloudimanage.com", "", true)]
    [InlineData("https://eu.cloudimanage.com", "cid", false)]
    [InlineData("https://dms.contoso.example", "", false)]
    public void iManage_ACloudServerNeedsAnAppRegistration(string serverUrl, string credential, bool error)
    {
        var settings = Create("iManageWork").Settings;

        // The first rule of each credential field is checked against the server URL and that
        // field's own value, and both fields must behave alike.
        Assert.Equal(error, Fails(settings.ClientID.ValidationRules![0], ("ServerURL", serverUrl), ("ClientID", credential)));
        Assert.Equal(error, Fails(settings.ClientSecret.ValidationRules![0], ("ServerURL", serverUrl), ("ClientSecret", credential)));
    }

    [Fact]
    public void iManage_ServerUrlComesFirst_AndMustBeAUrl()
    {
        var settings = Create("iManageWork").Settings;
        var serverUrl = settings.Fields[0];

        Assert.Equal(["ServerURL", "ClientID", "ClientSecret"], settings.Fields.Select(f => f.ID));
        Assert.Equal("https://cloudimanage.com", serverUrl.Value);
        Assert.Equal(["Enter a valid http or https URL."], serverUrl.ValidationRules!.Where(r => Fails(r, ("ServerURL", "cloudimanage"))).Select(r => r.ErrorMessage));
        // An empty value trips both rules, required first, while a bare host name trips only the
        // URL rule.
        Assert.Equal(["This field is required.", "Enter a valid http or https URL."], serverUrl.ValidationRules!.Where(r => Fails(r, ("ServerURL", ""))).Select(r => r.ErrorMessage));
    }

    [Theory]
    [InlineData("", "0", "GraphFiles", "This field is required.")]
    [InlineData("", "2", "SharePoint", "The tenant name is required for: SharePoint sites of the tenant.")]
    [InlineData("", "2", "GraphFiles", null)]
    [InlineData("con-toso", "2", "GraphFiles", "The tenant name may contain letters and digits only.")]
    [InlineData("contoso", "0", "", "Select at least one scope set.")]
    public void Office365_TenantNameAndScopeSetRules(string tenant, string accountType, string scopeSets, string? error)
    {
        var values = new Dictionary<string, string>
        {
            ["ClientID"] = "0b9f6c3e-5d8a-4f1e-9a3b-2c7d8e9f0a1b", ["ClientSecret"] = "s", ["SupportedAccountTypes"] = accountType,
            ["TenantName"] = tenant, ["NationalCloud"] = "global", ["ScopeSets"] = scopeSets, ["AvailableFor"] = "",
        };
        // Runs every rule of every field over one shared values dictionary. Fields without rules
        // contribute none, so the result lists exactly the messages that fire.
        var failed = Create("Office365").Settings.Fields.SelectMany(f => f.ValidationRules ?? []).Where(r => r.ErrorConditionCSharp!((null!, values)));

        // Account type 2 with an empty tenant name errs only when a scope set that needs the
        // tenant, such as SharePoint, is selected.
        Assert.Equal(error == null ? [] : [error], failed.Select(r => r.ErrorMessage));
    }

    [Theory]
    [InlineData("Box", "ClientID", true)]
    [InlineData("DropBox", "ClientSecret", false)]
    [InlineData("iManageWork", "ServerURL", true)]
    [InlineData("NetDocuments", "Region", true)]
    [InlineData("Office365", "TenantName", true)]
    [InlineData("Office365", "ScopeSets", true)]
    [InlineData("Office365", "NationalCloud", true)]
    [InlineData("Office365", "AvailableFor", false)]
    public void WillExistingTokensGetObsoleteAfterChange(string plugin, string field, bool obsolete)
    {
        var connector = Create(plugin);
        // Copying each Value into DbValue marks all fields as unchanged since loading, which is
        // why the first check must be false.
        foreach (var f in connector.Settings.Fields)
            f.DbValue = f.Value;
        Assert.False(connector.WillExistingTokensGetObsoleteAfterChange());

        connector.Settings.Fields.Single(f => f.ID == field).Value = "changed";

        // Changing one plug-in's client secret or the availability list keeps tokens valid, while
        // each other listed field makes them obsolete.
        Assert.Equal(obsolete, connector.WillExistingTokensGetObsoleteAfterChange());
    }

    [Fact]
    public void PluginFactory_BuildsTheRowsPlugin_WithTheSettingsStoredForIt()
    {
        // The plug-in name is stored in lower case and the region as DE. The result shows both
        // still match, giving the de host.
        var rows = new Rows(new Connector { Id = 7, PluginName = "netdocuments" }, new() { ["ClientID"] = "stored", ["Region"] = "DE" });

        var connector = Factory(rows).CreateInstance(7);

        Assert.IsType<NetDocumentsConnector>(connector);
        Assert.StartsWith("https://de.netdocuments.com/neWeb2/OAuth.aspx?client_id=stored&", Assert.Single(connector.GetTokenRequests(Redirect)).RequestUri);
        // Settings loaded from storage arrive with DbValue equal to Value, so nothing counts as
        // changed.
        Assert.False(connector.WillExistingTokensGetObsoleteAfterChange());
        // An ID with no row, for which Rows.Get returns null, and an unknown plug-in name both
        // raise ArgumentException.
        Assert.Throws<ArgumentException>(() => Factory(rows).CreateInstance(8));
        Assert.Throws<ArgumentException>(() => Factory(rows).CreateDefaultInstance("GoogleDrive"));
    }

    /// <summary>
    /// Evaluates a rule's error condition over the given ID and value pairs, leaving the first
    /// tuple item null.
    /// </summary>
    private static bool Fails(FieldValidationRule rule, params (string ID, string Value)[] values) =>
        rule.ErrorConditionCSharp!((null!, values.ToDictionary(v => v.ID, v => v.Value)));

    /// <summary>
    /// With no stored settings, every field keeps its default. Single throws if an ID names no
    /// field, so a misspelled ID fails the test rather than being ignored.
    /// </summary>
    private static IConnector Create(string plugin, params (string ID, string? Value)[] values)
    {
        var connector = Factory(new Rows(new Connector(), [])).CreateDefaultInstance(plugin);
        foreach (var (id, value) in values)
            connector.Settings.Fields.Single(f => f.ID == id).Value = value;
        return connector;
    }

    private static PluginFactory Factory(Rows rows) => new(
        new ServiceCollection().AddSingleton<IConfigurationProvider, DataFolderConfigurationProvider>().AddSingleton(new HttpClient()).BuildServiceProvider(),
        new PluginLoader(), rows, rows);

    /// <summary>One Connectors row and the Settings rows stored for it.</summary>
    private sealed class Rows(Connector row, Dictionary<string, string> stored) : IConnectorRepository, ISettingRepository
    {
        /// <summary>
        /// Any ID other than the row's gives null, which is how the factory's unknown-ID path is
        /// reached.
        /// </summary>
        public Connector Get(int connectorId) => connectorId == row.Id ? row : null!;

        public T Get<T>(int? pluginID, T field) where T : SettingField
        {
            // Setting both Value and DbValue makes a stored value look unchanged. When the ID
            // differs or nothing is stored, the field comes back as it was given.
            if (pluginID == row.Id && stored.TryGetValue(field.SettingName!, out var value))
                field.Value = field.DbValue = value;
            return field;
        }

        /// <summary>
        /// The remaining members throw NotSupportedException, so any call to them during a test
        /// fails it.
        /// </summary>
        public IEnumerable<Connector> GetAll() => throw new NotSupportedException();
        public void AddOrUpdate(Connector connector) => throw new NotSupportedException();
        public void Delete(int connectorId) => throw new NotSupportedException();
        public void EnableConnector(int connectorId, bool enabled) => throw new NotSupportedException();
        public bool IsDisplayNameUnique(int pluginID, string displayName) => throw new NotSupportedException();
        public int GetNumberOfAuthorizedUsers(int connectorID) => throw new NotSupportedException();
        public IEnumerable<(int PluginID, string AuthProviderID)> GetAuthProviderIDs() => throw new NotSupportedException();
        public string GetValue(int? pluginID, string settingName) => throw new NotSupportedException();
        public bool IsAuthProviderAvailableFor(int pluginID, string userName) => throw new NotSupportedException();
        public void Set(int? pluginID, SettingField field) => throw new NotSupportedException();
        public void SaveChanges() => throw new NotSupportedException();
    }
}
