/*
 * Culture helpers: reading the UI culture name of the current request, and translating a string by
 * using it as a key into GlobalResources, falling back to the text itself.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using TokenVault.Resources;

namespace TokenVault.Helpers
{
    public static class LocalizationHelper
    {
        public static string GetUICultureName(this HttpContext context)
        {
            // The ! assumes request localization has set the culture feature for this request.
            return context.Features.Get<IRequestCultureFeature>()!.RequestCulture.UICulture.Name;
        }

        [return: NotNullIfNotNull("text")]
        public static string Localize(this string text)
        {
            // Null, empty or whitespace text is returned unchanged, which keeps the
            // NotNullIfNotNull contract.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            return GlobalResources.ResourceManager.GetString(text, GlobalResources.Culture) ?? text;
        }
    }
}
