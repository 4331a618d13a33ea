/*
 * A WPF value converter that turns a numeric value into one line per set bit, using the bit
 * field's entry for that bit position as the line's text; converting back is not supported.
 */
namespace BACDoor
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using SoldaLin;

    /// <summary>
    /// Convert a value into a comma separated list of strings for each bit set
    /// </summary>
    public class BitFieldToFaultStringConverter : IValueConverter
    {
        private readonly BitField bitField;

        public BitFieldToFaultStringConverter(BitField bitField)
        {
            this.bitField = bitField;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed double; it is rounded to an int, and its bits are then
            // examined from the least significant upward.
            var lvalue = System.Convert.ToInt32((double)value);
            var walker = 0;
            var results = string.Empty;
            // At most the lowest 16 bits, and no more positions than the bit field has entries,
            // are checked; e.g. value 5 with at least three entries yields entries 0 and 2 on
            // separate lines.
            while (walker < 16 && walker < this.bitField.Count)
            {
                if ((lvalue & 0x1) == 1)
                {
                    results += this.bitField[walker] + Environment.NewLine;
                }

                ++walker;
                lvalue >>= 1;
            }

            // remove last newline
            results = results.TrimEnd(Environment.NewLine.ToCharArray());
            return results;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
