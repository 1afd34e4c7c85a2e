/*
 * Account audiences whose numeric values are stored as settings IDs, so member order matters.
 */
namespace TokenVault.Connectors.Office365
{
	internal enum SupportedAccountTypes
	{
		MyOrganization,
		AnyOrganizationsAndPersonal,
		AnyOrganizations,
		Personal
	}
}
