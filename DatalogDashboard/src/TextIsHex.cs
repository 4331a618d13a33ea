/*
 * Validation rule for a hex word: up to four characters that parse as a hexadecimal integer, so 0
 * to FFFF.
 */
using System.Globalization;
using System.Windows.Controls;

namespace DatalogDashboard
{
    public class TextIsHex : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                string parseText = (string) value;

                if (parseText != null && parseText.Length > 4)
                {
                    return new ValidationResult(false, "Value must contain 4 or fewer characters");
                }

                // HexNumber allows leading and trailing white space but no "0x" prefix, so "1F"
                // passes and "0x1F" fails. Null does not parse and is rejected.
                return int.TryParse(parseText, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out _)
                    ? new ValidationResult(true, null)
                    : new ValidationResult(false, "Number is not a valid hex word");
            }
            catch
            {
                return new ValidationResult(false, "Value must be a whole number");
            }
        }
    }
}
