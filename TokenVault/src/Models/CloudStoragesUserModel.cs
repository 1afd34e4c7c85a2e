/*
 * Per-user page data: authenticator and passcode options, blocked and unblock state, and the
 * authorization providers with their status icons. The provider array starts empty, so a view can
 * loop over it without a null check when no list was assigned.
 */
using System;
using System.Linq;

namespace TokenVault.Models
{
    public class CloudStoragesUserModel
    {
        public bool UseAuthenticatorApp { get; init; }

        // Explicitly not using 'private get;' since doing so would prevent deserialization from JSON 
        public bool AllowAuthenticatorApp { get; internal init; }

        public bool AllowTokenVaultPasscodes { get; init; }

        public bool AllowUnblock { get; init; }

        public bool IsBlocked { get; init; }

        public bool OneTimePasscodeEnabled { get; init; }

        public bool OneTimePasscodeConfigured {get; init;}

        public PluginInstanceUserModel[] AuthProviders { get; init; } = Array.Empty<PluginInstanceUserModel>();
    }

    public class PluginInstanceUserModel
    {
        public bool IsAuthorized { get; init; }

        /// <summary>
        /// Unlike the init-only members, the three status icon properties have setters, so they can
        /// be filled in after an entry is created.
        /// </summary>
        public string StatusIconClass { get; set; }

        public string StatusIconName { get; set; }

        public string StatusIconTooltip { get; set; }

        public string AccountName { get; init; }

        public string DisplayName { get; init; }

        public string PluginName { get; init; }

        public int PluginID { get; init; }

        public string RevokeUri { get; init; }
    }
}
