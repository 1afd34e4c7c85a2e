/*
 * Declares reading and writing SuiteProperty values, info logging, and turning InstallerTextId
 * values into text.
 */
namespace EvneLio.ManagedCustomActions.SuiteExtension
{ 
    public interface ISuiteWrapper
    {
        string GetProperty(SuiteProperty propertyName);
        void SetProperty(SuiteProperty propertyName, string propertyValue);
        void LogInfo(string message);
        string ResolveString(InstallerTextId stringId);
    }
}
