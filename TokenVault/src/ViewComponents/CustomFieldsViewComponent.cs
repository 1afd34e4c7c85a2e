/*
 * Renders the default view for the given setting field groups, wrapped in a CustomFieldsModel, and
 * completes synchronously.
 */
using Microsoft.AspNetCore.Mvc;
using TokenVault.Connectors;
using TokenVault.Models;

namespace TokenVault.ViewComponents;

public class CustomFieldsViewComponent : ViewComponent
{
    public Task<IViewComponentResult> InvokeAsync(SettingFieldGroup[] groups)
    {
        return Task.FromResult((IViewComponentResult)View(new CustomFieldsModel { Groups = groups }));
    }
}
