/*
 * Extension helpers for role and identity checks on a ClaimsPrincipal, typed reads from a posted
 * form, and camel-case JSON for field validation rules. GetInt32 builds on GetString, so a missing
 * form key becomes a null string that then fails integer parsing.
 */
using System;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Identity.Web;
using TokenVault.Connectors;


namespace TokenVault.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Created once and shared by every GetJson call, so PascalCase property names such as
        /// FieldName are written as fieldName.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public static bool IsAdmin(this ClaimsPrincipal user)
        {
            return user.IsInRole("Admin");
        }

        public static bool IsMaintainer(this ClaimsPrincipal user)
        {
            return user.IsInRole("Maintainer");
        }

        public static bool HasOnPremIdentity(this ClaimsPrincipal user)
        {
            // Both claims must be present; a principal with only the domain claim or only
            // samAccountName does not pass this check.
            return user.FindFirstValue("domain") != null && user.FindFirstValue("samAccountName") != null;
        }

        public static bool HasAzureIdentity(this ClaimsPrincipal user)
        {
            // Microsoft.Identity.Web reads the tenant ID claim here; a principal without that
            // claim gets null, so the result is false.
            return user.GetTenantId() != null;
        }

        public static int GetInt32(this IFormCollection form, string key)
        {
            // A missing key or text such as "12a" fails TryParse and raises an ArgumentException
            // naming the key, instead of quietly returning 0.
            if (!Int32.TryParse(form.GetString(key), out int result))
            {
                throw new ArgumentException($"The '{key}' parameter must be an integer value.");
            }

            return result;
        }

        public static string GetString(this IFormCollection form, string key)
        {
            // The TryGetValue result is ignored: a missing key leaves an empty StringValues, which
            // converts to null, and several values under one key convert to a comma-joined string.
            form.TryGetValue(key, out var result);
            return result;
        }

        public static string GetJson(this FieldValidationRule[] rules)
        {
            // A null array gives a null string, not the JSON text "null".
            if (rules == null)
                return default;


            return JsonSerializer.Serialize(rules, jsonSerializerOptions);
        }

    }

}
