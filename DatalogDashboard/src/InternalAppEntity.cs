/*
 * Root object of the settings XML read by COMVM, holding external commands and parameter
 * descriptions.
 */
using System.Collections.Generic;
using SoldaLin;

namespace DatalogDashboard
{
    public class InternalAppEntity
    {
        public List<BindableString> ExternalCommands;

        public List<ParameterDescription> Parameters;
    }
}
