/*
 * Runs two migrations, connector stores and Documentum configuration, against the database named
 * by the DBNameTarget property. Both steps follow the same order. They read connection data with
 * the default command timeout and log it. They create a DatabasePatcherClient only when IsLocalDb
 * reports true. Finally, they pass the connection data and the ManagerIP property to a
 * ConnectorStoreMigration, which does the migration itself.
 */
using EvneLio.ManagedCustomActions.Suite.ConnectorStore;
using EvneLio.ManagedCustomActions.Suite.Database;
using EvneLio.ManagedCustomActions.SuiteExtension;

namespace EvneLio.ManagedCustomActions.Suite
{
  public class MigrationTools
  {
    private readonly CustomActionHandler customActionHandler = new CustomActionHandler();

    public CustomActionReturnValue MigrateConnectorStore(object dispatchObject)
    {
      return customActionHandler.HandleCustomAction(dispatchObject, MigrateConnectorStore);
    }

    public CustomActionReturnValue MigrateDocumentumConfig(object dispatchObject)
    {
      return customActionHandler.HandleCustomAction(dispatchObject, MigrateDocumentumConfig);
    }

    private void MigrateConnectorStore(ISuiteWrapper suiteWrapper, Utilities.ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbNameTarget();
      logger.LogMessage(connectionData.ToString());

      // This stays null when IsLocalDb is false, and ConnectorStoreMigration then receives null.
      DatabasePatcherClient databasePatcherClient = null;
      if (ConnectionDataExtensions.IsLocalDb(connectionData))
      {
        var factory = new DatabasePatcherClientFactory(suiteWrapper, logger);
        databasePatcherClient = factory.Create();
      }

      var migrate = new ConnectorStoreMigration(logger, databasePatcherClient);
      var managerIp = suiteWrapper.GetProperty(SuiteProperty.ManagerIP);
      migrate.MigrateConnectorStores(connectionData, managerIp);
    }

    private void MigrateDocumentumConfig(ISuiteWrapper suiteWrapper, Utilities.ILogger logger)
    {
      var connectionData = suiteWrapper.ReadConnectionDataForDbNameTarget();
      logger.LogMessage(connectionData.ToString());

      // Built the same way as in MigrateConnectorStore. Only the final migration call differs.
      DatabasePatcherClient databasePatcherClient = null;
      if (ConnectionDataExtensions.IsLocalDb(connectionData))
      {
        var factory = new DatabasePatcherClientFactory(suiteWrapper, logger);
        databasePatcherClient = factory.Create();
      }

      var migrate = new ConnectorStoreMigration(logger, databasePatcherClient);
      var managerIp = suiteWrapper.GetProperty(SuiteProperty.ManagerIP);
      migrate.MigrateDocumentumConfig(connectionData, managerIp);
    }
  }
}
