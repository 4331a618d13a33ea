/*
 * Formats doubles for display bindings and parses edited text back into a double; whole values
 * show no decimals, and fractional ones show exactly four.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DatalogDashboard
{
    public class DoubleToFriendlyString : IValueConverter
    {
        public bool isNumeric(string val, NumberStyles NumberStyle)
        {
            double result;
            return Double.TryParse(val, NumberStyle,
                CultureInfo.CurrentCulture, out result);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double d = (double)value;
            // A zero fractional part means a whole number, so 3.0 shows as "3" while 2.5 shows as
            // "2.5000".
            if((d - Math.Floor(d)) == 0)
                return string.Format("{0}", d);
            return string.Format("{0:0.0000}", d);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Double.Parse((string)value);
        }
    }
}
