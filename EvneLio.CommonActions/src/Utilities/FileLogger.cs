/*
 * Appends log lines to a file under a lock shared by every instance. The info, warning and error
 * calls all go through LogMessage, with no level mark added.
 */
using System;
using System.IO;
using System.Linq;

namespace EvneLio.Utilities
{
    /// <summary>
    /// Appends each message, with its time, as one line to the log file.
    /// </summary>
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Static, so loggers writing to the same path in one process never interleave their
        /// writes.
        /// </summary>
        private static readonly object fileLock = new object();
        private readonly string logFilePath;

        public FileLogger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public virtual void LogMessage(string format, params object[] args)
        {
            string content = (args != null && args.Any()) ? string.Format(format, args) : format;
            lock (fileLock)
            {
                // Each message opens, appends to and closes the file.
                File.AppendAllText(logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + content + Environment.NewLine);
            }
        }

        public void LogInfo(string message) => LogMessage(message);

        public void LogWarning(string message) => LogMessage(message);

        public void LogError(string message) => LogMessage(message);
    }
}
