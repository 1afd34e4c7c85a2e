using System;
using System.Runtime.CompilerServices;

namespace EvneLio.Utilities
{
    public interface IStackTracer : IDisposable
    {
        /// <summary>Logs the value the traced method returns and hands it back.</summary>
        T ReturnValue<T>(T value);
    }

    /// <summary>
    /// Logs the calling method's entry with its arguments, its return value and its exit, each on a
    /// line of its own.
    /// </summary>
    public class StackTracer : IStackTracer
    {
        private readonly ILogger logger;
        private readonly string method;

        public StackTracer(ILogger logger, string parameters = null, [CallerMemberName] string method = null)
        {
            this.logger = logger;
            this.method = method;
            logger.LogMessage($"{method} enter" + (parameters == null ? string.Empty : $" ({parameters})"));
        }

        public T ReturnValue<T>(T value)
        {
            logger.LogMessage($"{method} returns: {value}");
            return value;
        }

        public void Dispose() => logger.LogMessage($"{method} exit");
    }

    /// <summary>
    /// Logs the calling method with its arguments and return value on one line when disposed.
    /// </summary>
    public class OneLineStackTracer : IStackTracer
    {
        private readonly ILogger logger;
        private readonly string call;
        private string returned = string.Empty;

        public OneLineStackTracer(ILogger logger, string parameters = null, [CallerMemberName] string method = null)
        {
            this.logger = logger;
            call = $"{method}({parameters})";
        }

        public T ReturnValue<T>(T value)
        {
            returned = $" returns: {value}";
            return value;
        }

        public void Dispose() => logger.LogMessage(call + returned);
    }
}
