/*
 * Moves posted form values into setting fields and checks them against their validation rules.
 * GetField reads four keys named from the field's ID and fills the field in place; CopyInto does
 * this for each field. Validate builds an ID-to-value map, skips fields whose visibility check
 * fails, and records at most one error per field.
 */
using Microsoft.AspNetCore.Http;
using TokenVault.Connectors;
using TokenVault.Helpers;

namespace TokenVault.ViewComponents;

public static class FormCollectionExtensions
{
    public static FieldType GetField<FieldType>(this IFormCollection form, FieldType field)
        where FieldType : SettingField
    {
        // For an ID Port, the keys are Settings.Port, Port.DbID, Port.DbTimestamp and
        // Port.DbValue; a missing key or a non-integer DbID throws.
        if (!form.TryGetValue("Settings." + field.ID, out var value)
            || !form.TryGetValue(field.ID + ".DbID", out var dbIDValue)
            || !form.TryGetValue(field.ID + ".DbTimestamp", out var dbTimestampValue)
            || !form.TryGetValue(field.ID + ".DbValue", out var dbValueValue)
            || !int.TryParse(dbIDValue, out int dbID))
        {
            throw new InvalidOperationException("Form does not contain required field: " + field.ID);
        }

        field.Value = value!;
        field.DbID = dbID;
        // An empty value list gives null; otherwise the text is Base64-decoded, and non-Base64
        // text throws FormatException.
        field.DbTimestamp = dbTimestampValue.Count > 0 ? Convert.FromBase64String(dbTimestampValue!) : null;
        field.DbValue = dbValueValue!;

        return field;
    }

    public static void CopyInto(this IFormCollection form, IEnumerable<SettingField> fields)
    {
        foreach (var field in fields)
            form.GetField(field);
    }

    public static bool Validate(this IEnumerable<SettingField> fields, IServiceProvider services, out ValidationResult validationResult)
    {
        // Duplicate field IDs make ToDictionary throw ArgumentException.
        var settings = fields.ToDictionary(f => f.ID, f => f.Value);
        var validationContext = (services, settings);

        validationResult = new ValidationResult();

        foreach (var field in fields.Where(f => f.ValidationRules != null))
        {
            if (field.VisibleCSharp != null && !field.VisibleCSharp(settings))
                continue;

            foreach (var rule in field.ValidationRules!)
            {
                // Reset before each rule, so a message one rule's condition leaves here is not
                // reused for the next rule; it is used only when the rule has no message of its
                // own.
                settings["$(ErrorMessage)"] = "";
                if (rule.ErrorConditionCSharp?.Invoke(validationContext) == true)
                {
                    validationResult.Errors.Add(new ValidationError
                    {
                        FieldID = field.ID,
                        ErrorMessage = (!string.IsNullOrWhiteSpace(rule.ErrorMessage) ? rule.ErrorMessage : settings["$(ErrorMessage)"]).Localize()
                    });
                    break;
                }
            }
        }

        return validationResult.Passed;
    }
}
