/*
 * Declares the registry of server nodes: a node registers by IP, is read back by ID, has
 * notification successes and failures reported, and unregisters.
 */
using System.Collections.Generic;

namespace TokenVault.RepositoryMeta
{
    public interface IServerNodeRepository
    {
        ServerNode EndMessage(int serverNodeID);

        IEnumerable<ServerNode> GetAllNodes();

        ServerNode GetNode(int serverNodeID);

        ServerNode Register(string serverNodeIP);

        void ReportNotificationFailure(int serverNodeID);

        void ReportNotificationSuccess(int serverNodeID);

        void Unregister(int serverNodeID);
    }
}
