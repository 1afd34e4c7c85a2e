/*
 * Holds the settings for one database install step: server, catalog, SQL text or file, extra named
 * parameters, service and install credentials with their authentication modes, command timeout,
 * transaction flag and a found version. It only stores values.
 */
#nullable enable

using System.Collections.Generic;

namespace EvneLio.ManagedCustomActions.Suite.Database
{
  internal class DatabaseInstallParameters
  {
    public string? SqlServername { get; set; }

    public string? DbCatalog { get; set; }

    public string? SqlCommandText { get; set; }

    public string? SqlFile { get; set; }

    /// <summary>
    /// Get-only and created with the object, so it is never null and callers add entries to it.
    /// </summary>
    public IDictionary<string, string> AdditionalSqlParameters { get; } = new Dictionary<string, string>();

    public string? DbServiceUsername { get; set; }

    public string? DbServiceUserPassword { get; set; }

    public bool IsServiceUserWindowsAuthenticated { get; set; }

    public string? DbInstallUsername { get; set; }

    public string? DbInstallPassword { get; set; }

    public bool IsInstallUserWindowsAuthenticated { get; set; }

    public int CommandTimeout { get; set; }

    /// <summary>
    /// Defaults to true when not set.
    /// </summary>
    public bool SqlCommandUseTransaction { get; set; } = true;

    public string? VersionFound { get; set; }
  }
}
