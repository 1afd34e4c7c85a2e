using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using TokenVault.Connectors;
using TokenVault.Resources;

namespace TokenVault
{
    /// <summary>
    /// Handles the database related concurrency exceptions. Sends a soft exception to the connector UI so the admin can handle the situation.
    /// </summary>
    public class DbUpdateConcurrencyExceptionHandlerMiddleware
    {
        private readonly RequestDelegate next;

        /// <summary>
        /// Initializes a new instance of the <see cref="DbUpdateConcurrencyExceptionHandlerMiddleware"/> class.
        /// </summary>
        /// <param name="next">Next request delegate to call after the request was processed.</param>
        public DbUpdateConcurrencyExceptionHandlerMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        /// <summary>
        /// Handles the request.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <returns>A task.</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Only DbUpdateConcurrencyException is handled; every other exception passes up
                // the pipeline unchanged.
                await next.Invoke(context);
            }
            catch (DbUpdateConcurrencyException)
            {
                // The warning lets the admin reload, with the current request path as the reload
                // target and the #DynamicContent element as where to load it.
                var validationResult = new TokenVault.Connectors.ValidationResult
                {
                    WarningTitle = GlobalResources.Conflict,
                    WarningMessage = string.Format(GlobalResources.Error_SettingsHaveBeenChangedBySomeoneElse, GlobalResources.Reload),
                    WarningPrimaryButtonCaption = GlobalResources.Reload,
                    WarningRedirectTargetSelector = @"#DynamicContent",
                    WarningRedirectURL = context.Request.Path
                };

                // Clear drops headers and buffered body written before the exception; it throws if
                // the response has already started.
                context.Response.Clear();
                // 422 marks this as a validation-style conflict that the connector UI shows as a
                // warning, not a server failure.
                context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                await context.Response.WriteAsJsonAsync(validationResult);
            }
        }
    }

    /// <summary>
    /// Extension methods for IApplicationBuilder to use the error logging middleware.
    /// </summary>
    public static class ErrorLoggingMiddlewareExtensions
    {
        /// <summary>
        /// Adds the error logging middleware to the application builder.
        /// </summary>
        /// <param name="builder">The application builder. </param>
        /// <returns>The new application builder.</returns>
        public static IApplicationBuilder UseTokenVaultErrorLogging(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ErrorLoggingMiddleware>();
        }
    }
}
