using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace TokenVault.Helpers
{
    public static class ControllerExtensions
    {
        /// <summary>
        /// Executes HTTP GET request on a given controller. A typical use case is the redirection to sub-page within the same view.
        /// </summary>
        /// <param name="sourceController">A controller context that acts as an destination context.</param>
        /// <param name="controller">Controller that shall execute the method.</param>
        /// <param name="action">Method name that shall be executed.</param>
        /// <returns></returns>
        public static IActionResult TransferTo(this Controller sourceController, string controller, string action)
        {
            // We must create a controller instance manually since otherwise there will be no
            // context, HttpContext etc. set at all, resulting in exceptions thrown.
            // This behavior is different from HttpContext.RequestServices.
            var httpContext = sourceController.HttpContext;

            // Type name is built by convention, e.g. "Admin" resolves to
            // TokenVault.Controllers.AdminController in the TokenVault assembly.
            var controllerType = Type.GetType($"TokenVault.Controllers.{controller}Controller, TokenVault") ?? throw new InvalidOperationException($"Controller class '{controller}' is not found!");
            // Throws if the controller is not registered in DI, so each controller must be
            // registered as a service.
            var destinationController = (Controller)httpContext.RequestServices.GetRequiredService(controllerType);

            // Shares the source context, so the route value changes below also change the source's
            // RouteData.
            destinationController.ControllerContext = sourceController.ControllerContext;

            // Manually overwrite the controller name to satisfy the "~/Views/<Controller>/<Action.cshtml>" search pattern.

            destinationController.RouteData.Values["controller"] = controller;
            destinationController.RouteData.Values["action"] = action;

            // Only public parameterless HttpGet actions work: the first match by name is invoked
            // with no arguments, and overloads are not told apart.
            var method = controllerType.GetMethods()
                .FirstOrDefault(mi => mi.Name == action && mi.GetCustomAttribute<HttpGetAttribute>() != null) ?? throw new InvalidOperationException($"Controller class '{controller}' does not contain method '{action}' decorated with {nameof(HttpGetAttribute)}.");
            // A result that is not an IActionResult becomes null.
            var returnValue = method.Invoke(destinationController, null) as IActionResult;

            // If the current request is a second layer (i.e. results from form, etc.), convert PartialViewResult
            // to a new ViewResults. This avoids an exception getting thrown from MVC Core.
            if (returnValue is PartialViewResult partialResult)
            {
                returnValue = new ViewResult
                {
                    ContentType = partialResult.ContentType,
                    StatusCode = partialResult.StatusCode,
                    TempData = partialResult.TempData,
                    ViewData = partialResult.ViewData,
                    ViewEngine = partialResult.ViewEngine,
                    ViewName = partialResult.ViewName
                };

                // This will be evaluated in the LayoutPage.cshtml to decide whether or not to
                // include the header and footer:
                httpContext.Items["FullPage"] = true;
            }

            // Null when the action returned no IActionResult.
            return returnValue;
        }
    }
}
