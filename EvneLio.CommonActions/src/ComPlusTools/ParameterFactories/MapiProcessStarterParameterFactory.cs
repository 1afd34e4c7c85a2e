/*
 * Supplies one deprecated COM+ application name as a fixed string.
 */
namespace EvneLio.CommonActions.ComPlusTools.ParameterFactories
{
    internal class MapiProcessStarterParameterFactory
    {
        public string DeprecatedComPlusApplicationName
            => "Normenex MAPI-Process Starter";
    }
}
