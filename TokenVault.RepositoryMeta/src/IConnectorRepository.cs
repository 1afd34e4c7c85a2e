using System.Collections.Generic;
using TokenVault.Connectors;

namespace TokenVault.RepositoryMeta
{
    public interface IConnectorRepository
    {
        /// <summary>
        /// Returns null inside EF query
        /// if connector with ID specified does not exist.
        /// </summary>
        Connector Get(int connectorId);

        IEnumerable<Connector> GetAll();

        void AddOrUpdate(Connector connector);

        void Delete(int connectorId);

        void EnableConnector(int connectorId, bool enabled);

        /// <summary>
        /// Checks whether display name supplied is unique
        /// among all connectors with plugin ID, delegating authentication
        /// (within 1 Token Vault instance).
        /// </summary>
        bool IsDisplayNameUnique(int pluginID, string displayName);

        /// <summary>
        /// Counts users authorized through the given connector.
        /// </summary>
        int GetNumberOfAuthorizedUsers(int connectorID);
    }
}
