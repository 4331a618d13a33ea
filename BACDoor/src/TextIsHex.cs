using System.Globalization;
using System.Windows.Controls;

namespace BACDoor
{
    /// <summary>
    /// Accepts up to four hex digits, one 16-bit word.
    /// </summary>
    public class TextIsHex : ValidationRule
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                var s = (string)value;
                // Null skips the length check and then fails to parse.
                if (s != null && s.Length > 4)
                {
                    return new ValidationResult(false, "Value must contain 4 or fewer characters");
                }
                int number;
                // HexNumber allows surrounding whitespace, so padded text can pass within the
                // four-character limit.
                if (int.TryParse(s,System.Globalization.NumberStyles.HexNumber,CultureInfo.CurrentCulture,out number))
                {
                    return new ValidationResult(true, null);
                }
                return new ValidationResult(false, "Number is not a valid hex word");
            }
            catch
            {
                return new ValidationResult(false, "Value must be a whole number");

            }
        }
    }
}
