/*
 * Copies logging settings from the AppSettings configuration section onto a Logger; if that
 * section is absent or binds to null, the logger keeps its current level and retention days.
 */
using Microsoft.Extensions.Configuration;

namespace TokenVault.Core
{
    public static class LoggerExtensions
    {
        public static void ApplyConfiguration(this Logger logger, IConfiguration configuration)
        {
            var options = configuration.GetSection("AppSettings").Get<GeneralOptions>();

            if (options != null)
            {
                logger.LogLevel = options.LoggingTraceLevel;
                logger.PreserveLogFilesInDays = options.PreserveLogFilesInDays;
            }
        }
    }
}
