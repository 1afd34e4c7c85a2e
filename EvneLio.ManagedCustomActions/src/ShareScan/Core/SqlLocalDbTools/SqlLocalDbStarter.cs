using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace ShareScan.Core.SqlLocalDbTools
{
  /// <summary>
  /// Provides utility methods for installing, starting, and stopping SQL Server 2012 Express LocalDB.
  /// </summary>
  internal class SqlLocalDbStarter
  {
    /// <summary>
    /// Placeholders: 0 is the major version, 1 the named pipe id, 2 the data folder holding
    /// master.mdf and mastlog.ldf, 3 the error log path.
    /// </summary>
    private const string commandlineArgumentsPattern =
      "-c " +
      "-SMSSQL{0}E.LOCALDB " +
      "-sLOCALDB#{1} " +
      "-d\"{2}\\master.mdf\" " +
      "-l\"{2}\\mastlog.ldf\" " +
      "-e\"{3}\"";

    private readonly int sqlServerVersion;

    private readonly string sqlServerPath;

    private readonly Dictionary<long, ConnectionState> openedConnections = new Dictionary<long, ConnectionState>();

    private readonly object serverStarterSync = new object();

    private readonly string instanceDataFolder;
    private readonly string namedPipeId;

    private long maxConnectionStateId;

    /// <summary>
    /// Restart attempts stop once this much time passes without a running instance.
    /// </summary>
    private TimeSpan maxStartupTime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Static, so all starters share the last known server PID; a different PID means the server
    /// restarted and pooled connections are stale.
    /// </summary>
    private static int sqlLocalDbPID = -1;

    private static TraceSource traceSource;

    static SqlLocalDbStarter()
    {
      InitializeTraceSource();
    }

    public SqlLocalDbStarter(string namedPipeId, string instanceDataFolder)
    {
      this.namedPipeId = namedPipeId;
      this.instanceDataFolder = instanceDataFolder ?? SqlLocalDbManager.InstanceDataFolder;
      sqlServerVersion = GetLocalDbVersion();
      sqlServerPath = GetSqlServerExePath(sqlServerVersion);
    }

    private string GetSqlServerRootFolder()
    {
      // Removing "(x86)" points a 32-bit process at the 64-bit Program Files folder, where LocalDB
      // is installed.
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace("(x86)", "").TrimEnd(),
        @"Microsoft SQL Server");
    }

    private string GetSqlServerExePath(int version)
    {
      // Version 11 maps to folder "110", for example.
      return Path.Combine(GetSqlServerRootFolder(), $@"{version}0\LocalDB\Binn\sqlservr.exe");
    }

    private int GetLocalDbVersion()
    {
      var sqlServerLatestVersion = 0;

      foreach (var dir in Directory.EnumerateDirectories(GetSqlServerRootFolder()))
      {
        if (int.TryParse(Path.GetFileName(dir), out int curVersion))
        {
          // Remove last zero (e.g. 110 -> 11 (SQL Server 2012)
          curVersion = curVersion / 10;

          // A numbered folder counts only if it holds the LocalDB server executable.
          if (curVersion > sqlServerLatestVersion && File.Exists(GetSqlServerExePath(curVersion)))
          {
            // Last version used is the highest one, to avoid mixing with other SQL Server engines
            sqlServerLatestVersion = curVersion;
          }
        }
      }

      if (sqlServerLatestVersion <= 0)
      {
        throw new Exception("Localdb version not found");  // No SQL Server instance found
      }

      return sqlServerLatestVersion;
    }

    private string GetCommandlineArguments(string errorLogPath)
    {
      // To be used as URL into command line we need to limit to <= 12, because for versions above
      // it requires this URL to be changed, but at same time it fails on lower versions,
      // which recognize only the original URL...
      return string.Format(
         commandlineArgumentsPattern,
         Math.Min(12, sqlServerVersion),
         this.namedPipeId,
         this.instanceDataFolder,
         errorLogPath);
    }

    internal static string FormatNamedPipe(string namedpipeId)
    {
      return string.Format(@"np:\\.\pipe\LOCALDB#{0}\tsql\query", namedpipeId);
    }

    /// <summary>
    /// Starts the specified instance of LocalDB
    /// </summary>
    public long Start()
    {
      long connectionId = 0;
      try
      {
        // Unique Id for current call to start LocalDb - simplifies following log after all Traces co otput to same place.
        connectionId = Interlocked.Increment(ref maxConnectionStateId);

        WriteTrace($"StartLocalDb begin|connectionId: {connectionId}");

        var pendingConnectionState = new ConnectionState { ConnectionId = connectionId };

        // Without administrator rights nothing is started and the id is returned without any
        // connection state.
        if (HasAdministratorRights)
        {
          // Listed before the keep-alive thread starts, so the thread's end removes it again.
          AddConnectionStateToOpenedConnectionStateList(connectionId, pendingConnectionState);
          // The background thread which watches the LocalDB and hence keeps it alive
          ThreadPool.QueueUserWorkItem(KeepAliveSqlServer, pendingConnectionState);
          // Waits up to three minutes for the keep-alive thread to find or start the server; on
          // timeout the id is still returned.
          pendingConnectionState.SqlConnectionTested.WaitOne(new TimeSpan(0, 3, 0));
        }

        return connectionId;
      }
      finally
      {
        WriteTrace($"StartLocalDb end|connectionId: {connectionId}");
      }
    }

    internal static bool HasAdministratorRights
    {
      get
      {
        var currentIdentity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(currentIdentity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
      }
    }

    [Conditional("DEBUG")]
    private static void SetFalseIfCalledFromManager(ref bool bValue)
    {
      // Validate name of running exe
      var entryAssembly = Assembly.GetEntryAssembly();
      if (entryAssembly != null && entryAssembly.GetName().Name.Equals("ShareScanManager", StringComparison.InvariantCultureIgnoreCase))
      {
        bValue = false;
      }
    }

    private void AddConnectionStateToOpenedConnectionStateList(long connectionId, ConnectionState state)
    {
      lock (((ICollection)openedConnections).SyncRoot)
      {
        if (!openedConnections.ContainsKey(connectionId))
        {
          openedConnections.Add(connectionId, state);
          WriteTrace($"AddConnectionStateToOpenedConnectionStateList success|connectionId: {connectionId}");
        }
        else
        {
          WriteTrace($"AddConnectionStateToOpenedConnectionStateList FAILED| connectionId: {connectionId}");
        }
      }
    }

    /// <summary>
    /// Stops the specified instance of SQL Server LocalDB.
    /// </summary>
    /// <param name="connectionId">The id returned by Start() for the connection to stop.</param>
    public void Stop(long connectionId)
    {
      try
      {
        WriteTrace($"Stop begin|connectionId: {connectionId}");

        lock (((ICollection)openedConnections).SyncRoot)
        {
          if (openedConnections.ContainsKey(connectionId))
          {
            // Setting the manual-reset stop event makes the keep-alive loop and WaitProcessForExit
            // return; unknown ids are ignored.
            openedConnections[connectionId].WaitForStop.Set(); //Signal the Watchdog that we want to stop
          }
        }
      }
      finally
      {
        WriteTrace($"Stop end|connectionId: {connectionId}");
      }
    }

    /// <summary>
    /// Returns LocalDb instance process if running, null otherwise.
    /// </summary>
    private Process GetLocalDbSqlServerProcess()
    {
      WriteTrace("GetLocalDbSqlServerProcess begin");

      Process localDbProcess = null;

      // Use Windows Management Instrumentation (WMI) to get the command line that
      // the LocalDB instance was started with. LocalDB instances must use
      // '-sLOCALDB#{namedPipeId}' in the command line, and we know our own namedPipeId
      using (ManagementObjectSearcher mos
              = new ManagementObjectSearcher("select ProcessId, CommandLine from Win32_Process where Name='sqlservr.exe'"))
      {
        var instances = mos.Get();
        WriteTrace($"GetLocalDbSqlServerProcess WMI query returned");

        foreach (ManagementObject mo in instances)
        {
          var commandLine = mo["CommandLine"] as string;

          var namedPipeString = $"-sLOCALDB#{namedPipeId}";
          if (!string.IsNullOrEmpty(commandLine) && commandLine.Contains(namedPipeString))
          {
            localDbProcess = Process.GetProcessById(Convert.ToInt32(mo["ProcessId"]));
            WriteTrace($"SqlServer Process found PID:{localDbProcess?.Id.ToString() ?? "null"}");
            break;
          }
        }
      }

      WriteTrace($"GetLocalDbSqlServerProcess end");

      return localDbProcess;
    }

    /// <summary>
    /// Returns null if instance process did not start within expected timeout (unforeseen problem).
    /// </summary>
    private Process StartLocalDbSqlServerProcess()
    {
      WriteTrace($"StartLocalDbSqlServerProcess begin");

      // A fresh log name per start keeps an older log's recovery line from being mistaken for this
      // start.
      var errorLogPath = Path.Combine(instanceDataFolder, $"error_{Guid.NewGuid()}.log");

      var process = ProcessStarter.StartProcess(sqlServerPath, GetCommandlineArguments(errorLogPath), instanceDataFolder);

      // Database is not ready immediately, must wait for it
      bool startupFinished = false;
      const string logText = "Recovery is complete";

      // Up to 170 passes over the log, each reading at most 170 lines with 100 ms waits when no
      // data is ready; the outer loop keeps going after success, since the inner break leaves only
      // the inner loop.
      for (var errorRetryAttempt = 0; errorRetryAttempt < 170; errorRetryAttempt++)
      {
        if (File.Exists(errorLogPath))
        {
          using (var reader = new StreamReader(File.Open(errorLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
          {
            for (var lines = 0; lines < 170; lines++)
            {
              if (reader.Peek() > 0)
              {
                var logLine = reader.ReadLine();
                if (logLine.Contains(logText))
                {
                  startupFinished = true;
                  // Pooled connections opened before the server was ready are cleared.
                  SqlConnection.ClearAllPools();
                  break;
                }
              }
              else
              {
                Thread.Sleep(100);
              }
            }
          }
        }
        else
        {
          Thread.Sleep(100);
        }
      }

      if (!startupFinished)
      {
        // Only the handle is released: a server still starting is found again by the keep-alive
        // loop's search.
        process?.Close();
        process = null;
      }

      WriteTrace($"SqlServer Process started PID:{process?.Id.ToString() ?? "null"}");
      return process;
    }

    /// <summary>
    /// Waits instance process to exit (LocalDb instance shutdown), or user calls Stop().
    /// </summary>
    private static void WaitProcessForExit(Process process, ConnectionState state)
    {
      // Exited fires only once raising events is enabled.
      process.EnableRaisingEvents = true;

      EventHandler handler = (sender, e) =>
      {
        try
        {
          var proc = sender as Process;
          if (process != null)
          {
            WriteTrace($"SqlServer Process exited|procid: {proc.Id}, hashcode: {proc.GetHashCode()}, connectionId:{state.ConnectionId}");
          }
        }
        catch
        {
          // Ignore
        }

        state.WaitForExit.Set();
      };
      process.Exited += handler;

      // Wait for DB exit
      WaitHandle.WaitAny(new WaitHandle[] { state.WaitForExit, state.WaitForStop });

      // Unregister from process event
      process.Exited -= handler;
    }

    /// <summary>
    /// LocalDB-kept-alive thread for KeepAliveSqlServer() thread.
    /// Starts, monitors and stops the LocalDB instance of SQL Server and manages the only connection to keep it alive.
    /// </summary>
    private void KeepAliveSqlServer(object stateObject)
    {
      ConnectionState state = null;
      Stopwatch watch = null;
      Process instanceProcess = null;

      try
      {
        if (stateObject != null)
        {
          state = (ConnectionState)stateObject;

          WriteTrace($"KeepAliveSqlServer begin|connectionId: {state.ConnectionId}");

          watch = Stopwatch.StartNew();

          // The loop restarts the server each time it exits, until Stop is requested or two
          // minutes pass without a running instance.
          while (!state.WaitForStop.WaitOne(1) && watch.Elapsed < maxStartupTime)
          {
            instanceProcess?.Close();
            instanceProcess = GetLocalDbSqlServerProcess();

            if (instanceProcess != null && instanceProcess.Id != sqlLocalDbPID)
            {
              WriteTrace($"KeepAliveSqlServer before ClearAllPools|connectionId: {state.ConnectionId}");
              SqlConnection.ClearAllPools();
              WriteTrace($"KeepAliveSqlServer after ClearAllPools|connectionId: {state.ConnectionId}");
            }

            if (instanceProcess == null)
            {
              // The lock keeps concurrent keep-alive threads from starting two servers; the
              // process is searched again inside it because another thread may have started one.
              lock (serverStarterSync)
              {
                instanceProcess = GetLocalDbSqlServerProcess();

                if (instanceProcess != null && instanceProcess.Id != sqlLocalDbPID)
                {
                  WriteTrace($"KeepAliveSqlServer before ClearAllPools (2)|connectionId: {state.ConnectionId}");
                  SqlConnection.ClearAllPools();
                  WriteTrace($"KeepAliveSqlServer after ClearAllPools (2)|connectionId: {state.ConnectionId}");
                }

                // Application is trying to connect to DB instance, but it is not yet running, start it
                if (instanceProcess == null)
                  instanceProcess = StartLocalDbSqlServerProcess();
              }
            }

            if (instanceProcess != null)
            {
              // Releases Start() waiting for the first working instance.
              state.SqlConnectionTested.Set();
              sqlLocalDbPID = instanceProcess.Id;
              WaitProcessForExit(instanceProcess, state);

              // Reset wait timer
              watch = Stopwatch.StartNew();
            }
          }
        }
        else
        {
          WriteTrace("KeepAliveSqlServer error|state is null");
        }
      }
      catch (Exception ex)
      {
        WriteTrace($"KeepAliveSqlServer|connectionId: {state.ConnectionId}, exception: {ex.ToString()}");
      }
      finally
      {
        // The connection is forgotten on every exit path, so a later Stop for this id does
        // nothing.
        lock (((ICollection)openedConnections).SyncRoot)
        {
          if (openedConnections.ContainsKey(state.ConnectionId))
          {
            openedConnections.Remove(state.ConnectionId);
          }
        }

        instanceProcess?.Close();

        WriteTrace($"KeepAliveSqlServer end|connectionId: {state.ConnectionId}");
      }
    }

    private static void InitializeTraceSource()
    {
      traceSource = new TraceSource("Database",
        SourceLevels.Verbose);
      traceSource.Listeners.Clear();
      // Copies the global trace listeners so these messages go wherever Trace output goes.
      foreach (TraceListener listener in Trace.Listeners)
        traceSource.Listeners.Add(listener);
    }

    private static void WriteTrace(string message)
    {
      try
      {
        if (traceSource.Switch.ShouldTrace(TraceEventType.Verbose))
        {
          var entryAssembly = Assembly.GetEntryAssembly();
          traceSource.TraceEvent(TraceEventType.Verbose, 0,
            $"{DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fFFF")}: [{(entryAssembly != null ? Path.GetFileNameWithoutExtension(entryAssembly.Location) : string.Empty)}] {message}");
        }
      }
      catch
      {
        // Ignore all exceptions if called from Add-On or such
      }
    }
  }
}
