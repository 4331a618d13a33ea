using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace BACDoor
{
    public class TextIsBinary : ValidationRule
    {

        /// <summary>
        /// Accepts up to 16 characters of only '0' and '1'; an empty string passes, null fails.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // Non-string input throws on the cast and ends in the catch.
                var s = (string)value;
                if (s != null)
                    if (s.Length > 16)
                    {
                        return new ValidationResult(false, "Value must contain 16 or fewer characters");
                    }
                    else if (s.ToCharArray().AsQueryable().All(g => g.Equals('0') || g.Equals('1')))
                    {
                        return new ValidationResult(true, null);
                    }
                return new ValidationResult(false, "Value must contain only 1's and 0's");
            }
            catch
            {
                return new ValidationResult(false, "Value must be a whole number");

            }
        }
    }
}
