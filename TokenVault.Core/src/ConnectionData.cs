using Microsoft.Data.SqlClient;

namespace TokenVault.Core
{
  /// <summary>
  /// A SQL Server connection, given as a connection string.
  /// </summary>
  public class ConnectionData
  {
    private readonly SqlConnectionStringBuilder builder;

    public ConnectionData(string connectionString)
    {
      builder = new SqlConnectionStringBuilder(connectionString);
    }

    public string Catalog => builder.InitialCatalog;

    /// <summary>
    /// Seconds, from the "Command Timeout" keyword (30 when not given).
    /// </summary>
    public int CommandTimeout => builder.CommandTimeout;

    public string GetConnectionString() => builder.ConnectionString;

    /// <summary>
    /// A copy that connects to another database of the same server.
    /// </summary>
    public ConnectionData OverrideCatalog(string catalog) =>
      new ConnectionData(new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = catalog }.ConnectionString);

    public SqlConnection ToSqlConnection() => new SqlConnection(GetConnectionString());

    /// <summary>
    /// The connection string without the password, for logs.
    /// </summary>
    public override string ToString()
    {
      var copy = new SqlConnectionStringBuilder(builder.ConnectionString);
      copy.Remove("Password");
      return copy.ConnectionString;
    }
  }
}
