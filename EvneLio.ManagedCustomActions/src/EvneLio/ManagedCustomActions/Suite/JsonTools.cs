/*
 * Copies values from JSON settings files into suite properties. ReadConnectionString takes the
 * database connection string from the file named by Found_JsonFile and stores it in Found_ConnStr.
 * ReadPort turns the port from the file named by JsonFile_appsettings into a localhost URL stored
 * in Found_Hyperlink.
 */
using EvneLio.CommonActions;
using EvneLio.ManagedCustomActions.SuiteExtension;

namespace EvneLio.ManagedCustomActions.Suite
{
  public class JsonTools
  {
    private readonly CustomActionHandler customActionHandler = new CustomActionHandler();

    public CustomActionReturnValue ReadConnectionString(object dispatchObject)
    {
      // The method group resolves to the private overload whose parameters fit the handler's
      // delegate.
      return customActionHandler.HandleCustomAction(dispatchObject, ReadConnectionString);
    }

    private void ReadConnectionString(ISuiteWrapper suiteWrapper, Utilities.ILogger logger)
    {
      var jsonActions = new JsonActions(logger);
      var strSettingsFile = suiteWrapper.GetProperty(SuiteProperty.Found_JsonFile);
      var connectionString = jsonActions.GetJsonValue(strSettingsFile, "/AppSettings/DatabaseConnectionString");

      suiteWrapper.SetProperty(SuiteProperty.Found_ConnStr, connectionString);
    }


    public CustomActionReturnValue ReadPort(object dispatchObject)
    {
      return customActionHandler.HandleCustomAction(dispatchObject, ReadPort);
    }

    private void ReadPort(ISuiteWrapper suiteWrapper, Utilities.ILogger logger)
    {
      var jsonActions = new JsonActions(logger);
      var strSettingsFile = suiteWrapper.GetProperty(SuiteProperty.JsonFile_appsettings);
      var strPort = jsonActions.GetJsonValue(strSettingsFile, "/AppSettings/Port");

      var hyperlink = "http://localhost:"+strPort;
      suiteWrapper.SetProperty(SuiteProperty.Found_Hyperlink, hyperlink);
    }
  }
}
