/*
 * Gives each COM+ registration, shutdown or removal step as a single call. Each method creates the
 * parameter factory for one application and reads a name or creation info from it. It then hands
 * that to a new ComPlusAdministrator built with the logger given at construction. The logger is
 * the only state kept between calls, so the methods do not depend on each other and can be called
 * in any order. The shutdown methods differ only in which factory they create and which
 * application-name property they read.
 */
using EvneLio.CommonActions.ComPlusTools;
using EvneLio.CommonActions.ComPlusTools.ParameterFactories;
using EvneLio.Utilities;

namespace EvneLio.CommonActions
{
    public class ComPlusActions
    {
        /// <summary>
        /// Passed to every ComPlusAdministrator this class creates, so all COM+ operations write to
        /// the one log.
        /// </summary>
        private readonly ILogger logger;

        public ComPlusActions(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// PrinterApiParameterFactory turns the assembly path, application root and both flags into
        /// a ComPlusServiceCreationInfo, and only that object reaches the administrator, so every
        /// other registration setting comes from the factory.
        /// </summary>
        public void RegisterPrinterAPICOMPlusService(string printerAPIAssemblyFullPath, string applicationRootDir,
            bool recreate, bool registerUnderInteractiveUser)
        {
            var factory = new PrinterApiParameterFactory();
            ComPlusServiceCreationInfo info =
                factory.CreateComPlusServiceCreationInfo(printerAPIAssemblyFullPath, applicationRootDir,
                    registerUnderInteractiveUser, recreate);
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.RegisterCOMPlusApp(info);
        }

        public void ShutdownDocumentumAPICOMPlusApp()
        {
            var parameterFactory = new DocumentumApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.ComPlusApplicationName);
        }

        /// <summary>
        /// Reads DeprecatedComPlusApplicationName instead of ComPlusApplicationName, so it stops a
        /// different application from the method above.
        /// </summary>
        public void ShutdownDocumentumAPICOMPlusApp_Deprecated()
        {
            var parameterFactory = new DocumentumApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.DeprecatedComPlusApplicationName);
        }

        public void ShutdownPrinterAPICOMPlusApp()
        {
            var parameterFactory = new PrinterApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.ComPlusApplicationName);
        }


        public void ShutdownPrinterAPICOMPlusApp_Deprecated()
        {
            var parameterFactory = new PrinterApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.DeprecatedComPlusApplicationName);
        }

        /// <summary>
        /// Same as the other printer shutdowns except that the name comes from
        /// DeprecatedComPlusApplicationName2.
        /// </summary>
        public void ShutdownPrinterAPICOMPlusApp_Deprecated2()
        {
            var parameterFactory = new PrinterApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.DeprecatedComPlusApplicationName2);
        }

        /// <summary>
        /// This is the only method that uses MapiProcessStarterParameterFactory, and it reads only
        /// its deprecated name.
        /// </summary>
        public void ShutdownMAPIProcessStarterCOMPlusApp_Deprecated()
        {
            var parameterFactory = new MapiProcessStarterParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.ShutdownCOMPlusApp(parameterFactory.DeprecatedComPlusApplicationName);
        }

        /// <summary>
        /// Deletes by the same ComPlusApplicationName that ShutdownPrinterAPICOMPlusApp stops.
        /// </summary>
        public void UnregisterPrinterAPICOMPlusService()
        {
            var parameterFactory = new PrinterApiParameterFactory();
            var comPlusAdministrator = new ComPlusAdministrator(logger);
            comPlusAdministrator.DeleteCOMPlusService(parameterFactory.ComPlusApplicationName);
        }
    }
}
