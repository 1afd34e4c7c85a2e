using System;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  public static class ConnectionDataExtensions
  {
    private const string LocalDbPrefix = @"(localdb)\";

    /// <summary>
    /// A copy with another catalog; the receiver is left as it is.
    /// </summary>
    public static ConnectionData OverrideCatalog(this ConnectionData connectionData, string catalog)
    {
      var result = Copy(connectionData, connectionData.AdminCredentials);
      result.Catalog = catalog;
      return result;
    }

    /// <summary>
    /// A copy that connects as the runtime login: the connection only reads AdminCredentials.
    /// </summary>
    public static ConnectionData OverrideCredentials(this ConnectionData connectionData, RuntimeCredentials runtimeCredentials)
    {
      return Copy(connectionData, new AdminCredentials
      {
        User = runtimeCredentials.User,
        Password = runtimeCredentials.Password,
        IsWindowsAuthenticated = runtimeCredentials.IsWindowsAuthenticated
      });
    }

    /// <summary>
    /// True for a server name such as "(localdb)\instance", in any casing, as SqlLocalDbManager tells it.
    /// </summary>
    public static bool IsLocalDb(this ConnectionData connectionData)
    {
      return connectionData.ServerHost != null &&
        connectionData.ServerHost.Trim().StartsWith(LocalDbPrefix, StringComparison.InvariantCultureIgnoreCase);
    }

    private static ConnectionData Copy(ConnectionData connectionData, AdminCredentials adminCredentials)
    {
      return new ConnectionData
      {
        ServerHost = connectionData.ServerHost,
        Catalog = connectionData.Catalog,
        CommandTimeout = connectionData.CommandTimeout,
        AdminCredentials = adminCredentials
      };
    }
  }
}
