using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;

/// <summary>
/// Manages server node entities in database to be used for publish/subscribe mechanism.
/// </summary>
public class ServerNodeRepository: IServerNodeRepository
{
    public ServerNodeRepository(DB db) => this.db = db;

    /// <summary>
    /// Increments server's last message index, so that following clients
    /// can fetch the new data. 
    /// </summary>
    public ServerNode EndMessage(int serverNodeID) =>
        ConcurrencyAwareUpdate(serverNodeID, node => node.LastMessageIndex++) ??
        throw new InvalidOperationException($"Cannot update message index. Server node with id={serverNodeID} was not found.");

    /// <summary>
    /// Retrieves a list of all server nodes to be used by load balancing mechanism.
    /// </summary>
    public IEnumerable<ServerNode> GetAllNodes() => db.ServerNodes;

    /// <summary>
    /// Retrieves a server node by ID.
    /// </summary>
    public ServerNode GetNode(int serverNodeID) => db.ServerNodes.FirstOrDefault(server => server.Id == serverNodeID);

    /// <summary>
    /// Registers the specified server node to the database.
    /// </summary>
    public ServerNode Register(string serverNodeIP)
    {
        var server = db.ServerNodes.FirstOrDefault(s => s.NodeIP == serverNodeIP);

        if (server == null)
        {
            // Register as a new server node to database.
            server = db.ServerNodes.Add(new ServerNode()
            {
                NodeIP = serverNodeIP,
                LastActivityTime = DateTime.UtcNow
            }).Entity;
        }
        else
        {
            // Re-registering an existing IP resets its failure count, so a restarted node is not
            // dropped for failures from before the restart.
            server.FailureCount = 0;
            server.LastActivityTime = DateTime.UtcNow;
        }

        db.SaveChanges();
        return server;
    }

    public void ReportNotificationFailure(int serverNodeID)
    {
        ConcurrencyAwareUpdate(serverNodeID,
            node =>
            {
                node.FailureCount++;
                // Reaching the failure limit alone does not remove the node; it also has to be
                // inactive longer than InactivityToleranceTime, e.g. 3 failures but last activity
                // 2 minutes ago keeps it.
                if (node.FailureCount >= MaxToleratedFailures)
                {
                    if (DateTime.UtcNow - node.LastActivityTime > InactivityToleranceTime)
                        db.ServerNodes.Remove(node);
                }
            });
    }

    public void ReportNotificationSuccess(int serverNodeID)
    {
        ConcurrencyAwareUpdate(serverNodeID,
            node =>
            {
                node.FailureCount = 0;
                node.LastActivityTime = DateTime.UtcNow;
            });
    }

    /// <summary>
    /// Removes the specified server node from database.
    /// </summary>
    public void Unregister(int serverNodeID) =>
        ConcurrencyAwareUpdate(serverNodeID, node => db.ServerNodes.Remove(node));

    private static readonly TimeSpan InactivityToleranceTime = TimeSpan.FromMinutes(5);
    private const int MaxToleratedFailures = 3;
    private readonly DB db;

    private ServerNode ConcurrencyAwareUpdate(int serverNodeID, Action<ServerNode> nodeAction,
        [CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        using var functionLogger = Logger.CreateFunctionLogger($"serverNodeID: {serverNodeID}", callerMemberName, callerFilePath, callerLineNumber);
        var serverNode = db.ServerNodes.FirstOrDefault(s => s.Id == serverNodeID);
        if (serverNode != null)
        {
            // Avoid concurrency error if a stale entity exists in the context.
            db.Entry(serverNode).Reload();
            do
            {
                // Try to update the entity.
                nodeAction(serverNode);

                try
                {
                    db.SaveChanges();
                    functionLogger.ReturnValue = "Success";
                    break;
                }
                catch (DbUpdateConcurrencyException)
                {
                    functionLogger.Verbose($"Updating server node with ID={serverNodeID} failed. Attempting to retry the upgrade...");
                    // Try again:
                    var entry = db.Entry(serverNode);
                    entry.Reload();
                    // After a reload, an entry that is not Unchanged means the row no longer
                    // exists in the database, so retrying cannot succeed; null is returned.
                    if (entry.State != EntityState.Unchanged)
                    {
                        functionLogger.Warning($"Server node with ID={serverNodeID} has been removed unexpectedly.");
                        functionLogger.ReturnValue = "Failed, node cannot be found";
                        serverNode = null;
                        break;
                    }
                }
            }
            while (true);
        }
        else
        {
            functionLogger.ReturnValue = "Failed, node cannot be found";
        }
        return serverNode;
    }
}
