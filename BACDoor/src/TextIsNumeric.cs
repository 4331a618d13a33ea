using System;
using System.Globalization;
using System.Windows.Controls;

namespace BACDoor
{
    public class TextIsNumeric : ValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                Convert.ToDouble(value);
            }
            catch
            {
                return new ValidationResult(false, "Value must be a whole number");
            }

            return new ValidationResult(true, null);
        }
    }
}
