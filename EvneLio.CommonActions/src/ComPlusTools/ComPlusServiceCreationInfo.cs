/*
 * Carries the settings for one COM+ application from a parameter factory into
 * ComPlusAdministrator.RegisterCOMPlusApp, which validates ApplicationDirectory and FullPathToDLL
 * and overwrites ID from the DLL.
 */
using Interop.COMAdmin;

namespace EvneLio.CommonActions.ComPlusTools
{
    /// <summary>
    /// Selects how CreateCOMPlusService installs components: ComInterface goes through the COM+
    /// catalog, RegistrationHelper through Enterprise Services registration, and other values
    /// throw.
    /// </summary>
    internal enum ComponentRegistrationType
    {
        ComInterface, RegistrationHelper
    }
    internal class ComPlusServiceCreationInfo
    {
        public COMAdminAccessChecksLevelOptions AccessChecksLevel { get; set; }
        public COMAdminActivationOptions Activation { get; set; }
        public bool ApplicationAccessChecksEnabled { get; set; }
        public string ApplicationDirectory { get; set; }
        public COMAdminAuthenticationLevelOptions Authentication { get; set; }
        public COMAdminAuthenticationCapabilitiesOptions AuthenticationCapability { get; set; }
        public ComponentRegistrationType ComponentRegistrationType { get; set; }
        public string CreatedBy { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string FullPathToDLL { get; set; }
        public string Identity { get; set; }
        public COMAdminImpersonationLevelOptions ImpersonationLevel { get; set; }
        public bool IsAllowedServiceToInteractWithDesktop { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public bool QueueListenerEnabled { get; set; }
        public bool QueuingEnabled { get; set; }
        /// <summary>
        /// When true, an application of the same Name is deleted before registration.
        /// </summary>
        public bool Recreate { get; set; }
        public bool RunForever { get; set; }
        /// <summary>
        /// A null or empty value means no NT service is created.
        /// </summary>
        public string ServiceName { get; set; }
    }
}
