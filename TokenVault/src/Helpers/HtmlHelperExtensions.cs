/*
 * Razor helpers: one tells whether the current route's controller is "admin", the other turns
 * pending message-box data from TempData into a raw showModalDialog JavaScript call with a
 * localized Close label.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using TokenVault.Resources;

namespace TokenVault.Helpers
{
    public static class HtmlHelperExtensions
    {
        public static bool IsAdministratorMode(this IHtmlHelper html)
        {
            // The comparison ignores case, so "Admin" and "ADMIN" also count as administrator
            // mode.
            return string.Equals(html.ViewContext.RouteData.Values["controller"].ToString(), "admin", System.StringComparison.OrdinalIgnoreCase);
        }

        public static IHtmlContent ShowModalDialogIfNeeded(this IHtmlHelper html)
        {
            // When this returns null, no dialog script is produced.
            TempMessageBoxData modalData = html.TempData.GetMessageBoxData();

            if (modalData != null)
            {
                static string Escape(string text)
                {
                    // Encoded so the text (quotes, backslashes and line breaks too) fits inside
                    // the single-quoted JavaScript string literals below.
                    return System.Web.HttpUtility.JavaScriptStringEncode(text);
                }

                // Written with Raw so the quotes of the JavaScript call are not HTML-encoded; a
                // message like It's done becomes It\'s done inside the literal.
                return html.Raw($"showModalDialog('{Escape(modalData.Message)}', '{Escape(modalData.Description)}', '{GlobalResources.Close}')");
            }
            else
            {
                // Razor writes nothing for a null IHtmlContent, so the page has no dialog call.
                return null;
            }
        }
    }
}
