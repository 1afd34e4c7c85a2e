/*
 * Exposes COM+ application shutdown steps as installer custom actions. Each public method takes
 * the installer's dispatch object, picks one shutdown call on a ComPlusActions instance and sends
 * it through the private HandleCustomAction. That helper wraps the chosen call in the (suite
 * wrapper, logger) delegate that CustomActionHandler expects. As a result, a new ComPlusActions is
 * built with the handler-supplied logger on every call, and none of these steps uses the suite
 * wrapper.
 */
using System;
using System.Runtime.CompilerServices;
using EvneLio.ManagedCustomActions.SuiteExtension;

namespace EvneLio.ManagedCustomActions.Suite
{
    public class ComPlusTools
    {
        private readonly CustomActionHandler customActionHandler = new CustomActionHandler();

        /// <summary>
        /// The compiler fills in callerFunctionName when the argument is left out. When a public
        /// entry point such as ShutdownDocumentumAPICOMPlusApp calls this directly, that method's
        /// name is what reaches CustomActionHandler. Routing the call through another method first
        /// would pass that other method's name instead.
        /// </summary>
        private CustomActionReturnValue HandleCustomAction(
            object dispatchObject,
            Action<CommonActions.ComPlusActions> action,
            [CallerMemberName] string callerFunctionName = null)
        {
            Action<ISuiteWrapper, Utilities.ILogger> wrappedAction = (wrapper, logger) =>
            {
                var comPlus = new CommonActions.ComPlusActions(logger);
                action(comPlus);
            };

            return customActionHandler.HandleCustomAction(dispatchObject, wrappedAction,
                callerFunctionName);
        }

        public CustomActionReturnValue ShutdownPrinterAPICOMPlusApp(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownPrinterAPICOMPlusApp());
        }

        public CustomActionReturnValue ShutdownDocumentumAPICOMPlusApp(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownDocumentumAPICOMPlusApp());
        }


        public CustomActionReturnValue ShutdownPrinterAPICOMPlusApp_Deprecated(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownPrinterAPICOMPlusApp_Deprecated());
        }

        public CustomActionReturnValue ShutdownPrinterAPICOMPlusApp_Deprecated2(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownPrinterAPICOMPlusApp_Deprecated2());
        }

        public CustomActionReturnValue ShutdownDocumentumAPICOMPlusApp_Deprecated(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownDocumentumAPICOMPlusApp_Deprecated());
        }

        public CustomActionReturnValue ShutdownMAPIProcessStarterCOMPlusApp_Deprecated(object dispatchObject)
        {
            return HandleCustomAction(dispatchObject, comPlus => comPlus.ShutdownMAPIProcessStarterCOMPlusApp_Deprecated());
        }

    }
}
