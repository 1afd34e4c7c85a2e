using System.Threading;

namespace ShareScan.Core.SqlLocalDbTools
{
  /// <summary>
  /// Container object for properties that are used for managing connection state.
  /// </summary>
  internal class ConnectionState
  {
    /// <summary>
    /// Set when connection to LocalDb is closed.
    /// </summary>
    internal AutoResetEvent WaitForExit { get; set; }

    /// <summary>
    /// Set when connection to LocalDb is to be closed (DB library asked it).
    /// </summary>
    internal ManualResetEvent WaitForStop { get; set; }

    /// <summary>
    /// Set when connection to LocalDb is tested.
    /// </summary>
    internal AutoResetEvent SqlConnectionTested { get; set; }

    /// <summary>
    /// Unique Id for each Start() call
    /// </summary>
    internal long ConnectionId { get; set; }

    internal ConnectionState()
    {
      // All three events start unsignaled; WaitForStop is manual-reset so every waiter sees a stop
      // request until it is reset.
      WaitForExit = new AutoResetEvent(false);
      WaitForStop = new ManualResetEvent(false);
      SqlConnectionTested = new AutoResetEvent(false);
    }

    public override string ToString()
    {
      // WaitOne(0) on an AutoResetEvent consumes a pending signal, so a signal seen on
      // WaitForExit or SqlConnectionTested is set again for the waiters.
      bool isExited = WaitForExit.WaitOne(0) && WaitForExit.Set();
      bool isStopped = WaitForStop.WaitOne(0);
      bool isTested = SqlConnectionTested.WaitOne(0) && SqlConnectionTested.Set();

      return string.Format("Id:{0}, IsExited:{1}, IsStopped:{2}, isTested:{3}", ConnectionId, isExited, isStopped, isTested);
    }
  }
}
