namespace EvneLio.Utilities
{
    /// <summary>
    /// Log of the custom actions. Without arguments the format string is written as is, so braces in
    /// it need no escaping.
    /// </summary>
    public interface ILogger
    {
        void LogMessage(string format, params object[] args);

        void LogInfo(string message);

        void LogWarning(string message);

        void LogError(string message);
    }
}
