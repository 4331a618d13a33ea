/*
 * Converts a width to true when it is positive, and to false when it is null, zero or negative.
 * Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BACDoor {
    public class WidthToBooleanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            return value != null && (Int32)value > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
