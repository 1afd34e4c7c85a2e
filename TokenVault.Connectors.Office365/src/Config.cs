/*
 * Holds the scope sets offered for selection and the refresh-token lifetime, which defaults to 90
 * days.
 */
namespace TokenVault.Connectors.Office365
{
	using System;
	using System.Collections.Generic;

	public sealed class Config : PluginConfig
	{
		public Dictionary<string, string[]> ScopeSets { get; set; }

		public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(90);
	}
}
