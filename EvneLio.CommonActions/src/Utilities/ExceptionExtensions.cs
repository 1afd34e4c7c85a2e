using System;
using System.Text;

namespace EvneLio.Utilities
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message followed by those of all inner exceptions, and the stack trace when asked.
        /// </summary>
        public static string GetFullErrorMessage(this Exception ex, bool includeStackTrace = false)
        {
            var message = new StringBuilder($"{ex.GetType().Name}: {ex.Message}");
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message.Append($" ---> {inner.GetType().Name}: {inner.Message}");
            if (includeStackTrace)
                message.AppendLine().Append(ex.StackTrace);
            return message.ToString();
        }
    }
}
