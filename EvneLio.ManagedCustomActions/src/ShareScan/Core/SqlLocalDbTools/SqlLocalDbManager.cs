/*
 * Gives database setup one shared handle on a LocalDB instance when the configured server name
 * starts with (LOCALDB)\. The first such call reads the instance's pipe id from the 32-bit HKLM
 * registry view, under a vendor key chosen by the product version already installed, and builds
 * the pipe name and a starter. Later calls reuse that manager, and StartServer and StopServer pass
 * straight through to the starter.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using EvneLio.ManagedCustomActions.Suite.Database;

namespace ShareScan.Core.SqlLocalDbTools
{
  /// <summary>
  /// LocalDb Wrapper
  /// </summary>
  internal class SqlLocalDbManager
  {
    private const string STR_LOCALDB = @"(LOCALDB)\";
    public static readonly string InstanceName = @"aldeNexShareScan";

    /// <summary>
    /// Default data folder; GetInstance computes its own folder and passes that one instead.
    /// </summary>
    public static readonly string InstanceDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        @"Galtarix\ShareScan\LocalDb",
        InstanceName);

    private static readonly object syncObj = new object();
    private static SqlLocalDbManager instance = null;
    private readonly SqlLocalDbStarter sqlLocalDbStarter;

    private SqlLocalDbManager(string namedPipeId, string instanceDataFolder)
    {
      NamedPipeName = SqlLocalDbStarter.FormatNamedPipe(namedPipeId);
      sqlLocalDbStarter = new SqlLocalDbStarter(namedPipeId, instanceDataFolder);
    }

    public static SqlLocalDbManager GetInstance(DatabaseInstallParameters installParameters)
    {
      if (instance == null && IsLocalServer(installParameters.SqlServername))
      {
        lock (syncObj)
        {
          // Checked again under the lock so that two threads passing the first check create only
          // one manager.
          if (instance == null)
          {
            // These earlier versions keep their data and registry key under the "Nuance" folder,
            // all others under "Galtarix".
            bool isNuance = new[] { "6.0", "6.1RTM", "6.1SP1", "6.2" }.Contains(installParameters.VersionFound);
            var vendorFolder = isNuance ? "Nuance" : "Galtarix";

            var instanceDataFolder =
              Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                $"{vendorFolder}\\ShareScan\\LocalDb\\{InstanceName}");
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var shareScanKey = localMachineKey.OpenSubKey($"SOFTWARE\\{vendorFolder}\\ShareScan", false))
            {
              // A missing key or value yields null or empty, which leads to the exception below;
              // because instance stays null, a later call reads the registry again.
              string localDbId = shareScanKey?.GetValue("localDbId", string.Empty)?.ToString();
  
              if (!string.IsNullOrWhiteSpace(localDbId))
              {
                instance = new SqlLocalDbManager(localDbId, instanceDataFolder);
              }
              else
              {
                throw new InvalidOperationException("LocalDb database does not exist!");
              }
            }
          }
        }
      }

      // Non-local servers get null even after the manager exists.
      return IsLocalServer(installParameters.SqlServername) ? instance : null;
    }

    public string NamedPipeName { get; }

    public long StartServer()
    {
      return sqlLocalDbStarter.Start();
    }

    public void StopServer(long connectionId)
    {
      sqlLocalDbStarter.Stop(connectionId);
    }

    private static bool IsLocalServer(string serverName)
    {
      bool isLocalServer = false;

      if (serverName != null)
      {
        // Example: " (LocalDb)\Inst" is trimmed and matches, while "MYHOST\SQLEXPRESS" does not.
        isLocalServer = serverName.Trim().ToUpper().StartsWith(STR_LOCALDB, StringComparison.InvariantCultureIgnoreCase);
      }

      return isLocalServer;
    }
  }
}
