namespace EvneLio.ManagedCustomActions.Suite.Database
{
  /// <summary>
  /// A SQL login (user and password) or Windows authentication.
  /// </summary>
  public abstract class Credentials
  {
    public string User { get; set; }

    public string Password { get; set; }

    public bool IsWindowsAuthenticated { get; set; }

    /// <summary>
    /// The password is never part of the text, which goes into the logs.
    /// </summary>
    public override string ToString()
    {
      return $"user: {User}, windows auth: {IsWindowsAuthenticated}";
    }
  }

  /// <summary>
  /// The administrator login the installer uses (SA properties).
  /// </summary>
  public class AdminCredentials : Credentials
  {
  }

  /// <summary>
  /// The login the product uses at run time (DB properties).
  /// </summary>
  public class RuntimeCredentials : Credentials
  {
  }
}
