/*
 * Declares a disposable logger that records a message at a given trace level.
 */
using System;
using System.Diagnostics;

namespace TokenVault.Core
{
  public interface ILogger : IDisposable
  {
    void Log(TraceLevel logLevel, String message);
  }
}
