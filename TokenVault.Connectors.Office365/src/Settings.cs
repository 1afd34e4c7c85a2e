/*
 * Builds the connector's settings form and its validation. The scope set choices come from the
 * configuration. The scope sets whose scopes contain {TenantName} are found once, so that whether
 * the tenant name is shown and required can depend on them. Each conditional rule is written
 * twice, as a JavaScript expression for the browser and a C# delegate for the server, and the two
 * must stay equivalent. Values are stored as strings: account types by their numeric enum value
 * and clouds by their lowercased key.
 */
namespace TokenVault.Connectors.Office365
{
	using System;
	using System.Linq;

	public sealed class Settings : PluginSettings
	{
		public TextField TenantName { get; }

		public ListField NationalCloud { get; }

		public MultiListField ScopeSets { get; }

		public ListField SupportedAccountTypes { get; }

		public EditableListField AvailableFor { get; }

		public Settings(Config config)
			: base(config)
		{
			// Keys of the scope sets that have at least one scope containing {TenantName}. When
			// none do, only the account type can make a tenant required.
			var scopeSetsWhichRequireTenantName = config.ScopeSets.Where(kvp => kvp.Value.Any(scope => scope.Contains("{TenantName}"))).Select(kvp => kvp.Key).ToArray();

			// Reads the stored multi-select value as a comma-separated string and matches names
			// case-insensitively; for example, "A,B" gives true if B needs a tenant. Null gives
			// false.
			bool IsOneOf(string selectedScopeSets) => selectedScopeSets != null
				&& selectedScopeSets.Split(',').Any(selectedScopeSetName => scopeSetsWhichRequireTenantName.Any(scopeSetName => string.Equals(scopeSetName, selectedScopeSetName, StringComparison.OrdinalIgnoreCase)));

			// The ID is the enum's number, e.g. "2" for AnyOrganizations, which OAuth2EndpointUrl
			// parses back. Labels come from the SupportedAccountTypes_<name> key and its _Desc
			// key.
			ListItem CreateListItem(SupportedAccountTypes accountType) => new(((int)accountType).ToString(), Glossary["SupportedAccountTypes_" + accountType], Glossary["SupportedAccountTypes_" + accountType + "_Desc"]);

			// The client ID must be present and must be a GUID.
			ClientID.ValidationRules = new[] { RuleFactory.IsRequired("ClientID", Glossary["Error_Required"]), RuleFactory.MustBeGuid("ClientID", Glossary["Error_ClientId_Invalid"]) };
			// The default is MyOrganization, because its value 0 is used as the index and it is
			// also the first item. The display order differs from the enum order.
			Fields.Add(SupportedAccountTypes = new ListField(nameof(SupportedAccountTypes))
			{
				SettingName = nameof(SupportedAccountTypes),
				DisplayName = Glossary[nameof(SupportedAccountTypes)],
				SelectedIndex = (int)TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization,
				Items = new[]
				{
					CreateListItem(TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization),
					CreateListItem(TokenVault.Connectors.Office365.SupportedAccountTypes.AnyOrganizations),
					CreateListItem(TokenVault.Connectors.Office365.SupportedAccountTypes.AnyOrganizationsAndPersonal),
					CreateListItem(TokenVault.Connectors.Office365.SupportedAccountTypes.Personal),
				}
			});
			// The regex accepts an empty value, so only the two conditional rules make the field
			// required. With no tenant-dependent scope sets, the JavaScript list is [] and .some
			// returns false. The name becomes the *.onmicrosoft.com tenant and the {TenantName}
			// substitution.
			Fields.Add(TenantName = new TextField(nameof(TenantName))
			{
				SettingName = nameof(TenantName),
				DisplayName = Glossary[nameof(TenantName)],
				InformationTooltip = Glossary[nameof(TenantName) + "_Info"],
				Placeholder = "",
				ValidationRules = new[]
				{
					RuleFactory.MustMatch(nameof(TenantName), "^[0-9a-zA-Z]*$", Glossary["Error_TenantName_Invalid"]),
					new FieldValidationRule
					{
						ErrorConditionJs = "!TenantName && [" + string.Join(',', scopeSetsWhichRequireTenantName.Select(x => "'" + x + "'")) + "].some(function(val) { return ScopeSets.indexOf(val) >= 0; })",
						ErrorConditionCSharp = e => string.IsNullOrEmpty(e.context[nameof(TenantName)]) && IsOneOf(e.context[nameof(ScopeSets)]),
						ErrorMessage = string.Format(Glossary["Error_TenantName_Is_Required_For_ScopeSets"], string.Join(',', scopeSetsWhichRequireTenantName.Select(x => Glossary["ScopeSet_" + x])))
					},
					new FieldValidationRule
					{
						ErrorConditionJs = FormattableString.Invariant($"!TenantName && SupportedAccountTypes === '{(int)TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization}'"),
						ErrorConditionCSharp = e => string.IsNullOrEmpty(e.context[nameof(TenantName)]) && e.context[nameof(SupportedAccountTypes)] == ((int)TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization).ToString(),
						ErrorMessage = string.Format(Glossary["Error_Required"])
					}
				},
				VisibleJs = $"SupportedAccountTypes === '{(int)TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization}' || [" + string.Join(',', scopeSetsWhichRequireTenantName.Select(x => "'" + x + "'")) + "].some(function(val) { return ScopeSets.indexOf(val) >= 0; })",
				VisibleCSharp = values => values["SupportedAccountTypes"] == ((int)TokenVault.Connectors.Office365.SupportedAccountTypes.MyOrganization).ToString() || IsOneOf(values["ScopeSets"])
			});
			// Item IDs are the lowercased AzureInstance keys, with the first entry as default; the
			// stored value goes to AzureInstance.GetBaseURL.
			Fields.Add(NationalCloud = new ListField(nameof(NationalCloud))
			{
				SettingName = nameof(NationalCloud),
				DisplayName = Glossary[nameof(NationalCloud)],
				SelectedIndex = 0,
				Items = AzureInstance.All.Select(kvp => new ListItem(kvp.Key.ToString().ToLower(), Glossary["NationalCloud_" + kvp.Key] + " - " + kvp.Value.BaseURL, null)).ToArray()
			});
			// Items mirror the config.ScopeSets keys, and at least one must be chosen because
			// GetTokenRequests builds its first request from the first one.
			Fields.Add(ScopeSets = new MultiListField(nameof(ScopeSets))
			{
				SettingName = nameof(ScopeSets),
				DisplayName = Glossary[nameof(ScopeSets)],
				Items = config.ScopeSets.Select(kvp => new ListItem(kvp.Key, Glossary["ScopeSet_" + kvp.Key], null)).ToArray(),
				ValidationRules = new[]
				{
					RuleFactory.IsRequired(nameof(ScopeSets), Glossary["Error_ScopeSets_Are_Required"])
				},
			});
			// An empty list is allowed; otherwise every entry must look like an email address with
			// domain labels of 1 to 63 characters.
			Fields.Add(AvailableFor = new EditableListField(nameof(AvailableFor))
			{
				SettingName = nameof(AvailableFor),
				DisplayName = Glossary[nameof(AvailableFor)],
				InformationTooltip = Glossary[nameof(AvailableFor) + "_Info"],
				ValidationRules = [
					RuleFactory.MustBeEmptyOrMatchAll(nameof(AvailableFor), @"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$", Glossary["Error_AvailableFor_Invalid"]),
				]
			});
		}
	}
}
