/*
 * Registers and shuts down COM+ applications through the COM+ admin catalog, logging each stage
 * through the injected logger. RegisterCOMPlusApp checks the directory and DLL paths and can first
 * delete an application by name. It then reads the application ID from the assembly's
 * ApplicationIDAttribute and hands the filled creation info to CreateCOMPlusService. That method
 * does nothing when an application with that ID is already in the catalog. Otherwise it adds the
 * application, saves the catalog, can wrap the application in an NT service, and then installs the
 * components by one of two routes. ShutdownCOMPlusApp stands apart and looks the application up by
 * name.
 */
using System;
using System.EnterpriseServices;
using System.Reflection;
using Interop.COMAdmin;
using EvneLio.Utilities;

namespace EvneLio.CommonActions.ComPlusTools
{
    /// <summary>
    /// This implementatin is based on this documentation:
    /// [1] https://msdn.microsoft.com/en-us/library/windows/desktop/ms682108(v=vs.85).aspx
    /// [2] https://msdn.microsoft.com/en-us/library/windows/desktop/ms686107(v=vs.85).aspx
    /// </summary>
    internal partial class ComPlusAdministrator
    {
        private readonly ILogger logger;

        public ComPlusAdministrator(ILogger logger) => this.logger = logger;

        /// <summary>
        /// Loads the assembly at the given path and returns its ApplicationIDAttribute GUID wrapped
        /// in braces, or null when the assembly has no such attribute. The attribute is read from
        /// the assembly itself, without inheritance. Guid.ToString() yields lowercase hex, so a
        /// GUID of all twos becomes "{22222222-2222-2222-2222-222222222222}", and
        /// CreateCOMPlusService compares this form against catalog keys ignoring case.
        /// </summary>
        private string GetCOMApplicationIDAttributeValue(string assemblyFullPath)
        {
            string retVal = null;
            object[] attributes = Assembly.LoadFrom(assemblyFullPath).GetCustomAttributes(typeof(ApplicationIDAttribute), false);
            if(attributes.Length > 0)
                retVal = "{" + (attributes[0] as ApplicationIDAttribute).Value.ToString() + "}";
            return retVal;
        }

        /// <summary>
        /// All validation runs before the catalog is touched, so a bad path throws before any
        /// deletion or creation. The order is: null info, then the directory name and its
        /// existence, then the DLL name and its existence. A blank path raises
        /// ArgumentNullException, and a missing directory raises FileNotFoundException.
        /// </summary>
        public void RegisterCOMPlusApp(ComPlusServiceCreationInfo creationInfo)
        {
            if(creationInfo == null)
                throw new ArgumentNullException(nameof(creationInfo));

            logger.LogMessage($"Registration of {creationInfo.Name} as a COM+ application...");
            if(string.IsNullOrWhiteSpace(creationInfo.ApplicationDirectory))
                throw new ArgumentNullException(nameof(creationInfo.ApplicationDirectory));
            if(!System.IO.Directory.Exists(creationInfo.ApplicationDirectory))
                throw new System.IO.FileNotFoundException("Could not found COM Plus application directory!", creationInfo.ApplicationDirectory);
            if(string.IsNullOrWhiteSpace(creationInfo.FullPathToDLL))
                throw new ArgumentNullException(nameof(creationInfo.FullPathToDLL));
            if(!System.IO.File.Exists(creationInfo.FullPathToDLL))
                throw new System.IO.FileNotFoundException("Could not found COM Plus app dll path!", creationInfo.FullPathToDLL);

            // DeleteCOMPlusService receives only the name, not the ID read below. Without
            // Recreate, an application already registered under the DLL's ID stays as it is,
            // because CreateCOMPlusService then returns early.
            if(creationInfo.Recreate)
                DeleteCOMPlusService(creationInfo.Name);

            // This overwrites any ID the caller supplied, and it stays null when the DLL lacks
            // ApplicationIDAttribute.
            creationInfo.ID = GetCOMApplicationIDAttributeValue(creationInfo.FullPathToDLL);

            CreateCOMPlusService(creationInfo);

            logger.LogMessage($"Registration of {creationInfo.Name} as a COM+ application succeeded");
        }

        /// <summary>
        /// Shutting down an application process if exists
        /// </summary>
        public void ShutdownCOMPlusApp(string appName)
        {
            logger.LogMessage($"Shutting down '{appName}' COM+ Application...");

            COMAdminCatalog catalog = new COMAdminCatalog();
            COMAdminCatalogCollection applications = (COMAdminCatalogCollection)catalog.GetCollection("Applications");
            applications.Populate();
            // The name match is exact and case-sensitive, and only the first match triggers
            // ShutdownApplication, which receives the caller's string. An unknown name is only
            // logged, not thrown.
            for(int i = 0; i < applications.Count; i++)
            {
                COMAdminCatalogObject app = (COMAdminCatalogObject)applications.Item[i];
                if(app != null && app.Name.ToString() == appName)
                {
                    catalog.ShutdownApplication(appName);
                    logger.LogMessage($"Shutting down '{appName}' COM+ Application succeded.");
                    return;
                }
            }

            logger.LogMessage($"COM+ application '{appName}' does not exists!");
        }

