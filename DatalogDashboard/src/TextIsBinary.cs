/*
 * Validation rule for binary text: at most 16 characters, all '0' or '1', the same width
 * BitmaskToValue produces. The length is checked before the digits.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace DatalogDashboard
{
    public class TextIsBinary : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                string parseText = (string) value;
                if (parseText != null && parseText.Length > 16)
                {
                    return new ValidationResult(false, "Value must contain 16 or fewer characters");
                }

                // An empty string passes, since All is true when there are no characters. Null
                // fails with the 1's and 0's message, and a non-string value fails the cast and
                // gets the catch message.
                if (parseText != null && parseText.ToCharArray().AsQueryable().All(g => g.Equals('0') || g.Equals('1')))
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
