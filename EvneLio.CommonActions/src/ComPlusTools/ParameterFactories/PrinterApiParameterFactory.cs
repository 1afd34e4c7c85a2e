/*
 * Builds the ComPlusServiceCreationInfo for the printer helper application, and exposes its
 * current name plus two deprecated ones as fixed strings. The creation info it returns uses
 * RegistrationHelper installation and runs as LocalSystem with an empty password.
 */
using Interop.COMAdmin;

namespace EvneLio.CommonActions.ComPlusTools.ParameterFactories
{
    internal class PrinterApiParameterFactory
    {
        public string ComPlusApplicationName
            => "Tungsten Printer API";

        public string DeprecatedComPlusApplicationName
            => "Galtarix Printer API";

        public string DeprecatedComPlusApplicationName2
            => "Normenex Printer API";

        /// <summary>
        /// Passing true for registerUnderInteractiveUser leaves ServiceName empty, so
        /// CreateCOMPlusService creates no NT service; false names the service after the
        /// application. The recreate argument is passed through and decides whether
        /// RegisterCOMPlusApp first deletes an application of the same name.
        /// </summary>
        public ComPlusServiceCreationInfo CreateComPlusServiceCreationInfo(string comPlusServiceAssemblyFullPath,
            string applicationRootDir, bool registerUnderInteractiveUser, bool recreate) =>
            new ComPlusServiceCreationInfo()
            {
                Name = ComPlusApplicationName,
                ComponentRegistrationType = ComponentRegistrationType.RegistrationHelper,
                FullPathToDLL = comPlusServiceAssemblyFullPath,
                ApplicationDirectory = applicationRootDir,
                ServiceName = registerUnderInteractiveUser ? string.Empty : ComPlusApplicationName,
                AccessChecksLevel = COMAdminAccessChecksLevelOptions.COMAdminAccessChecksApplicationComponentLevel,
                Activation = COMAdminActivationOptions.COMAdminActivationLocal,
                ApplicationAccessChecksEnabled = true,
                Authentication = COMAdminAuthenticationLevelOptions.COMAdminAuthenticationPrivacy,
                AuthenticationCapability = COMAdminAuthenticationCapabilitiesOptions.COMAdminAuthenticationCapabilitiesDynamicCloaking,
                CreatedBy = "aldeNex ShareScan",
                Description = "Helper service for running PrinterAPI under given user credentials.",
                Identity = "LocalSystem",
                Password = string.Empty,
                ImpersonationLevel = COMAdminImpersonationLevelOptions.COMAdminImpersonationIdentify,
                IsAllowedServiceToInteractWithDesktop = false,
                Recreate = recreate
            };
    }
}
