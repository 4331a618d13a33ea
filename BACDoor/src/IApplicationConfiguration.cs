/*
 * Declares configuration storage: loading external commands, parameter descriptions, outer and
 * static tabs, and saving parameter descriptions and the screen layout.
 */
using SoldaLin;
using System.Collections.Generic;

namespace BACDoor {
    interface IApplicationConfiguration {

        List<BindableString> GetExternalCommands();
        void SaveParametersToConfiguration(List<ParameterDescription> p);
        List<ParameterDescription> GetParametersFromConfiguration();
        List<OuterTab> GetTabsFromConfiguration();
        void SaveScreenLayout(Layout ttabs);
        List<StaticTab> GetStaticTabsFromConfiguration();

    }
}
