using System;
using System.Windows;
using System.Windows.Controls;

namespace BACDoor {
    /// <summary>
    /// Parameter Template Selector Class
    ///         This class, when used along with the Parameter class,
    ///         allows a data template to be determined at run-time.
    ///         This is required when a dynamic number of parameters
    ///         are bound to the ui, and each parameter has a different
    ///         state, that is watchdog, bit vector, hex or scalar.
    /// 
    /// </summary>     
    public class WatchdogNumericBitFieldHexTemplateSelector : DataTemplateSelector {
        public DataTemplate NumericTemplate { get; set; }
        public DataTemplate BitFieldTemplate { get; set; }
        public DataTemplate WatchdogTemplate { get; set; }
        public DataTemplate HexTemplate { get; set; }
        /// <summary>
        ///     Used to select the data template based on "type" of parameter.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            var param = (Parameter)item;

            // Order matters: a watchdog list wins even when Scale reads "bit vector" or "hex". The
            // cast throws for a non-Parameter item, so null is the only odd input that gets
            // through.
            if (param?.Description.WatchdogValues != null) {
                return WatchdogTemplate;
            }
            // Scale is matched ignoring case, so "Hex" and "HEX" both pick the hex template.
            if (param != null && "bit vector".Equals(param.Description.Scale, StringComparison.OrdinalIgnoreCase)) {
                return BitFieldTemplate;
            }
            if (param != null && "hex".Equals(param.Description.Scale, StringComparison.OrdinalIgnoreCase)) {
                return HexTemplate;
            }
            // Anything unmatched, including a null item, falls back to the numeric template.
            return NumericTemplate;
        }
    } 
}
