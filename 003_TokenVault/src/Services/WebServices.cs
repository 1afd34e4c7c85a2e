using System.Threading.RateLimiting;
using Microsoft.Extensions.Options;

namespace TokenVault;

/// <summary>
/// Notifications shown to the signed-in user as toasts.
/// </summary>
public interface IToastNotificationService
{
}

public class ToastNotificationService : IToastNotificationService
{
}

/// <summary>
/// Access to the service's configuration.
/// </summary>
public interface IConfigWrapper
{
}

public class ConfigWrapper : IConfigWrapper
{
}

/// <summary>
/// The "RateLimiting" section: how many requests one caller may make per window.
/// </summary>
public class RateLimitingOptions
{
    public int PermitLimit { get; set; } = 100;

    public int WindowSeconds { get; set; } = 60;
}

/// <summary>
/// Counts requests per caller key (for example a user or client address) in fixed windows.
/// </summary>
public class RateLimitingChecker
{
    private readonly PartitionedRateLimiter<string> limiter;

    public RateLimitingChecker(IOptions<RateLimitingOptions> options)
    {
        var value = options.Value;
        limiter = PartitionedRateLimiter.Create<string, string>(key => RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = value.PermitLimit,
            Window = TimeSpan.FromSeconds(value.WindowSeconds),
        }));
    }

    /// <summary>
    /// False once the caller used up its permits in the current window.
    /// </summary>
    public bool IsAllowed(string key)
    {
        using var lease = limiter.AttemptAcquire(key);
        return lease.IsAcquired;
    }
}