        /// <summary>
        /// Creating ComPlus application by Interop.COMAdmin.dll.
        /// </summary>
        /// <param name="creationInfo"></param>
        private void CreateCOMPlusService(ComPlusServiceCreationInfo creationInfo)
        {
            COMAdminCatalog catalog = new COMAdminCatalog();
            COMAdminCatalogCollection applications = (COMAdminCatalogCollection)catalog.GetCollection("Applications");
            applications.Populate();
            _ = ((COMAdminCatalogObject)applications.Item[0]).Key;
            // An application whose catalog key equals the DLL's ID counts as already registered.
            // The method then returns without adding an application, creating a service,
            // installing components or logging anything.
            for(int i = 0; i < applications.Count; i++)
            {
                COMAdminCatalogObject app = (COMAdminCatalogObject)applications.Item[i];
                string appName = app.Name.ToString();
                // A DLL without ApplicationIDAttribute leaves creationInfo.ID null, which matches
                // no application.
                if(string.Equals(creationInfo.ID, (string)app.Key, StringComparison.InvariantCultureIgnoreCase))
                    return;
            }
            // The Key of the returned catalog object is what the service creation and the
            // component installation below use to address the application.
            COMAdminCatalogObject NewApp = CreateComPlusApplication(applications, creationInfo);
            // Commits the new application to the catalog, so the calls below, which take only its
            // key, can find it.
            applications.SaveChanges();

            // A null or empty ServiceName skips the NT service; PrinterApiParameterFactory sets it
            // empty when registering under the interactive user.
            if(!string.IsNullOrEmpty(creationInfo.ServiceName))
            {
                logger.LogMessage($"Create NT service for the '{creationInfo.Name}' COM+ Application...");
                try
                {
                    // The service starts automatically with normal error handling and no
                    // dependencies (the empty string), and runs as creationInfo.Identity with
                    // creationInfo.Password.
                    catalog.CreateServiceForApplication(NewApp.Key as string, creationInfo.ServiceName, "SERVICE_AUTO_START", "SERVICE_ERROR_NORMAL", string.Empty,
                        creationInfo.Identity, creationInfo.Password, creationInfo.IsAllowedServiceToInteractWithDesktop);

                    logger.LogMessage($"Create NT service for the '{creationInfo.Name}' COM+ Application succeeded.");
                }
                catch(RegistrationException ex)
                {
                    // Both handlers log ex.GetFullErrorMessage(true) and rethrow with the original
                    // stack, so components are not installed after a failed service creation.
                    logger.LogMessage(ex.GetFullErrorMessage(true));
                    throw;
                }
                catch(Exception ex)
                {
                    logger.LogMessage(ex.GetFullErrorMessage(true));
                    throw;
                }
            }

            logger.LogMessage($"Registering components by {creationInfo.ComponentRegistrationType}");

            // Note:
            //    For some reason Desktop version only works if you install the components
            //    after you install the service.  
            logger.LogMessage($"NewApp.Key: {NewApp.Key} Name: {NewApp.Name} Valid: {NewApp.Valid}");

            // ComInterface installs the DLL into the new application by key, passing empty strings
            // for the type library and proxy-stub files. RegistrationHelper hands the assembly to
            // Enterprise Services registration, which targets the application by name. Any other
            // value throws NotImplementedException, and by then the application and any service
            // already exist.
            switch(creationInfo.ComponentRegistrationType)
            {
                case ComponentRegistrationType.ComInterface:
                    catalog.InstallComponent(NewApp.Key as string, creationInfo.FullPathToDLL, string.Empty, string.Empty);
                    break;

                case ComponentRegistrationType.RegistrationHelper:
                    // The flags make registration find the named application or create it and
                    // reconfigure it if it exists. Warnings go to the console, not to the logger.
                    RegistrationConfig regconfig = new RegistrationConfig()
                    {
                        AssemblyFile = creationInfo.FullPathToDLL,
                        ApplicationRootDirectory = creationInfo.ApplicationDirectory,
                        Application = creationInfo.Name,
                        InstallationFlags = InstallationFlags.FindOrCreateTargetApplication | InstallationFlags.ReconfigureExistingApplication | InstallationFlags.ReportWarningsToConsole
                    };

                    RegistrationHelper reghelper = new RegistrationHelper();
                    reghelper.InstallAssemblyFromConfig(ref regconfig);
                    break;

                default:
                    throw new NotImplementedException();
            }

            logger.LogMessage("Registering components succeeded.");
        }
    }
}
