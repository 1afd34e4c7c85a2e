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
/// Registered by Startup; nothing asks it yet.
/// </summary>
public class RateLimitingChecker
{
}
