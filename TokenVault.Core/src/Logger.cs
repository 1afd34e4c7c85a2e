/*
 * Appends timestamped lines to one log file per day under the application folder through the
 * shared Logger.Instance, dropping messages above LogLevel. FunctionLogger logs one function's
 * entry when created and its exit when disposed, so it belongs in a using block. FileLogger and
 * the WriteLine extension send ILogger calls into the same Write. A single lock serializes every
 * write and the day-change cleanup, and file errors are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace TokenVault.Core
{
  /// <summary>
  /// Writes the log files, one a day, "Logs/TokenVault_yyyyMMdd.log" under the install folder,
  /// and drops those older than PreserveLogFilesInDays when it starts a day's file.
  /// </summary>
  public class Logger
  {
    private readonly object writeLock = new object();
    private string? currentFile;

    public static Logger Instance { get; } = new Logger();

    public TraceLevel LogLevel { get; set; } = TraceLevel.Info;

    public int PreserveLogFilesInDays { get; set; } = 30;

    private readonly string LogFolder = Path.Combine(AppContext.BaseDirectory, "Logs");

    /// <summary>
    /// The compiler fills in the caller attributes, so a call from method Run in Worker.cs labels
    /// its messages "Worker.Run".
    /// </summary>
    public static FunctionLogger CreateFunctionLogger(string? args = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
    {
      return new FunctionLogger(Instance, $"{Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName}", args, callerLineNumber);
    }

    public void Write(TraceLevel level, string message)
    {
      // TraceLevel counts up from Off (0) through Error, Warning and Info to Verbose (4). With
      // LogLevel Info, a Verbose message is dropped and an Error is kept.
      if (level == TraceLevel.Off || level > LogLevel)
        return;

      var now = DateTime.Now;
      // The date in the name is local time, so the file changes at local midnight.
      var file = Path.Combine(LogFolder, $"TokenVault_{now:yyyyMMdd}.log");
      lock (writeLock)
      {
        try
        {
          // The first write of the process, and the first after the date changes, creates the
          // folder and prunes old files. currentFile is set only after that succeeds, so a failed
          // attempt is retried on the next write.
          if (file != currentFile)
          {
            Directory.CreateDirectory(LogFolder);
            DeleteOldFiles(now);
            currentFile = file;
          }
          File.AppendAllText(file, $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {level}: {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
          // Logging never stops the work it logs.
        }
        catch (UnauthorizedAccessException)
        {
        }
      }
    }

    private void DeleteOldFiles(DateTime now)
    {
      foreach (var oldFile in Directory.GetFiles(LogFolder, "TokenVault_*.log"))
      {
        // Age goes by last write time. With 30 days, a file last written 31 days ago is deleted
        // and one written 29 days ago stays.
        if (File.GetLastWriteTime(oldFile) < now.AddDays(-PreserveLogFilesInDays))
          File.Delete(oldFile);
      }
    }
  }

  /// <summary>
  /// Logs a function's entry and, when disposed, its exit with ReturnValue (Verbose); messages in
  /// between name the function.
  /// </summary>
  public sealed class FunctionLogger : IDisposable
  {
    private readonly Logger logger;
    private readonly string function;

    internal FunctionLogger(Logger logger, string function, string? args, int line)
    {
      this.logger = logger;
      this.function = function;
      logger.Write(TraceLevel.Verbose, $"{function} (line {line}) entered{(args == null ? "" : ": " + args)}");
    }

    public string? ReturnValue { get; set; }

    public void Verbose(string message) => logger.Write(TraceLevel.Verbose, $"{function}: {message}");

    public void Info(string message) => logger.Write(TraceLevel.Info, $"{function}: {message}");

    public void Warning(string message) => logger.Write(TraceLevel.Warning, $"{function}: {message}");

    public void Warning(string message, Exception exception) => logger.Write(TraceLevel.Warning, $"{function}: {message}{Environment.NewLine}{exception}");

    public void Error(string message) => logger.Write(TraceLevel.Error, $"{function}: {message}");

    /// <summary>
    /// ReturnValue must be set before disposal to appear in the exit line.
    /// </summary>
    public void Dispose() => logger.Write(TraceLevel.Verbose, $"{function} left{(ReturnValue == null ? "" : ": " + ReturnValue)}");
  }

  /// <summary>
  /// The TokenVault.Core.ILogger over the log files.
  /// </summary>
  public sealed class FileLogger : ILogger
  {
    public void Log(TraceLevel logLevel, string message) => Logger.Instance.Write(logLevel, message);

    /// <summary>
    /// Nothing to release; the files belong to the shared Logger.Instance.
    /// </summary>
    public void Dispose()
    {
    }
  }

  public static class ILoggerExtensions
  {
    /// <summary>
    /// Traffic and other details: logged at Verbose.
    /// </summary>
    public static void WriteLine(this ILogger logger, string message) => logger.Log(TraceLevel.Verbose, message);
  }
}
