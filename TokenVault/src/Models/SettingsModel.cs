/*
 * Generic settings form model: title, grouped fields, and submit, cancel and secondary button
 * actions, built on SettingsModelBase, whose flags for database validity, a restart button and
 * three warnings are shared with the other settings models.
 */
using Microsoft.AspNetCore.Mvc;
using TokenVault.Connectors;
using TokenVault.Resources;

namespace TokenVault.Models
{
    public class SettingsModel: SettingsModelBase
    {
        /// <summary>
        /// "???" is what appears when no title is given; the submit text has the same default.
        /// </summary>
        public string Title { get; init; } = "???";

        public SettingFieldGroup[] FieldGroups { get; init; }

        public string SubmitButtonAction { get; init; }
        public string SubmitButtonText { get; init; } = "???";
        /// <summary>
        /// Nullable, so an unset value can be told apart from an explicit true or false.
        /// </summary>
        public bool? SubmitButtonEnabled { get; set; }
        // Required for hooking a progress bar on the pressed button
        public string ProgressBarMessage { get; init; } = GlobalResources.SavingSettings;


        public string CancelButtonAction { get; init; }

        public string SecondaryButtonAction { get; init; }
        public string SecondaryButtonText { get; init; }

        /// <summary>
        /// Defaults to the #DynamicContent id selector unless a page sets another.
        /// </summary>
        public string TargetSelector { get; set; } = "#DynamicContent";

        public string MessageBoxTitle { get; set; }

        public string MessageBoxText { get; set; }
    }

    public class SettingsModelBase
    {
        /// <summary>
        /// Settable flags, so they can be filled in after a derived model has been built with its
        /// init-only members.
        /// </summary>
        public bool IsDatabaseConnectionValid { get; set; }

        public string RestartServiceButtonDescription { get; set; }

        public bool ShowRestartServiceButton { get; set; }

        public bool WarningForAuthenticationSettings { get; set; }

        public bool WarningForDatabaseSettings { get; set; }

        public bool WarningForServerSettings { get; set; }
    }
}
