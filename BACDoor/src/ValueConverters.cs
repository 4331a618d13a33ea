/*
 * WPF value converters for bindings. Doubles are shown whole or to four decimal places, and
 * integers as four hex or sixteen binary digits of their low 16 bits, each with a parse back. The
 * hex and binary parses return UnsetValue on failure.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BACDoor
{
    public class DoubleToFriendlyString : IValueConverter
    {
        public bool isNumeric(string val, NumberStyles NumberStyle)
        {
            return double.TryParse(val, NumberStyle, CultureInfo.CurrentCulture, out _);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var v = (double) value;

            // 3.0 shows "3", and 3.14159 shows "3.1416" using the current culture.
            if (v - Math.Floor(v) == 0) return $"{v}";
            return $"{v:0.0000}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.Parse((string) value);
        }
    }


    public class HexToValue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var x = (int) value;

            // Masking keeps the low 16 bits, so -1 shows "FFFF" and 26 shows "001A".
            x &= 0xffff;
            return $"{x:X}".PadLeft(4,'0');
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // "FFFF" parses to 65535, not -1, since the parse is 32-bit.
                var x = System.Convert.ToInt32((string) value, 16);
                return x;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }

    public class BitmaskToValue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var x = (int) value;

                // -1 shows as sixteen 1s, and 5 shows "0000000000000101".
                x &= 0xffff;
                return System.Convert.ToString(x, 2).PadLeft(16, '0');
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Accepts only the digits 0 and 1; anything else returns UnsetValue.
                return System.Convert.ToInt32((string) value, 2);
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }
}
