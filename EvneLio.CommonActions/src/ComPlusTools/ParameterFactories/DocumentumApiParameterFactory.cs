/*
 * Supplies a current and a deprecated COM+ application name as fixed strings.
 */
namespace EvneLio.CommonActions.ComPlusTools.ParameterFactories
{
    internal class DocumentumApiParameterFactory
    {
        public string ComPlusApplicationName
            => "Galtarix Documentum API";

        public string DeprecatedComPlusApplicationName
            => "Normenex Documentum API";
    }
}
