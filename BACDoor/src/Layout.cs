/*
 * The outer tabs and static tabs that ParameterModel builds its groups from.
 */
using System.Collections.Generic;

namespace BACDoor
{
    public class Layout
    {
        public List<OuterTab> OuterTabs { get; set; }

        public List<StaticTab> StaticTabs { get; set; }
    }
}
