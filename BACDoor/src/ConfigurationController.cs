/*
 * Static pass-through to one XML-backed application configuration object for external commands,
 * screen and static tab layouts, and parameter descriptions; each method forwards to the matching
 * configuration call and returns its result unchanged.
 */
using System.Collections.Generic;
using SoldaLin;

namespace BACDoor
{
    internal static class ConfigurationController
    {
        /// <summary>
        /// Created once when the class is first used and shared by all callers, so every save and
        /// read goes to the same instance.
        /// </summary>
        readonly static IApplicationConfiguration _config = new XmlApplicationConfiguration ();

        public static List<BindableString> GetExternals ()
        {
            return _config.GetExternalCommands ();
        }

        internal static void SetLayouts (Layout layouts)
        {
            _config.SaveScreenLayout (layouts);
        }

        internal static void SaveParametersToConfiguration (List<ParameterDescription> p)
        {
            _config.SaveParametersToConfiguration (p);
        }

        internal static List<StaticTab> GetStaticLayoutsFromConfiguration ()
        {
            return _config.GetStaticTabsFromConfiguration ();
        }

        internal static List<OuterTab> GetScreenLayoutsFromConfiguration ()
        {
            return _config.GetTabsFromConfiguration ();
        }

        internal static List<ParameterDescription> GetParametersFromConfiguration ()
        {
            return _config.GetParametersFromConfiguration ();
        }
    }
}
