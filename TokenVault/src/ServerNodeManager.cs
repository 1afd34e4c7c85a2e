/*
 * Administrative changes (restart, new HTTPS certificate, new database connection) are spread
 * across the farm by POSTing form data to every other registered node, then applied on this node.
 * Register stores this node's IP in the repository and keeps the returned ID. NotifyOtherNodes
 * uses that ID to skip this node, and Unregister uses it to remove the node. RestartNodes sets a
 * flag and stops the application, and the host reads that flag once through TakeRestartRequest.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using TokenVault.Authentication;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault;

/// <summary>
/// Keeps the nodes of a farm in step. A call made on this node (by an administrator) is passed to
/// every other registered node through its api/Manage (scheme "Node"), then done here; a call that
/// came from another node is only done here.
/// </summary>
public class ServerNodeManager
{
    /// <summary>
    /// One client is shared by every instance. With UseProxy false, node-to-node calls go straight
    /// to the other nodes' addresses rather than through a system proxy.
    /// </summary>
    private static readonly HttpClient httpClient = new(new SocketsHttpHandler { UseProxy = false });

    private readonly IServerNodeRepository serverNodeRepository;
    private readonly GeneralOptions options;
    private readonly string nodeIP;
    private int nodeID;
    private bool restartRequested;

    public ServerNodeManager(IServerNodeRepository serverNodeRepository, IOptions<GeneralOptions> options)
    {
        this.serverNodeRepository = serverNodeRepository;
        this.options = options.Value;
        nodeIP = this.options.NodeIP ?? Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? IPAddress.Loopback.ToString();
    }

    public void RestartNodes(HttpContext context)
    {
        NotifyOtherNodes(context, "RestartNodes", []);
        // The flag is set before stopping, so TakeRestartRequest returns true once shutdown
        // completes; if ApplicationLifetime is null, nothing stops.
        restartRequested = true;
        Program.ApplicationLifetime?.StopApplication();
    }

    public void AnnounceRestartRequired(HttpContext context)
    {
        NotifyOtherNodes(context, "AnnounceRestartRequired", []);
    }

    public void AnnounceNewCertificate(string newCertificateThumbprint, HttpContext context)
    {
        NotifyOtherNodes(context, "AnnounceNewCertificate", new() { ["newCertificateThumbprint"] = newCertificateThumbprint });
        // The setting is saved even when some nodes failed, because those failures are caught; any
        // other exception from NotifyOtherNodes skips this save.
        Program.SaveAppSetting("HttpsCertificateThumbprint", newCertificateThumbprint);
    }

    public void AnnounceNewDatabaseConnection(ConnectionData connectionData, HttpContext context)
    {
        NotifyOtherNodes(context, "AnnounceNewDatabaseConnection", new() { ["connectionString"] = connectionData.GetConnectionString() });
        Program.SaveAppSetting("DatabaseConnectionString", connectionData.GetConnectionString());
    }

    /// <summary>
    /// Until this runs, nodeID is 0, so NotifyOtherNodes skips only a node whose ID is 0.
    /// </summary>
    internal void Register() => nodeID = serverNodeRepository.Register(nodeIP).Id;

    internal void Unregister() => serverNodeRepository.Unregister(nodeID);

    /// <summary>
    /// True once after a restart was asked for, so the host is built again.
    /// </summary>
    internal bool TakeRestartRequest()
    {
        // Reading and clearing together means a second call returns false until another restart is
        // asked for.
        var requested = restartRequested;
        restartRequested = false;
        return requested;
    }

    private void NotifyOtherNodes(HttpContext context, string action, Dictionary<string, string> form)
    {
        // Calls that arrive from another node carry the ServerNode role; returning here keeps a
        // notification from being sent on again across the farm.
        if (context.User.IsInRole("ServerNode")) return;

        var repository = context.RequestServices.GetRequiredService<IServerNodeRepository>();
        var authorization = NodeAuthenticationHandler.CreateAuthorizationHeader(context.RequestServices.GetRequiredService<IDataProtectionProvider>(), nodeIP);
        var baseUri = options.UseHttps ? $"https://{{0}}:{options.HttpsPort}" : $"http://{{0}}:{options.Port}";
        // The list is materialized first, so the success and failure reports inside the loop do
        // not run while the query is still being read.
        foreach (var node in repository.GetAllNodes().Where(n => n.Id != nodeID).ToList())
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, string.Format(baseUri, node.NodeIP) + "/api/Manage/" + action) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Authorization = authorization;
            try
            {
                // Nodes are called one after another and synchronously. A non-2xx status throws
                // HttpRequestException, and a timeout surfaces as TaskCanceledException; both
                // count as a failure. Any other exception ends the loop and propagates to the
                // caller.
                httpClient.Send(request).EnsureSuccessStatusCode();
                repository.ReportNotificationSuccess(node.Id);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Repeated failures of an inactive node remove it from the farm.
                repository.ReportNotificationFailure(node.Id);
            }
        }
    }
}
