/*
 * Serves suite properties from a caller-supplied Hashtable keyed by SuiteProperty, sends log
 * messages to Trace and returns a text id's enum name as its string.
 */
using System.Collections;
using System.Diagnostics;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    public class SuiteWrapperHash : ISuiteWrapper
    {
        #region Constructor
        public SuiteWrapperHash(Hashtable properties)
        {
            // The table is stored by reference, so property writes are visible to the caller that
            // passed it in.
            this.properties = properties;
        }
        #endregion

        #region ISuiteWrapper Members
        public string GetProperty(SuiteProperty propertyName)
        {
            // A missing key and a stored null both yield null; any other stored value comes back
            // through ToString.
            if (!properties.ContainsKey(propertyName))
            {
                return null;
            }
            return properties[propertyName]?.ToString();
        }
        public void SetProperty(SuiteProperty propertyName, string propertyValue)
        {
            // The indexer adds the key or overwrites an existing value.
            properties[propertyName] = propertyValue;
        }
        public void LogInfo(string message)
        {
            Trace.WriteLine(message);
        }
        public string ResolveString(InstallerTextId stringId)
        {
            // An undefined enum value gives its number as text.
            return stringId.ToString();
        }
        #endregion

        #region Member Variables
        Hashtable properties;
        #endregion
    }
}
