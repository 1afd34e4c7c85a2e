/*
 * Runs a custom-action body for a suite caller. The dispatch object it receives, either a COM
 * object implementing ISuiteExtension or a Hashtable, is wrapped as an ISuiteWrapper and handed
 * with a SuiteLogger to the logic delegate, then released afterwards. Any exception from wrapping
 * or from the logic becomes InstallFailure instead of propagating, and is logged with the caller's
 * member name. The logger starts without a wrapper, so early messages go to its file log, and it
 * is given the wrapper once one exists.
 */
using EvneLio.ManagedCustomActions.SuiteExtension.Interop;
using EvneLio.Utilities;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
  public sealed class CustomActionHandler
  {
    /// <summary>
    /// Callback to extension handler
    /// </summary>
    /// <param name="dispatchObject">Dispatch object from suite caller</param>
    /// <param name="logic">Action to be called</param>
    /// <param name="callerFunctionName">Name of calling function for easier debugging. It uses CallerMemberNameAttribute (do not set it).</param>
    /// <returns>Execution result for caller</returns>
    public CustomActionReturnValue HandleCustomAction(
        object dispatchObject,
        Action<ISuiteWrapper, EvneLio.Utilities.ILogger> logic,
        [CallerMemberName] string callerFunctionName = null)
    {
      // Fixes the generic argument to ISuiteWrapper, the only type the wrapper factory accepts.
      return HandleCustomAction<ISuiteWrapper>(dispatchObject, logic, callerFunctionName);
    }

    private CustomActionReturnValue HandleCustomAction<TSuiteWrapper>(
        object dispatchObject,
        Action<TSuiteWrapper, EvneLio.Utilities.ILogger> logic,
        string callerFunctionName) where TSuiteWrapper : ISuiteWrapper
    {
      CustomActionReturnValue returnValue = CustomActionReturnValue.Success;

      SuiteLogger logger = new SuiteLogger();

      try
      {
        TSuiteWrapper suiteExtensionWrapper = CreateWrapperFromDispatch<TSuiteWrapper>(dispatchObject, logger);
        // Attaching the wrapper moves the logger's output from its temp file to the suite's own
        // log when the wrapper is the COM-backed SuiteWrapper; a Hashtable-backed wrapper keeps
        // the file output.
        logger.SuiteWrapper = suiteExtensionWrapper;

        logger.LogMessage(string.Format("{0} begin", callerFunctionName));

        logic(suiteExtensionWrapper, logger);

        logger.LogMessage(string.Format("{0} end ok", callerFunctionName));
      }
      catch (Exception ex)
      {
        returnValue = CustomActionReturnValue.InstallFailure;

        if (logger != null)
        {
          logger.LogMessage($"{callerFunctionName} end error: {ex.GetFullErrorMessage()}");
        }
      }
      finally
      {
        // Runs on success and on failure alike, so the caller's COM reference is released once per
        // call; a Hashtable is only set to null.
        ReleaseSuiteExtensionDispatchObject(ref dispatchObject);
      }

      return returnValue;
    }

    private TSuiteWrapper CreateWrapperFromDispatch<TSuiteWrapper>(
        object dispatchObject,
        EvneLio.Utilities.ILogger logger) where TSuiteWrapper : ISuiteWrapper
    {
      try
      {
        // The casts below go through ISuiteWrapper, so any other type argument is refused before
        // the dispatch object is examined.
        if (typeof(TSuiteWrapper) != typeof(ISuiteWrapper))
        {
          throw new InvalidOperationException("Invalid Suite Extension type!");
        }

        TSuiteWrapper suiteExtensionWrapper = default(TSuiteWrapper);

        if (dispatchObject is ISuiteExtension comSuiteExtension)
        {
          // A managed object that merely implements ISuiteExtension is rejected; only a COM object
          // is accepted.
          if (!Marshal.IsComObject(dispatchObject))
          {
            throw new ContextMarshalException("Invalid dispatch object passed to CLR method");
          }

          suiteExtensionWrapper = (TSuiteWrapper)((ISuiteWrapper)new SuiteWrapper(comSuiteExtension));
        }
        else if (dispatchObject is Hashtable hashSuiteExtension)
        {
          suiteExtensionWrapper = (TSuiteWrapper)((ISuiteWrapper) new SuiteWrapperHash(hashSuiteExtension));
        }
        else
        {
          throw new InvalidOperationException("Invalid dispatch object!");
        }

        return suiteExtensionWrapper;
      }
      catch (Exception)
      {
        // The type details are written before rethrowing, so the caller's catch records the
        // failure while this records what object arrived; the logger has no wrapper yet, so these
        // lines go to the file log.
        LogComObjectType(logger, dispatchObject);

        throw;
      }
    }

    private void LogComObjectType(EvneLio.Utilities.ILogger logger, object dispatchObject)
    {
      Type dispatchType = DispatchUtility.GetType(dispatchObject, false);
      if (dispatchType != null)
      {
        logger.LogMessage(string.Format("DispatchObject type: {0} Guid: {1}",
            dispatchType.Name,
            dispatchType.GUID));

        logger.LogMessage("  Implements:");
        foreach (var t in dispatchType.GetInterfaces())
        {
          logger.LogMessage(string.Format("    {0} Guid: {1}",
              t.Name,
              t.GUID));
        }
      }
    }

    private void ReleaseSuiteExtensionDispatchObject(ref object dispatchObject)
    {
      if (dispatchObject != null)
      {
        if (Marshal.IsComObject(dispatchObject))
        {
          Marshal.ReleaseComObject(dispatchObject);
        }

        dispatchObject = null;
      }
    }
  }
}
