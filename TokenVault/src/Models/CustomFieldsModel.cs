/*
 * Carries the grouped setting fields for rendering a custom fields form.
 */
using TokenVault.Connectors;

namespace TokenVault.Models
{
    public class CustomFieldsModel
    {
        public SettingFieldGroup[] Groups { get; init; }
    }
}
