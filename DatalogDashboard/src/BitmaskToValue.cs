/*
 * Converts between an integer and a 16-character binary string for bindings. If either direction
 * fails, it returns DependencyProperty.UnsetValue so the binding falls back instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DatalogDashboard
{
    public class BitmaskToValue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Only the low 16 bits are kept. For example, 5 gives "101", which is padded to
                // "0000000000000101", and -1 gives sixteen ones; a value that is not a boxed int
                // fails the cast.
                string binaryRepresentation = System.Convert.ToString((int) value & 0xFFFF, 2);
                return binaryRepresentation.PadLeft(16, '0');
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            try
            {
                // Parses base 2, so "0000000000000101" returns 5; text with other digits throws
                // and is caught.
                var output = System.Convert.ToInt32((string) value, 2);
                return output;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }
}
