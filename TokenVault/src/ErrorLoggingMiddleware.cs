using TokenVault.Core;

namespace TokenVault;

/// <summary>
/// Writes any exception that escapes the pipeline to the log, then lets it continue up.
/// </summary>
public class ErrorLoggingMiddleware
{
    private readonly RequestDelegate next;

    public ErrorLoggingMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (Exception ex)
        {
            using var log = Logger.CreateFunctionLogger($"{context.Request.Method} {context.Request.Path}");
            log.Error(ex.ToString());
            throw;
        }
    }
}

/// <summary>
/// In maintenance mode only maintainers get through; everyone else gets 503, which tells a
/// traffic switch to send requests elsewhere.
/// </summary>
public class MaintenanceModeMiddleware
{
    private readonly RequestDelegate next;

    public MaintenanceModeMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (Helpers.Extensions.IsMaintainer(context.User))
        {
            await next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.Headers.RetryAfter = "60";
        await context.Response.WriteAsync("Token Vault is in maintenance mode.");
    }
}
