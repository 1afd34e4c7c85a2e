/*
 * Adapts the COM ISuiteExtension to ISuiteWrapper, passing each call straight through and using
 * the enum member's name as the property key or string id, so SuiteProperty.DBName reads the suite
 * property "DBName".
 */
using EvneLio.ManagedCustomActions.SuiteExtension.Interop;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
  public class SuiteWrapper : ISuiteWrapper
  {
    private readonly ISuiteExtension suiteExtension;

    public SuiteWrapper(ISuiteExtension suiteExtension)
    {
      this.suiteExtension = suiteExtension;
    }

    public string GetProperty(SuiteProperty propertyName)
    {
      return suiteExtension[propertyName.ToString()];
    }

    public void SetProperty(SuiteProperty propertyName, string propertyValue)
    {
      suiteExtension[propertyName.ToString()] = propertyValue;
    }

    public void LogInfo(string message)
    {
      suiteExtension.LogInfo(message);
    }

    public string ResolveString(InstallerTextId stringId)
    {
      return suiteExtension.ResolveString(stringId.ToString());
    }
  }
}
