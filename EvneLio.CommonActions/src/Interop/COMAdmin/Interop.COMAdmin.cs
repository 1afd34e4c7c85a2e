/*
 * Declares the COM+ admin option enums as embedded interop types. Each TypeIdentifierAttribute
 * pairs a shared scope GUID with the full type name, so the runtime treats these definitions as
 * equivalent to identically identified types elsewhere. The numeric values are what the catalog
 * receives, so renumbering them changes the stored settings.
 */
namespace Interop.COMAdmin
{
    using System.Runtime.InteropServices;
    using System.Security;
    
    
    [TypeIdentifierAttribute("F618C513-DFB8-11D1-A2CF-00805FC79235", "Interop.COMAdmin.COMAdminAccessChecksLevelOptions")]
    public enum COMAdminAccessChecksLevelOptions
    {
        
        COMAdminAccessChecksApplicationLevel = 0,
        
        COMAdminAccessChecksApplicationComponentLevel = 1,
    }
    
    [TypeIdentifierAttribute("F618C513-DFB8-11D1-A2CF-00805FC79235", "Interop.COMAdmin.COMAdminActivationOptions")]
    public enum COMAdminActivationOptions
    {
        
        COMAdminActivationInproc = 0,
        
        COMAdminActivationLocal = 1,
    }
    
    /// <summary>
    /// The values are separate bits (2, 32 and 64) rather than a sequence;
    /// PrinterApiParameterFactory uses DynamicCloaking alone.
    /// </summary>
    [TypeIdentifierAttribute("F618C513-DFB8-11D1-A2CF-00805FC79235", "Interop.COMAdmin.COMAdminAuthenticationCapabilitiesOptions")]
    public enum COMAdminAuthenticationCapabilitiesOptions
    {
        
        COMAdminAuthenticationCapabilitiesNone = 0,
        
        COMAdminAuthenticationCapabilitiesSecureReference = 2,
        
        COMAdminAuthenticationCapabilitiesStaticCloaking = 32,
        
        COMAdminAuthenticationCapabilitiesDynamicCloaking = 64,
    }
    
    /// <summary>
    /// The levels rise in protection from None (1) to Privacy (6), which PrinterApiParameterFactory
    /// chooses.
    /// </summary>
    [TypeIdentifierAttribute("F618C513-DFB8-11D1-A2CF-00805FC79235", "Interop.COMAdmin.COMAdminAuthenticationLevelOptions")]
    public enum COMAdminAuthenticationLevelOptions
    {
        
        COMAdminAuthenticationDefault = 0,
        
        COMAdminAuthenticationNone = 1,
        
        COMAdminAuthenticationConnect = 2,
        
        COMAdminAuthenticationCall = 3,
        
        COMAdminAuthenticationPacket = 4,
        
        COMAdminAuthenticationIntegrity = 5,
        
        COMAdminAuthenticationPrivacy = 6,
    }
    
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named member.
    /// </summary>
    [TypeIdentifierAttribute("F618C513-DFB8-11D1-A2CF-00805FC79235", "Interop.COMAdmin.COMAdminImpersonationLevelOptions")]
    public enum COMAdminImpersonationLevelOptions
    {
        
        COMAdminImpersonationAnonymous = 1,
        
        COMAdminImpersonationIdentify = 2,
        
        COMAdminImpersonationImpersonate = 3,
        
        COMAdminImpersonationDelegate = 4,
    }
}
