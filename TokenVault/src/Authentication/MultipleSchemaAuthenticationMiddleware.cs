using Microsoft.AspNetCore.Authentication;

namespace TokenVault.Authentication;

/// <summary>
/// UseAuthentication only tries the default scheme; when that leaves the user anonymous, this
/// tries the other configured schemes in order and takes the first user one of them knows.
/// </summary>
public class MultipleSchemaAuthenticationMiddleware
{
    private readonly RequestDelegate next;
    private readonly string[] schemes;

    public MultipleSchemaAuthenticationMiddleware(RequestDelegate next, AppSettings appSettings)
    {
        this.next = next;
        this.schemes = appSettings.AuthenticationProvider?.AuthenticationSchemes.ToArray() ?? [];
    }

    public async Task InvokeAsync(HttpContext context)
    {
        foreach (var scheme in schemes)
        {
            if (context.User.Identity?.IsAuthenticated == true)
                break;

            var result = await context.AuthenticateAsync(scheme);
            if (result.Succeeded)
                context.User = result.Principal;
        }

        await next(context);
    }
}
