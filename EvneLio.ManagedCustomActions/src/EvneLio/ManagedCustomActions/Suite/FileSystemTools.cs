/*
 * Checks the installer's chosen destination folders. The private step reads the server, CSDK,
 * Tomcat and JRE install directories and the web-client browse flag from suite properties, then
 * hands them to FileSystemChecker. Any exception raised while reading or checking is caught and
 * passed to ErrorDialogHandler, so it does not propagate to CustomActionHandler.
 */
using EvneLio.ManagedCustomActions.Suite.FileSystem;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite
{
    public class FileSystemTools
    {
        private readonly CustomActionHandler customActionHandler = new CustomActionHandler();

        public CustomActionReturnValue VerifyDestinationFolders(object dispatchObject)
        {
            // Overload resolution picks the private (ISuiteWrapper, ILogger) method, because it is
            // the one that fits the delegate.
            return customActionHandler.HandleCustomAction(dispatchObject, VerifyDestinationFolders);
        }

        private void VerifyDestinationFolders(ISuiteWrapper suiteWrapper, ILogger logger)
        {
            try
            {
                var serverInstDir = suiteWrapper.GetProperty(SuiteProperty.Server_InstDir);
                var csdkInstDir = suiteWrapper.GetProperty(SuiteProperty.CSDK_InstDir);
                var tomcatInstDir = suiteWrapper.GetProperty(SuiteProperty.Tomcat_InstDir);
                // True only when the property reads "true" in any letter case; anything else gives
                // false.
                var installBrowser = suiteWrapper.GetBoolProperty(SuiteProperty.UIBrowse_WebClient);
                var jreInstDir = suiteWrapper.GetProperty(SuiteProperty.JRE_InstDir);
                logger.LogMessage("JRE_InstDir is " + jreInstDir);
                var fileSystemChecker = new FileSystemChecker(logger);
                fileSystemChecker.VerifyDestinationFolders(serverInstDir, csdkInstDir, tomcatInstDir, installBrowser, jreInstDir);
            }
            catch (System.Exception e)
            {
                var dialogHandler = new ErrorDialogHandler(suiteWrapper, logger);
                dialogHandler.HandleException(e);
            }
        }

    }
}
