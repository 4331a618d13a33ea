/*
 * Picks the DataTemplate for a Parameter from its description, in this order: watchdog values,
 * then scale "bit vector", then scale "hex", with numeric otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DatalogDashboard
{
    public class WatchdogNumericBitFieldHexTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NumericTemplate { get; set; }

        public DataTemplate BitFieldTemplate { get; set; }

        public DataTemplate WatchdogTemplate { get; set; }

        public DataTemplate HexTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A parameter with watchdog values gets the watchdog template even if its scale is
            // "hex". Scale matching ignores letter case, and a null Scale matches neither string
            // and falls through to numeric.
            Parameter p = (Parameter) item;

            if (p.Description.WatchdogValues != null)
            {
                return WatchdogTemplate;
            }

            if ("bit vector".Equals(p.Description.Scale, StringComparison.OrdinalIgnoreCase))
            {
                return BitFieldTemplate;
            }

            if ("hex".Equals(p.Description.Scale, StringComparison.OrdinalIgnoreCase))
            {
                return HexTemplate;
            }

            return NumericTemplate;
        }
    }
}
