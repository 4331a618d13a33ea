using System;
using System.Globalization;
using System.Windows.Controls;

namespace DatalogDashboard
{
    /// <summary>
    /// Any text the current culture can read as a double passes, including fractions, despite the
    /// wording of the message.
    /// </summary>
    public class TextIsNumeric : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                System.Convert.ToDouble(value);
            }
            catch
            {
                return new ValidationResult(false, "Value must be a whole number");
            }

            return new ValidationResult(true, null);
        }
    }
}
