using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using EvneLio.ManagedCustomActions.Suite.Database;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.ConnectorStore
{
  /// <summary>
  /// Carries connector advanced settings over on upgrade: each MigrationData row's XPath is read
  /// from its connector's settings XML in the connector store, and the value found, or else the
  /// row's default, is stored under the row's advanced setting name. Rows without a setting name
  /// have nowhere to go and are left out, as are connectors the store does not hold.
  /// </summary>
  public class ConnectorStoreMigration
  {
    private const string DocumentumConnectorId = "Documentum";

    private readonly ILogger logger;
    private readonly DatabasePatcherClient databasePatcherClient;
    private readonly DatabaseClient databaseClient;

    /// <summary>
    /// The patcher is only given for a LocalDB server, which it starts before the store is read.
    /// </summary>
    public ConnectorStoreMigration(ILogger logger, DatabasePatcherClient databasePatcherClient)
    {
      this.logger = logger;
      this.databasePatcherClient = databasePatcherClient;
      this.databaseClient = new DatabaseClient(logger);
    }

    public void MigrateConnectorStores(ConnectionData connectionData, string managerIp)
    {
      Migrate(connectionData, managerIp, MigrationData.All);
    }

    public void MigrateDocumentumConfig(ConnectionData connectionData, string managerIp)
    {
      Migrate(connectionData, managerIp, MigrationData.All.Where(row => row.ConnectorID == DocumentumConnectorId));
    }

    private void Migrate(ConnectionData connectionData, string managerIp, IEnumerable<MigrationData> rows)
    {
      using (var tracer = new StackTracer(logger, $"{connectionData}, managerIp: {managerIp}"))
      {
        if (databasePatcherClient != null && !databasePatcherClient.HasConnectRightLocalDb(connectionData))
          throw new InvalidOperationException("LocalDB database can't be reached!");

        // The catalog must belong to this manager, or hold the only manager (whose address changed).
        if (!databaseClient.DoesShareScanCatalogContainManagerIp(connectionData, managerIp) && databaseClient.GetManagerCount(connectionData) != 1)
        {
          logger.LogMessage($"Manager {managerIp} not found in {connectionData.Catalog}; nothing migrated.");
          tracer.ReturnValue(0);
          return;
        }

        var migrated = 0;
        foreach (var connectorRows in rows.Where(row => !string.IsNullOrEmpty(row.AdvancedSettingName)).GroupBy(row => row.ConnectorID))
        {
          var configuration = databaseClient.GetConnectorConfiguration(connectionData, connectorRows.Key);
          if (configuration == null)
            continue;

          var document = XDocument.Parse(configuration);
          foreach (var row in connectorRows)
          {
            databaseClient.SetAdvancedSetting(connectionData, row.AdvancedSettingName, ReadValue(document, row));
            migrated++;
          }
        }

        tracer.ReturnValue(migrated);
      }
    }

    /// <summary>
    /// The text of every node the XPath selects (text, attribute or element), joined by ", ".
    /// </summary>
    private static string ReadValue(XDocument document, MigrationData row)
    {
      var values = ((IEnumerable)document.XPathEvaluate(row.XPath)).Cast<XObject>()
        .Select(node => node is XAttribute attribute ? attribute.Value : node is XText text ? text.Value : ((XElement)node).Value)
        .ToArray();
      return values.Length == 0 ? row.Default : string.Join(", ", values);
    }
  }
}
