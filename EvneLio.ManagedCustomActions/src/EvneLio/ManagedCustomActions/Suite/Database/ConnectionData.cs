namespace EvneLio.ManagedCustomActions.Suite.Database
{
  /// <summary>
  /// Where and as whom a database call connects: server, catalog, admin login and command timeout.
  /// </summary>
  public class ConnectionData
  {
    public string ServerHost { get; set; }

    public string Catalog { get; set; }

    public int CommandTimeout { get; set; }

    public AdminCredentials AdminCredentials { get; set; }

    public override string ToString()
    {
      return $"server: {ServerHost}, catalog: {Catalog}, {AdminCredentials}";
    }
  }
}
